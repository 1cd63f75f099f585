/*
 * Positional record describing a pause by optional Motivo, DesdeUtc start, UsuarioId and a
 * nullable HastaUtc end.
 */
using System;

namespace SelneVik.Contracts;

public sealed record PausaProductoRestaurante(
    string? Motivo,
    DateTime DesdeUtc,
    Guid UsuarioId,
    DateTime? HastaUtc);
