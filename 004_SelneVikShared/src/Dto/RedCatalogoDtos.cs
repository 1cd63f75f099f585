/*
 * Immutable records for a provider catalog: offers, scored suggestions, and the request linking an
 * offer to a ProductoId within an AlmacenId.
 */
namespace SelneVik.Shared.Dto;

/// <summary>
/// CodigoGlobal defaults to null and Activo to true, so callers may omit both, and value equality
/// covers every field.
/// </summary>
public sealed record OfertaRedDto(
    Guid Id,
    Guid ProveedorRedId,
    string Nombre,
    string Unidad,
    string ClaveProveedor,
    string Descripcion,
    decimal PrecioUnitario,
    decimal CantidadMinima,
    string? CodigoGlobal = null,
    bool Activo = true);

/// <summary>
/// CodigoGlobal has no default here, so it must be passed, even as null.
/// </summary>
public sealed record SugerenciaRedDto(
    Guid Id,
    Guid ProveedorRedId,
    string Nombre,
    string Unidad,
    decimal PrecioUnitario,
    decimal CantidadMinima,
    string? CodigoGlobal,
    int Puntaje,
    string Motivo);

/// <summary>
/// The record sets no range on UnidadesPorPaquete or DiasEntrega.
/// </summary>
public sealed record VincularOfertaRedRequest(
    Guid AlmacenId,
    Guid ProductoId,
    Guid OfertaId,
    decimal UnidadesPorPaquete,
    int DiasEntrega);

/// <summary>
/// An offer as the provider publishes it: OfertaRedDto without the ids the server assigns.
/// </summary>
public sealed record PublicarOfertaRedRequest(
    string Nombre,
    string Unidad,
    string ClaveProveedor,
    string Descripcion,
    decimal PrecioUnitario,
    decimal CantidadMinima,
    string? CodigoGlobal = null,
    bool Activo = true);
