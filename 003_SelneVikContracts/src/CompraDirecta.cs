using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace SelneVik.Contracts;

/// <summary>Línea de una compra directa: producto + cantidad + importe pagado.</summary>
public sealed record LineaCompraDirecta(
    Guid ProductoId,
    [Range(0.000001, double.MaxValue)] decimal Cantidad,
    [Range(0.000001, double.MaxValue)] decimal UnidadesPorPresentacion,
    [StringLength(60)] string? Presentacion,
    [Range(0, double.MaxValue)] decimal Importe,
    // Trazabilidad de los lotes que cubren esta línea; se omite al serializar si es null.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] TrazabilidadCompraDirecta? Trazabilidad = null);

/// <summary>
/// Compra puntual: alta en stock + registro del gasto.
/// Foto = ticket escaneado opcional (data URI). CategoriaGasto: categoría libre del gasto
/// en caja; null = sin categoría.
/// </summary>
public sealed record RegistrarCompraDirecta(
    Guid OperacionId,
    Guid AlmacenId,
    Guid? CajaId,
    [StringLength(60)] string? FormaPago,
    [StringLength(150)] string? Proveedor,
    [StringLength(150)] string? Referencia,
    IReadOnlyList<LineaCompraDirecta> Lineas,
    string? Foto,
    [StringLength(60)] string? CategoriaGasto = null);

/// <summary>
/// Línea de una compra directa ya registrada (el cliente usa las líneas, sobre todo el
/// CostoUnitario, para armar el Deshacer sin el catálogo de productos).
/// </summary>
public sealed record LineaCompraDirectaRegistrada(
    string? Producto,
    string? Unidad,
    decimal CantidadBase,
    decimal Importe,
    decimal CostoUnitario,
    // Trazabilidad por lote de esta línea.
    TrazabilidadCompraDirecta? Trazabilidad = null);

/// <summary>
/// Resultado de registrar una compra directa, usable para Deshacer.
/// Las líneas y el CostoUnitario permiten reconstituir el comprobante al deshacer sin
/// volver a consultar productos.
/// </summary>
public sealed record CompraDirectaRegistrada(
    Guid Id,
    DateTime Fecha,
    string? Almacen,
    string? Usuario,
    string? FormaPago,
    string? Proveedor,
    string? Referencia,
    decimal Total,
    bool SaleDeCaja,
    bool TieneFoto,
    IReadOnlyList<LineaCompraDirectaRegistrada> Lineas);
