/*
 * Carries planning data: purchase needs, orders with their lines and email status, production
 * runs, projected versus sold comparisons and forecast error evaluations. Order money totals are
 * derived from the lines and are not stored.
 */
namespace SelneVik.Contracts.Planeacion;

public sealed class NecesidadDto
{
    public Guid ProductoId { get; set; }
    public string Producto { get; set; } = "";
    public string Tipo { get; set; } = "";
    public decimal Demanda { get; set; }
    public decimal Seguridad { get; set; }
    public decimal Existencia { get; set; }
    public decimal Pendiente { get; set; }
    public decimal Sugerido { get; set; }
    public decimal? CantidadAprobada { get; set; }
    public decimal Paquetes { get; set; }
    public string PresentacionCompra { get; set; } = "Paquete";
    public decimal UnidadesPorPaquete { get; set; } = 1;
    public Guid? ProveedorId { get; set; }
    public string Proveedor { get; set; } = "";
    public int DiasEntrega { get; set; }
    /// <summary>
    /// Defaults to a seven-day purchase cycle when nothing else is set.
    /// </summary>
    public int FrecuenciaCompraDias { get; set; } = 7;
    public int? DiaCompraSemana { get; set; }
    public DateTime FechaProgramada { get; set; }
    public bool IncluirEnOrden { get; set; } = true;
    public string RevisionConfiguracion { get; set; } = "";
    public decimal CostoPaquete { get; set; }
    public decimal CostoEstimado { get; set; }
    public decimal TasaIva { get; set; }
    public string? Advertencia { get; set; }
}

public sealed class OrdenDto
{
    public Guid Id { get; set; }
    public string Tipo { get; set; } = "";
    public string Estado { get; set; } = "";
    /// <summary>
    /// Starts as "NO_APLICA" until an email flow changes it.
    /// </summary>
    public string CorreoEstado { get; set; } = "NO_APLICA";
    public string? CorreoDestinatario { get; set; }
    public string? CorreoError { get; set; }
    public DateTime? CorreoEnviadoEn { get; set; }
    public int CorreoIntentos { get; set; }
    public Guid? ProveedorId { get; set; }
    public string Proveedor { get; set; } = "";
    public DateTime FechaCreacion { get; set; }
    public DateTime FechaNecesaria { get; set; }
    public DateTime FechaProgramada { get; set; }
    public List<LineaOrdenDto> Lineas { get; set; } = [];
    public List<MaterialDto> Materiales { get; set; } = [];
    /// <summary>
    /// Order totals add lines that are already rounded, so they match the sum of the displayed line
    /// amounts.
    /// </summary>
    public decimal SubtotalEstimado => Lineas.Sum(x => x.Subtotal);
    public decimal IvaEstimado => Lineas.Sum(x => x.Iva);
    public decimal TotalEstimado => SubtotalEstimado + IvaEstimado;
    public decimal CostoEstimado { get; set; }
    /// <summary>
    /// Only purchase orders can be pending. They are pending when any line lacks a tax rate, and
    /// such lines count as zero tax in Iva.
    /// </summary>
    public bool IvaPendiente => Tipo == "COMPRA"
                                && Lineas.Any(x => x.TasaIva is null);
}

public sealed class LineaOrdenDto
{
    public Guid Id { get; set; }
    public Guid ProductoId { get; set; }
    public string Producto { get; set; } = "";
    public decimal Cantidad { get; set; }
    public decimal Recibida { get; set; }
    public decimal CostoUnitario { get; set; }
    public string UnidadBase { get; set; } = "unidad base";
    public string PresentacionCompra { get; set; } = "Paquete";
    public decimal UnidadesPorPaquete { get; set; }
    public decimal? CostoPaquete { get; set; }
    /// <summary>
    /// An explicit package cost overrides the unit cost times units per package.
    /// </summary>
    public decimal PrecioPresentacion => CostoPaquete ?? CostoUnitario * UnidadesPorPaquete;
    /// <summary>
    /// Cantidad is in base units, so 24 units at 12 per package and 60 per package give 24 / 12 ×
    /// 60 = 120. With no units per package it falls back to Cantidad × CostoUnitario.
    /// </summary>
    public decimal Importe => UnidadesPorPaquete > 0
        ? Cantidad / UnidadesPorPaquete * PrecioPresentacion
        : Cantidad * CostoUnitario;
    public decimal? TasaIva { get; set; }
    public decimal Subtotal => decimal.Round(Importe, 2);
    /// <summary>
    /// decimal.Round uses banker's rounding by default, so 120 at a 0.16 rate gives 19.20. A
    /// missing rate means no tax.
    /// </summary>
    public decimal Iva => decimal.Round(Importe * (TasaIva ?? 0), 2);
    public decimal Total => Subtotal + Iva;
    public bool ManejaLotes { get; set; }
    public bool ManejaSeries { get; set; }
    public bool ManejaVariantes { get; set; }
}

public sealed class EjecucionDto
{
    /// <summary>
    /// Each new instance gets its own operation id unless the caller sets one.
    /// </summary>
    public Guid OperacionId { get; set; } = Guid.NewGuid();
    public bool UsarFormula { get; set; }
    public List<MaterialDto> Cantidades { get; set; } = [];
    public List<MaterialDto> Consumos { get; set; } = [];
}

public sealed class ComparacionDto
{
    public Guid PlanId { get; set; }
    public DateTime Desde { get; set; }
    public DateTime Hasta { get; set; }
    public Guid ProductoId { get; set; }
    public string Producto { get; set; } = "";
    public decimal Proyectado { get; set; }
    public decimal Vendido { get; set; }
}

public sealed class EvaluacionPronosticoDto
{
    public DateTime Desde { get; set; }
    public DateTime Hasta { get; set; }
    public int DiasEvaluados { get; set; }
    public decimal VentaReal { get; set; }
    public decimal ErrorAbsolutoModelo { get; set; }
    public decimal ErrorAbsolutoReferencia { get; set; }
    /// <summary>
    /// Nullable, so the percentage can be left unset.
    /// </summary>
    public decimal? WapeModeloPorcentaje { get; set; }
    public decimal? WapeReferenciaPorcentaje { get; set; }
    public List<EvaluacionProductoPronosticoDto> Productos { get; set; } = [];
}

public sealed class EvaluacionProductoPronosticoDto
{
    public Guid ProductoId { get; set; }
    public string Producto { get; set; } = "";
    public decimal VentaReal { get; set; }
    public decimal PronosticoEvaluado { get; set; }
    public decimal ReferenciaSemanaAnterior { get; set; }
    public decimal ErrorAbsolutoModelo { get; set; }
    public decimal ErrorAbsolutoReferencia { get; set; }
    public decimal? WapeModeloPorcentaje { get; set; }
    public decimal? WapeReferenciaPorcentaje { get; set; }
}
