/*
 * Immutable records for billing: sales pending an invoice, requests to issue or retry one with
 * receiver data, issued-invoice details, and a file payload.
 */
namespace SelneVik.Contracts.Facturacion;

// --- Model DTOs ---

public sealed record VentaPendienteFacturacion(Guid Id, string Folio, DateTime Fecha, decimal Total, string FormaPago, string Sucursal);

/// <summary>
/// Several sales, by id, under one set of receiver data.
/// </summary>
public sealed record EmitirFacturaGlobalRequest(List<Guid> VentaIds, EmitirFacturaRequest DatosReceptor);
/// <summary>
/// VentaIdsJson defaults to an empty JSON array.
/// </summary>
public sealed record FacturaEmitidaInfo(
    Guid Id, Guid VentaId, string FolioVenta, DateTime Fecha, string Estado, 
    string Uuid, string RfcReceptor, string NombreReceptor, decimal Total, 
    decimal CargoServicio, string Error, string VentaIdsJson = "[]");

public sealed record ReintentarFacturaRequest(EmitirFacturaRequest DatosReceptor);
/// <summary>
/// Base64 carries the file bytes as text.
/// </summary>
public sealed record ArchivoCfdi(string Nombre, string ContentType, string Base64);
