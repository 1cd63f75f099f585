/*
 * Contracts for a product's profitability: the query, the extra variable costs, current unit
 * costing, results over a period, branch and channel comparisons, and a price simulation.
 * ResultadoPeriodoFormula, EscenarioPrecioFormula and SimulacionFormulaDto derive contribution,
 * margin and differences in computed getters from their stored amounts. These values are
 * recalculated on every read, so they always match the current inputs. System.Text.Json writes
 * them out but never reads them back in.
 */
using System;
using System.Collections.Generic;

namespace SelneVik.Contracts.Planeacion;

public sealed record SucursalRentabilidad(Guid Id, string Nombre);

public sealed record PrecioFormula(Guid? Id, string Lista, decimal PrecioNeto);

public sealed class ConsultaRentabilidad
{
    public Guid ProductoId { get; set; }
    public DateTime Desde { get; set; }
    public DateTime Hasta { get; set; }
    public Guid? SucursalId { get; set; }
    public string? Canal { get; set; }
    public string CanalEscenario { get; set; } = "POS";
    public Guid? PrecioListaId { get; set; }
}

public sealed class CostoVariableFormula
{
    public string Concepto { get; set; } = "";
    public string Tipo { get; set; } = "FIJO";
    public decimal Importe { get; set; }
    public string Fuente { get; set; } = "MANUAL";
    public string BasePorcentaje { get; set; } = "NETO";
    public string? Canal { get; set; }
    public Guid? ProductoRelacionadoId { get; set; }
    public bool IncluidoEnFormula { get; set; }
    public bool RecuperableEnDevolucion { get; set; }
}

public sealed class GuardarCostosFormula
{
    public Guid ProductoId { get; set; }
    public List<CostoVariableFormula> Costos { get; set; } = new();
}


/// <summary>
/// The constructor's positional parameters are also the record's init-only properties, so arguments
/// must be passed in this order.
/// </summary>
public sealed record IngredienteCosteFormula(
    Guid ProductoId,
    string Producto,
    string Unidad,
    decimal CantidadPorUnidad,
    decimal CostoUnitario,
    decimal CostoPorUnidad,
    string Fuente);

public sealed class CosteoFormulaActual
{
    public decimal PrecioPublico { get; set; }
    public decimal PrecioNeto { get; set; }
    public decimal TasaIva { get; set; }
    public decimal CostoIngredientes { get; set; }
    public decimal OtrosCostos { get; set; }
    public decimal CostoVariableTotal { get; set; }
    public decimal ContribucionUnitaria { get; set; }
    public decimal? MargenPorcentaje { get; set; }
    public List<IngredienteCosteFormula> Ingredientes { get; set; } = new();
}

public sealed class ResultadoPeriodoFormula
{
    public decimal UnidadesVendidas { get; set; }
    public decimal UnidadesDevueltas { get; set; }
    /// <summary>
    /// Returns are subtracted from sales, so the result is negative when more units come back than
    /// were sold.
    /// </summary>
    public decimal UnidadesNetas => UnidadesVendidas - UnidadesDevueltas;
    public decimal IngresosNetos { get; set; }
    public decimal CostoIngredientes { get; set; }
    public decimal OtrosCostos { get; set; }
    public decimal ComisionesRegistradas { get; set; }
    /// <summary>
    /// Ingredient cost, other costs and recorded commissions all count toward the variable cost.
    /// </summary>
    public decimal CostoVariableTotal => CostoIngredientes + OtrosCostos + ComisionesRegistradas;
    public decimal Contribucion => IngresosNetos - CostoVariableTotal;
    /// <summary>
    /// Example: IngresosNetos 200 and CostoVariableTotal 150 give Contribucion 50, and 50 / 200 *
    /// 100 = 25. The margin is null when net revenue is zero or negative, which also avoids
    /// dividing by zero.
    /// </summary>
    public decimal? MargenPorcentaje => IngresosNetos > 0 ? Contribucion / IngresosNetos * 100 : null;
    /// <summary>
    /// Example: 200 in net revenue over 8 net units gives 25. The value is null when net units are
    /// zero or negative, so heavy returns never yield a negative or infinite price.
    /// </summary>
    public decimal? PrecioPromedioNeto => UnidadesNetas > 0 ? IngresosNetos / UnidadesNetas : null;
    public int LineasEstimadas { get; set; }
    public int LineasHistoricas { get; set; }
}

/// <summary>
/// The positional parameter order fixes the constructor signature, with Resultado holding the
/// period figures for that branch and channel.
/// </summary>
public sealed record ComparacionRentabilidad(
    Guid SucursalId,
    string Sucursal,
    string Canal,
    string CanalNombre,
    ResultadoPeriodoFormula Resultado);

public sealed class RentabilidadFormulaDto
{
    public Guid ProductoId { get; set; }
    public Guid AlmacenId { get; set; }
    public string Producto { get; set; } = "";
    public string ZonaHoraria { get; set; } = "";
    /// <summary>
    /// When the caller gives no scenario channel, the value is "POS", the same default
    /// ConsultaRentabilidad uses.
    /// </summary>
    public string CanalEscenario { get; set; } = "POS";
    public List<SucursalRentabilidad> Sucursales { get; set; } = new();
    public List<PrecioFormula> Precios { get; set; } = new();
    public DateTime Desde { get; set; }
    public DateTime Hasta { get; set; }
    public List<CanalFormula> Canales { get; set; } = new();
    public CosteoFormulaActual Actual { get; set; } = new();
    public ResultadoPeriodoFormula Periodo { get; set; } = new();
    public List<ComparacionRentabilidad> Comparaciones { get; set; } = new();
    public List<CostoVariableFormula> CostosAdicionales { get; set; } = new();
    public List<string> Advertencias { get; set; } = new();
}

public sealed class SolicitudSimulacionFormula
{
    public ConsultaRentabilidad Consulta { get; set; } = new();
    public decimal PrecioPublicoPropuesto { get; set; }
    public decimal VariacionUnidadesPorcentaje { get; set; }
    /// <summary>
    /// Both nullable members distinguish "not given" from zero.
    /// </summary>
    public decimal? UnidadesProyectadas { get; set; }
    public decimal? CostoVariableHipotetico { get; set; }
}

public sealed class EscenarioPrecioFormula
{
    public decimal PrecioPublico { get; set; }
    public decimal Unidades { get; set; }
    public decimal IngresoNeto { get; set; }
    public decimal CostoVariableTotal { get; set; }
    public decimal Contribucion => IngresoNeto - CostoVariableTotal;
    /// <summary>
    /// Example: IngresoNeto 1000 and CostoVariableTotal 700 give Contribucion 300 and a 30 margin.
    /// The margin is null when there is no positive revenue.
    /// </summary>
    public decimal? MargenPorcentaje => IngresoNeto > 0 ? Contribucion / IngresoNeto * 100 : null;
}

public sealed class SimulacionFormulaDto
{
    public EscenarioPrecioFormula Actual { get; set; } = new();
    public EscenarioPrecioFormula Propuesto { get; set; } = new();
    public decimal ContribucionUnitariaPropuesta { get; set; }
    /// <summary>
    /// Example: a current price of 100 and a proposed price of 110 give 10, and
    /// VariacionPrecioPorcentaje then gives 10 / 100 * 100 = 10.
    /// </summary>
    public decimal DiferenciaPrecio => Propuesto.PrecioPublico - Actual.PrecioPublico;
    /// <summary>
    /// The percentage is null when the current price is zero or negative, so the division by it
    /// never runs.
    /// </summary>
    public decimal? VariacionPrecioPorcentaje => Actual.PrecioPublico > 0 ? DiferenciaPrecio / Actual.PrecioPublico * 100 : null;
    public decimal? UnidadesParaConservarContribucion { get; set; }
    public decimal? UnidadesQuePuedeReducir { get; set; }
    /// <summary>
    /// Each difference is proposed minus current, so a positive value means the proposal raises
    /// that figure.
    /// </summary>
    public decimal DiferenciaUnidades => Propuesto.Unidades - Actual.Unidades;
    public decimal DiferenciaIngreso => Propuesto.IngresoNeto - Actual.IngresoNeto;
    public decimal DiferenciaContribucion => Propuesto.Contribucion - Actual.Contribucion;
    /// <summary>
    /// Lifted nullable subtraction makes this null whenever either scenario has no margin, for
    /// example when its revenue is zero.
    /// </summary>
    public decimal? DiferenciaMargenPuntos => Propuesto.MargenPorcentaje - Actual.MargenPorcentaje;
    public List<string> Advertencias { get; set; } = new();
}
