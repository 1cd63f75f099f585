/*
 * Immutable record pairing a provider Guid with its name, compared by value.
 */
namespace SelneVik.Shared.Dto;

public sealed record ProveedorRedDto(Guid Id, string Nombre);
