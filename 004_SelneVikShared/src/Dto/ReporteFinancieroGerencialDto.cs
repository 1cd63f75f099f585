/*
 * Models a management financial report for a date range. It holds a summary with derived profit
 * figures, breakdowns of income and expenses, and per-product and per-user totals. Only the raw
 * amounts are assigned. Gross profit, operating result and margins are recomputed on every read
 * from those amounts, so they cannot drift from them.
 */
namespace SelneVik.Shared.Dto;

public sealed class ReporteFinancieroGerencialDto
{
    public DateTime Desde { get; set; }
    public DateTime Hasta { get; set; }
    public int LineasSinCosto { get; set; }
    public int LineasConCosto { get; set; }
    public ResumenFinancieroDto Resumen { get; set; } = new();

    public List<DesgloseFinancieroDto> IngresosPorForma { get; set; } = [];
    public List<DesgloseFinancieroDto> IngresosPorCanal { get; set; } = [];
    public List<DesgloseFinancieroDto> GastosPorCategoria { get; set; } = [];
    public List<ProductoFinancieroDto> Productos { get; set; } = [];
    public List<UsuarioFinancieroDto> Usuarios { get; set; } = [];
}

public sealed class ResumenFinancieroDto
{
    public decimal VentaBruta { get; set; }
    public decimal Impuestos { get; set; }
    public decimal Devoluciones { get; set; }
    public decimal VentaNeta { get; set; }
    public decimal CostoProductos { get; set; }
    public decimal GastosOperativos { get; set; }
    /// <summary>
    /// Example: VentaNeta 1000 and CostoProductos 600 give 400. With GastosOperativos 150,
    /// ResultadoOperativo is then 250.
    /// </summary>
    public decimal UtilidadBruta => VentaNeta - CostoProductos;
    public decimal ResultadoOperativo => UtilidadBruta - GastosOperativos;
    /// <summary>
    /// Margins are null when net sales are zero or negative, which avoids dividing by zero.
    /// Otherwise 400 / 1000 * 100 gives 40 (percent).
    /// </summary>
    public decimal? MargenBruto => VentaNeta <= 0 ? null : UtilidadBruta / VentaNeta * 100m;
    public decimal? MargenOperativo => VentaNeta <= 0 ? null : ResultadoOperativo / VentaNeta * 100m;
    public int Tickets { get; set; }
}

/// <summary>
/// Operaciones defaults to 0 when a breakdown is built without a count.
/// </summary>
public sealed record DesgloseFinancieroDto(string Nombre, decimal Importe, int Operaciones = 0);

public sealed class ProductoFinancieroDto
{
    public string Producto { get; set; } = "";
    public decimal Unidades { get; set; }
    public decimal Ingresos { get; set; }
    public decimal Costo { get; set; }
    public decimal Utilidad => Ingresos - Costo;
    /// <summary>
    /// Margen is null when Ingresos is zero or negative. For example, Ingresos 200 and Costo 150
    /// give a Utilidad of 50 and a Margen of 25.
    /// </summary>
    public decimal? Margen => Ingresos <= 0 ? null : Utilidad / Ingresos * 100m;
}

public sealed record UsuarioFinancieroDto(string Usuario, decimal Importe, int Tickets);
