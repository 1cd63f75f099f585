// src/SelneVik.Contracts/FavoritoDto.cs

namespace SelneVik.Contracts;

/// <summary>
/// Immutable positional record with value equality; only Logo may be null.
/// </summary>
public sealed record FavoritoDto(
    Guid Id,
    string Negocio,
    string Sucursal,
    string? Logo,
    string Ruta,
    bool Disponible);
