/*
 * Flat summary of one sale: ids, folios, date, total, status and payment form, plus an optional
 * customer, credit amounts and cancellation note.
 */
using SelneVik.Contracts;

namespace SelneVik.Shared.Dto;

public sealed class VentaResumen
{
    public Guid Id { get; set; }
    public string? FolioLocal { get; set; }
    public string Folio { get; set; } = "";
    public DateTime Fecha { get; set; }
    public decimal Total { get; set; }
    public string Estatus { get; set; } = "";
    public string FormaPago { get; set; } = "";
    public string? Cliente { get; set; }
    public decimal? SaldoCredito { get; set; }
    public decimal? ImporteCreditoOriginal { get; set; }
    public string? NotaCancelacion { get; set; }
}
