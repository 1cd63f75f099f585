/*
 * Immutable record of income and ticket count for one integer hour.
 */
namespace SelneVik.Contracts;

public sealed record PriteriaIqHora(int Hora, decimal Ingresos, int Tickets);
