/*
 * Holds gross profitability figures, with revenue set against recorded costs both overall and per
 * product, and derives margins from them when they are read.
 */
namespace SelneVik.Contracts;

/// <summary>Costo y margen BRUTO (informativo).</summary>
public sealed class RentabilidadDashboard
{
    public decimal IngresosAnalizados { get; set; }
    public decimal CostosRegistrados { get; set; }
    public decimal MargenBruto => IngresosAnalizados - CostosRegistrados;
    /// <summary>
    /// Null when there is no revenue; revenue of 200 and costs of 150 give a margin of 50, which is
    /// 25%.
    /// </summary>
    public decimal? MargenPorcentaje => IngresosAnalizados > 0 ? MargenBruto / IngresosAnalizados * 100m : null;
    public int LineasSinCosto { get; set; }
    public int LineasAnalizadas { get; set; }
    public List<ProductoRentabilidadDashboard> Productos { get; set; } = [];
}

/// <summary>Rentabilidad bruta por producto vendido.</summary>
public sealed class ProductoRentabilidadDashboard
{
    public Guid ProductoId { get; set; }
    public string Producto { get; set; } = "";
    public decimal Unidades { get; set; }
    public decimal Ingresos { get; set; }
    public decimal Costos { get; set; }
    public decimal MargenBruto => Ingresos - Costos;
    /// <summary>
    /// The same rule applies per product, so a product with zero or negative revenue shows no
    /// percentage.
    /// </summary>
    public decimal? MargenPorcentaje => Ingresos > 0 ? MargenBruto / Ingresos * 100m : null;
}
