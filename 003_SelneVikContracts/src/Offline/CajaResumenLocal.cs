/*
 * Carries the totals of one local register session: the opening fund, sales by payment method,
 * cash entries and withdrawals, the expected cash, the tickets sold and tips by method. It only
 * holds values and computes none of them itself.
 */
namespace SelneVik.Contracts.Offline;

public sealed class CajaResumenLocal
{
    public DateTime FechaApertura { get; set; }
    public decimal FondoInicial { get; set; }
    public decimal VentasEfectivo { get; set; }
    public decimal VentasTarjeta { get; set; }
    public decimal VentasTransferencia { get; set; }
    public decimal OtrosPagos { get; set; }
    public decimal EntradasEfectivo { get; set; }
    public decimal RetirosEfectivo { get; set; }
    public decimal EfectivoEsperado { get; set; }
    public int TicketsVendidos { get; set; }
    public decimal PropinasCobradas { get; set; }
    public decimal PropinasEfectivo { get; set; }
    public decimal PropinasTarjeta { get; set; }
    public decimal PropinasTransferencia { get; set; }
    /// <summary>
    /// Starts as an empty string rather than null, so readers never need a null check.
    /// </summary>
    public string CodigoAutorizacion { get; set; } = "";
}
