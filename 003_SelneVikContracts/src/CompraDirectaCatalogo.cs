using System;

namespace SelneVik.Contracts;

/// <summary>
/// Datos mínimos para localizar un producto existente en compras directas.
/// </summary>
public sealed record ProductoCompraDirecta(
    Guid Id,
    string Nombre,
    string? CodigoInterno,
    Guid? UnidadMedidaId,
    decimal Costo,
    decimal? Existencia,
    decimal Minimo,
    bool ManejaLotes,
    bool ManejaSeries,
    bool ManejaVariantes);

/// <summary>Trazabilidad de una línea de compra directa.</summary>
public sealed record TrazabilidadCompraDirecta(
    string? NumeroLote,
    DateTime? FechaCaducidad,
    string? NumeroSerie,
    string? Talla,
    string? Color);
