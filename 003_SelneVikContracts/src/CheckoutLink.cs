/*
 * Holds a created checkout's preference id, URL, total, fee and text status.
 */
namespace SelneVik.Contracts;

public sealed record CheckoutLink(Guid Id, string PreferenciaId, string Url, decimal Total, decimal FeeMarketplace, string Estado);
