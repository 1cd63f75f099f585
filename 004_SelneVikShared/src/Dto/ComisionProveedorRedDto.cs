/*
 * Immutable record carrying one order's commission figures, status, optional Stripe checkout link
 * and payment time.
 */
namespace SelneVik.Shared.Dto;

public sealed record ComisionProveedorRedDto(
    Guid Id,
    Guid OrdenId,
    decimal BaseConfirmada,
    decimal ComisionFija,
    decimal ComisionPorcentaje,
    decimal Importe,
    string Estado,
    string? StripeCheckoutUrl,
    DateTime? PagadoEn,
    DateTime CreadoEn);
