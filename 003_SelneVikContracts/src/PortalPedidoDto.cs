// src/SelneVik.Contracts/PortalPedidoDto.cs

namespace SelneVik.Contracts;

/// <summary>
/// Importe is passed in as its own value rather than computed from Cantidad and Precio; only Nota
/// may be null.
/// </summary>
public sealed record PortalLineaDto(
    Guid ProductoId,
    string Nombre,
    decimal Cantidad,
    decimal Precio,
    decimal Importe,
    string? Nota,
    string Estado);

/// <summary>
/// Record equality compares the MediosPago and Productos lists by reference, so copies with equal
/// contents are unequal.
/// </summary>
public sealed record PortalPedidoDto(
    Guid Id,
    string Folio,
    string Negocio,
    string Sucursal,
    string Modalidad,
    string? Mesa,
    DateTime CreadoEn,
    DateTime? ConfirmadoEn,
    string Estado,
    string Pago,
    List<string> MediosPago,
    decimal Total,
    string Moneda,
    List<PortalLineaDto> Productos,
    string Ruta,
    string? Nota);

/// <summary>
/// Pagina and Total have no range checks here.
/// </summary>
public sealed record PortalHistorialDto(
    int Pagina,
    int Total,
    List<PortalPedidoDto> Pedidos);
