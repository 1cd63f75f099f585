/*
 * Holds the daily operations report: ticket totals, per-sale detail, payment-method totals,
 * cash-register closings with their counted and expected cash, and saved cuts. Neto and
 * TotalCobrado are the only derived figures. Every other total, including the closing-difference
 * aggregates, is stored as assigned.
 */
namespace SelneVik.Shared.Dto;

/// <summary>Reporte operativo diario con paginación independiente de cierres y cortes.</summary>
public sealed class ReporteDiario
{
    public DateTime Fecha { get; set; }
    public string ZonaHoraria { get; set; } = "";
    public int Tickets { get; set; }
    public decimal Ventas { get; set; }
    public decimal Devoluciones { get; set; }
    /// <summary>
    /// Example: Ventas 500 and Devoluciones 50 give a Neto of 450. Adding Propinas 30 makes
    /// TotalCobrado 480.
    /// </summary>
    public decimal Neto => Ventas - Devoluciones;
    public decimal Propinas { get; set; }
    public decimal TotalCobrado => Neto + Propinas;
    public decimal Descuentos { get; set; }
    public decimal Cortesias { get; set; }
    public List<VentaDetalleDiario> VentasDetalle { get; set; } = [];
    public List<PagoDiario> Pagos { get; set; } = [];
    public List<CierreDiario> Cierres { get; set; } = [];
    public List<CorteGuardado> Cortes { get; set; } = [];
    /// <summary>
    /// Closings and cuts each keep their own total and page number, so the two lists page
    /// independently. These counts are stored values, not counted from the lists.
    /// </summary>
    public int TotalCierres { get; set; }
    public int TotalCortes { get; set; }
    public int PaginaCierres { get; set; }
    public int PaginaCortes { get; set; }
    /// <summary>
    /// These aggregates are assigned directly and are not summed from Cierres.
    /// </summary>
    public int CierresConDiferencia { get; set; }
    public decimal Faltantes { get; set; }
    public decimal Sobrantes { get; set; }
    public decimal TotalContado { get; set; }
    public decimal TotalEsperado { get; set; }
    public decimal DiferenciaTotal { get; set; }
}

public sealed class CorteGuardado
{
    public Guid Id { get; set; }
    public DateTime Fecha { get; set; }
    public string Tipo { get; set; } = "";
    /// <summary>
    /// Resumen starts as a new instance, so it is not null on a new cut.
    /// </summary>
    public ResumenCaja Resumen { get; set; } = new();
}

public sealed class PagoDiario
{
    public string Forma { get; set; } = "";
    public decimal Total { get; set; }
}

public sealed class VentaDetalleDiario
{
    public Guid Id { get; set; }
    public string Folio { get; set; } = "";
    public DateTime Fecha { get; set; }
    public decimal Subtotal { get; set; }
    public decimal Descuento { get; set; }
    public bool Cortesia { get; set; }
    public decimal Impuestos { get; set; }
    public decimal Total { get; set; }
    public decimal Propina { get; set; }
    public string FormaPago { get; set; } = "";
    /// <summary>
    /// A sale carries both a single FormaPago text and a Pagos list, so it can record several
    /// payment methods.
    /// </summary>
    public List<PagoDiario> Pagos { get; set; } = [];
    public string? MotivoAjuste { get; set; }
}

public sealed class CierreDiario
{
    public Guid Id { get; set; }
    public DateTime FechaCierre { get; set; }
    public string Caja { get; set; } = "";
    public string Sucursal { get; set; } = "";
    public decimal FondoInicial { get; set; }
    public decimal Propinas { get; set; }
    public decimal VentasEfectivo { get; set; }
    public decimal EntradasEfectivo { get; set; }
    public decimal RetirosEfectivo { get; set; }
    public decimal EfectivoEsperado { get; set; }
    public decimal EfectivoContado { get; set; }
    /// <summary>
    /// Diferencia is stored separately and is not computed from EfectivoContado and
    /// EfectivoEsperado.
    /// </summary>
    public decimal Diferencia { get; set; }
    public string? Notas { get; set; }
}
