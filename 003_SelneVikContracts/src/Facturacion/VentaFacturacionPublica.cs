/*
 * Public view of a sale for invoicing, including whether it can be invoiced; FormaPago defaults to
 * "99".
 */
using System;

namespace SelneVik.Contracts.Facturacion;

public sealed record VentaFacturacionPublica(string Empresa, string Folio, DateTime Fecha, decimal Total, string Estado, string? Uuid, bool PuedeFacturar, string FormaPago = "99");
