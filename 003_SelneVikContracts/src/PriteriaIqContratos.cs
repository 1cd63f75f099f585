using System.Collections.Generic;

namespace SelneVik.Contracts;

/// <summary>
/// Gastos del periodo con su desglose por categoría.
/// </summary>
public sealed class PriteriaIqGastos
{
    public decimal Total { get; set; }
    public decimal TotalAnterior { get; set; }
    public decimal Pagado { get; set; }
    public decimal Pendiente { get; set; }
    public int Registros { get; set; }
    /// <summary>
    /// Starts as an empty list, so categories can be added without creating one; the setter can
    /// still assign null.
    /// </summary>
    public List<PriteriaIqGastoCategoria> Categorias { get; set; } = new();
}
public sealed record PriteriaIqGastoCategoria(
    string Categoria,
    decimal Importe,
    int Registros);

/// <summary>
/// Ingreso estimado para un día proyectado.
/// </summary>
public sealed record PriteriaIqProyeccionDia(
    string Fecha,
    decimal IngresoEstimado);
