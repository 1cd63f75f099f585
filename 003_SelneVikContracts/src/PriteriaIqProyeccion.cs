/*
 * Describes a day-by-day income forecast with its method, horizon, history and an availability
 * flag.
 */
namespace SelneVik.Contracts;

public sealed class PriteriaIqProyeccion
{
    public bool Disponible { get; set; }
    public string Metodo { get; set; } = "";
    public int DiasHistoricos { get; set; }
    public int HorizonteDias { get; set; }
    public string Advertencia { get; set; } = "";
    public List<PriteriaIqProyeccionDia> Dias { get; set; } = new();
    public List<PriteriaIqDia> Historia { get; set; } = new();
    /// <summary>
    /// Recomputed from Dias on each read; an empty list gives zero.
    /// </summary>
    public decimal TotalEstimado => Dias.Sum(x => x.IngresoEstimado);
}
