/*
 * Carries one checkout line item; only Descripcion may be null.
 */
namespace SelneVik.Contracts;

public sealed record CheckoutItemRequest(string Id,string Titulo,string? Descripcion,int Cantidad,decimal PrecioUnitario);
