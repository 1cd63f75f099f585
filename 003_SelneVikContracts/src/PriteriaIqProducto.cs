/*
 * Immutable record of a product name with its quantity and amount.
 */
namespace SelneVik.Contracts;

public sealed record PriteriaIqProducto(string Nombre, decimal Cantidad, decimal Importe);
