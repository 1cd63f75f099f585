/*
 * Groups product counts by stock state with a list of per-product stock alert records.
 */
namespace SelneVik.Contracts;

public sealed class PriteriaIqInventario
{
    public int Agotados { get; set; }
    public int Bajos { get; set; }
    public int Disponibles { get; set; }
    public int SinMinimo { get; set; }
    /// <summary>
    /// Computed on each read and leaves SinMinimo out, so counts of 2, 3 and 10 give 15.
    /// </summary>
    public int Total => Agotados + Bajos + Disponibles;
    public List<PriteriaIqStock> Alertas { get; set; } = new();
}

public sealed record PriteriaIqStock(
    Guid ProductoId,
    string Producto,
    decimal Existencia,
    decimal Minimo,
    string Unidad);
