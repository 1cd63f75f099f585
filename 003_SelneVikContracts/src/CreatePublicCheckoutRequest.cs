/*
 * Identifies an order by Token and CodigoPedido, with success, pending and failure URLs.
 */
namespace SelneVik.Contracts;

public sealed record CreatePublicCheckoutRequest(
    string Token,
    string CodigoPedido,
    string SuccessUrl,
    string PendingUrl,
    string FailureUrl);
