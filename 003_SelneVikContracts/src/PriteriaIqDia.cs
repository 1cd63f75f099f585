/*
 * Immutable record pairing one date's income with a prior date's income.
 */
namespace SelneVik.Contracts;

public sealed record PriteriaIqDia(
    string Fecha,
    string FechaAnterior,
    decimal Ingresos,
    decimal IngresosAnteriores);
