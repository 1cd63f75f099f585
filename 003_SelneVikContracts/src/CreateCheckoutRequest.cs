/*
 * Checkout request: items plus three return URLs; IdempotencyKey, VentaId and PedidoId default to
 * null.
 */
namespace SelneVik.Contracts;

public sealed record CreateCheckoutRequest(
    string Origen,
    string ReferenciaExterna,
    List<CheckoutItemRequest> Items,
    string SuccessUrl,
    string PendingUrl,
    string FailureUrl,
    string? IdempotencyKey = null,
    Guid? VentaId = null,
    Guid? PedidoId = null);
