/*
 * Positional record holding a Pausar flag, with Motivo defaulting to null and HastaFinDelDia to
 * false.
 */
namespace SelneVik.Contracts;

public sealed record PausarProductoRestauranteRequest(
    bool Pausar,
    string? Motivo = null,
    bool HastaFinDelDia = false);
