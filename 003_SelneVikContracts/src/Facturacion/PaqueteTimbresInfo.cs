/*
 * Describes a timbre package, with validation attributes bounding its name, quantity and price,
 * plus an admin view that pairs a company's request with an optional package.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SelneVik.Contracts.Facturacion;

public sealed class PaqueteTimbresInfo
{
    public Guid Id { get; set; }
    [Required, StringLength(100)] public string Nombre { get; set; } = "";
    [Range(1, 1_000_000)] public int Cantidad { get; set; } = 100;

    [Range(typeof(decimal), "0.01", "1000000")] public decimal Precio { get; set; }
    public bool Activo { get; set; } = true;
    public bool PrecioIncluyeIva { get; set; } = true;

    /// <summary>
    /// Example: a Precio of 100 with PrecioIncluyeIva false gives 116.00, while with
    /// PrecioIncluyeIva true, Precio is returned unchanged.
    /// </summary>
    public decimal Total => PrecioIncluyeIva
        ? Precio
        : decimal.Round(Precio * 1.16m, 2, MidpointRounding.AwayFromZero);
}

public sealed record SolicitudTimbresAdminInfo(
    Guid EmpresaId,
    string Empresa,
    SolicitudTimbresInfo Solicitud,
    PaqueteTimbresInfo? Paquete);
