/*
 * Immutable record of an amount paid under one payment form.
 */
namespace SelneVik.Contracts;

public sealed record PriteriaIqPago(string Forma, decimal Monto);
