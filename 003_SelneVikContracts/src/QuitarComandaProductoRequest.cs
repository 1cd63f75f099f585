/*
 * Positional record with a required Motivo string and an optional CodigoTurno that defaults to
 * null.
 */
using SelneVik.Contracts;

namespace SelneVik.Contracts;

public sealed record QuitarComandaProductoRequest(
    string Motivo,
    string? CodigoTurno = null);
