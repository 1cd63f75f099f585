/*
 * Immutable record pairing an Id with a folio string and a decimal total.
 */
namespace SelneVik.Shared.Dto;

public sealed record Suspensa(
    Guid Id,
    string Folio,
    decimal Total);
