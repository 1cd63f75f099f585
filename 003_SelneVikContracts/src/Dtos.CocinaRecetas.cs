/*
 * Defines kitchen-tracking settings and converts recipe ingredient quantities between units.
 * Convertir checks the quantity range and normalizes unit codes, treating a missing source unit as
 * BASE. It then converts weight (G/KG) or volume (ML/L/LT) through per-unit factors and rejects
 * results that need more than eight decimals.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using SelneVik.Contracts.Planeacion;

namespace SelneVik.Contracts;

public sealed record SeguimientoCocinaConfig(
    bool Habilitado = true,
    bool PedidosMovilesIdempotentes = false,
    bool PedidosPorComensal = false,
    string ModoAtencion = "MESAS",
    bool? MesasHabilitadas = null,
    bool? CuentasPersonasHabilitadas = null,
    bool? ParaLlevarHabilitado = null,
    bool? DeliveryHabilitado = null,
    string VistaPrincipal = "MESAS");

public static class UnidadesReceta
{
    /// <summary>
    /// With BASE as the source, the quantity comes back unchanged and the target is never checked.
    /// Otherwise 2 KG to G gives 2 × 1000 / 1 = 2000.
    /// </summary>
    public static decimal Convertir(decimal cantidad, string? origen, string? destino)
    {
        if (cantidad <= 0m || cantidad > 1_000_000_000m)
            throw new ArgumentException("La cantidad del ingrediente debe ser positiva y menor o igual a mil millones.");
        origen = (origen ?? "BASE").Trim().ToUpperInvariant();
        destino = destino?.Trim().ToUpperInvariant();
        // Both units must have a non-zero factor and belong to the same group, so G to ML is
        // rejected.
        if (origen != "BASE" && (Factor(origen) == 0m || Factor(destino) == 0m || Grupo(origen) != Grupo(destino!)))
            throw new ArgumentException("La unidad de la receta no es compatible con la unidad base del ingrediente. Usa G/KG para peso o ML/L/LT para volumen.");
        var resultado = origen == "BASE" ? cantidad : cantidad * Factor(origen) / Factor(destino!);
        // Catches results too fine for eight decimals, for example 0.000000001.
        if (resultado != decimal.Round(resultado, 8) || resultado < 0.00000001m)
            throw new ArgumentException("La cantidad requiere más de ocho decimales en inventario. Usa gramos como unidad base o aumenta el tamaño del lote.");
        return resultado;
    }

    internal static decimal Factor(string? unidad) => unidad switch { "G" => 1m, "KG" => 1000m, "ML" => 1m, "L" or "LT" => 1000m, _ => 0m };
    /// <summary>
    /// False means volume here, because non-zero factors are checked first.
    /// </summary>
    internal static bool Grupo(string unidad) => unidad is "G" or "KG";
}
