/*
 * Result of a public invoice request: a status string and a UUID.
 */
namespace SelneVik.Contracts.Facturacion;
public sealed record FacturaPublicaResultado(string Estado, string Uuid);
