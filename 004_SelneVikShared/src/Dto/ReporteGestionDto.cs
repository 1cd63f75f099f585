/*
 * Carries per-branch management figures and their grand totals for a date range, plus the
 * operating-expense record. None of these types computes anything. Every amount, including the
 * result before product and staff cost, is assigned by whoever builds the report. Totales
 * therefore matches the sum of Sucursales only if the producer fills it that way.
 */
namespace SelneVik.Shared.Dto;

public sealed class GastoOperativoDto
{
    public Guid Id { get; set; }
    public Guid SucursalId { get; set; }
    public string Sucursal { get; set; } = "";
    public string Categoria { get; set; } = "";
    public string Concepto { get; set; } = "";
    public DateTime Fecha { get; set; }
    public decimal Importe { get; set; }
    public string FormaPago { get; set; } = "";
    public string? Referencia { get; set; }
    public bool Pagado { get; set; }
}

public sealed class ReporteGestionDto
{
    public DateTime Desde { get; set; }
    public DateTime Hasta { get; set; }
    public List<SucursalGestionDto> Sucursales { get; set; } = [];
    /// <summary>
    /// Totales starts as a new all-zero instance, so it is never null on a freshly created report.
    /// </summary>
    public TotalesGestionDto Totales { get; set; } = new();
}

public sealed class SucursalGestionDto
{
    public Guid Id { get; set; }
    public string Sucursal { get; set; } = "";
    public int Tickets { get; set; }
    public decimal VentaBruta { get; set; }
    public decimal Impuestos { get; set; }
    public decimal Devoluciones { get; set; }
    public decimal VentaNeta { get; set; }
    public decimal Gastos { get; set; }
    /// <summary>
    /// Gastos, GastosPagados and GastosPendientes are separate stored values, and nothing here
    /// requires paid plus pending to equal the total.
    /// </summary>
    public decimal GastosPagados { get; set; }
    public decimal GastosPendientes { get; set; }
    public int CantidadGastos { get; set; }
    /// <summary>
    /// Unlike UtilidadBruta in ResumenFinancieroDto, this result is a stored value rather than a
    /// computed property.
    /// </summary>
    public decimal ResultadoAntesDeCostoProductoYPersonal { get; set; }
    public int Cierres { get; set; }
    public decimal DiferenciaCaja { get; set; }
}

public sealed class TotalesGestionDto
{
    /// <summary>
    /// The totals have no Id or expense count, unlike the branch rows.
    /// </summary>
    public int Tickets { get; set; }
    public decimal VentaBruta { get; set; }
    public decimal Impuestos { get; set; }
    public decimal Devoluciones { get; set; }
    public decimal VentaNeta { get; set; }
    public decimal Gastos { get; set; }
    public decimal GastosPagados { get; set; }
    public decimal GastosPendientes { get; set; }
    public decimal ResultadoAntesDeCostoProductoYPersonal { get; set; }
    public int Cierres { get; set; }
    public decimal DiferenciaCaja { get; set; }
}
