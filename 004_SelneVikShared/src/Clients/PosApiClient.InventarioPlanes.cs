/*
 * Wraps the point-of-sale HTTP API for sales returns, inventory and stock counts, company
 * structure and capacity, reports, subscription billing, tax stamp packages and electronic
 * invoicing setup. Almost every method only builds a relative route, adds an optional query string
 * or request body, and passes it to the class's shared GetAsync or SendAsync helpers. Two methods
 * do more. GetLineasVenta turns loosely typed JSON rows into TicketLineaConId records.
 * ActualizarSuscripcion refreshes billing and then writes to the shared Sesion and raises
 * SesionCambio. Nullable ids are placed into query strings as they are, so a null value produces
 * an empty parameter such as "empresaId=".
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using SelneVik.Contracts;
using SelneVik.Contracts.Facturacion;
using SelneVik.Shared.Dto;

namespace SelneVik.Shared.Clients;

public sealed partial class PosApiClient
{
    /// <summary>
    /// Emite la devolución o nota de crédito de una venta completa (<paramref name="lineas"/> null)
    /// o parcial.
    /// </summary>
    public Task<Ticket> DevolverVenta(
        Guid ventaId, Guid operacionId,
        IEnumerable<(Guid DetalleId, decimal Cantidad)>? lineas = null,
        string? nota = null, CancellationToken ct = default) =>
        SendAsync<Ticket>(HttpMethod.Post, $"api/pos/{ventaId}/devolver",
            new
            {
                OperacionId = operacionId,
                Nota = nota,
                Lineas = lineas?.Select(l => new { VentaDetalleId = l.DetalleId, Cantidad = l.Cantidad }).ToList()
            }, ct);

    /// <summary>
    /// Líneas de la venta con su IdDetalle y lo ya devuelto de cada línea, para
    /// la devolución/NC parcial. Se lee del reporte de detalle de la venta.
    /// </summary>
    public async Task<List<TicketLineaConId>> GetLineasVenta(Guid ventaId, CancellationToken ct = default)
    {
        // The detail report is read as dictionaries of raw JsonElement values instead of a typed
        // DTO, so each field is picked out by key below. This lets some keys be absent from a row.
        var items = await GetAsync<List<Dictionary<string, JsonElement>>>(
            $"api/reportes/ventas/{ventaId}/detalles", ct);

        // The first five fields fall back to defaults when their key is missing: Guid.Empty, "",
        // or 0. A JSON null "producto" also becomes "", because GetString returns null and the ??
        // replaces it. The last four fields use the indexer, so a row without "cantidadDevuelta",
        // "importeDevuelto", "descuento" or "tasaIva" throws KeyNotFoundException and fails the
        // whole call. A row missing "detalleId" yields Guid.Empty, which cannot identify a line
        // for DevolverVenta.
        return items.Select(d => new TicketLineaConId(
            d.TryGetValue("detalleId", out var id) ? id.GetGuid() : Guid.Empty,
            d.TryGetValue("producto", out var pr) ? pr.GetString() ?? "" : "",
            d.TryGetValue("cantidad", out var cant) ? cant.GetDecimal() : 0m,
            d.TryGetValue("precioUnitario", out var pu) ? pu.GetDecimal() : 0m,
            d.TryGetValue("importe", out var imp) ? imp.GetDecimal() : 0m,
            d["cantidadDevuelta"].GetDecimal(),
            d["importeDevuelto"].GetDecimal(),
            d["descuento"].GetDecimal(),
            d["tasaIva"].GetDecimal())).ToList();
    }

    /// <summary>
    /// Returns only the Items of the paged result, so the caller loses any paging totals. The
    /// caller picks both page and pageSize. For example, page=2 and pageSize=50 asks for the second
    /// block of 50 movements.
    /// </summary>
    public async Task<List<MovimientoInventario>> GetKardex(Guid productoId, int page = 1, int pageSize = 50,
        CancellationToken ct = default) =>
        (await GetAsync<PagedResult<MovimientoInventario>>(
            $"api/inventario/kardex/{productoId}?page={page}&pageSize={pageSize}", ct)).Items;

    /// <summary>Kárdex paginado, filtrado por almacén.</summary>
    public Task<PagedResult<MovimientoInventario>> GetKardexPagina(
            Guid productoId, Guid? almacenId, int page = 1,
            CancellationToken ct = default) =>
        GetAsync<PagedResult<MovimientoInventario>>(
            $"api/inventario/kardex/{productoId}?page={page}&pageSize=50&almacenId={almacenId}", ct);

    /// <summary>
    /// Reads capacity at the structure level. GetCapacidadUsuarios returns the same
    /// CapacidadEmpresa type, but for users.
    /// </summary>
    public Task<CapacidadEmpresa> GetCapacidadEmpresa() =>
        GetAsync<CapacidadEmpresa>("api/estructura/capacidad");

    /// <summary>
    /// The caja flag selects the route segment: true targets "cajas/{id}", false targets
    /// "sucursales/{id}". The body carries only Activa, so passing the wrong flag sends the id to
    /// the other kind of entity.
    /// </summary>
    public Task CambiarEstadoEstructura(Guid id, bool activa, bool caja) =>
        SendAsync<object>(HttpMethod.Put, $"api/estructura/{(caja ? "cajas" : "sucursales")}/{id}/estado",
            new { Activa = activa });

    /// <summary>
    /// Unlike most methods here, the empresaId parameter is added only when it has a value. A null
    /// value produces the bare route with no query string.
    /// </summary>
    public Task<CapacidadEmpresa> GetCapacidadUsuarios(Guid? empresaId) =>
        GetAsync<CapacidadEmpresa>(
            "api/acceso/usuarios/capacidad" + (empresaId.HasValue ? $"?empresaId={empresaId}" : ""));

    /// <summary>
    /// Returns AlmacenInfo values. AjustarInventario needs one of these, because it reads both Id
    /// and SucursalId from it.
    /// </summary>
    public Task<List<AlmacenInfo>> GetAlmacenes() =>
        GetAsync<List<AlmacenInfo>>("api/estructura/almacenes");

    /// <summary>
    /// Reads the inventory configuration. GuardarConfiguracionInventario below writes it back and
    /// returns the updated value.
    /// </summary>
    public Task<ConfiguracionInventarioInfo> GetConfiguracionInventario() =>
        GetAsync<ConfiguracionInventarioInfo>("api/inventario/configuracion");
    /// <summary>
    /// The body property name comes from the parameter name through the anonymous type, so renaming
    /// the parameter "modo" changes the JSON key sent.
    /// </summary>
    public Task<ConfiguracionInventarioInfo> GuardarConfiguracionInventario(string modo) =>
        SendAsync<ConfiguracionInventarioInfo>(HttpMethod.Put,
            "api/inventario/configuracion", new { modo });

    /// <summary>
    /// Reads the credit setting. The matching save method returns the updated value.
    /// </summary>
    public Task<ConfiguracionCreditoInfo> GetConfiguracionCredito() =>
        GetAsync<ConfiguracionCreditoInfo>("api/inventario/configuracion-credito");
    /// <summary>
    /// The JSON key is inferred from the parameter name "manejaCredito". A rename changes the
    /// payload.
    /// </summary>
    public Task<ConfiguracionCreditoInfo> GuardarConfiguracionCredito(bool manejaCredito) =>
        SendAsync<ConfiguracionCreditoInfo>(HttpMethod.Put,
            "api/inventario/configuracion-credito", new { manejaCredito });

    /// <summary>
    /// Reads whether cancelling a product needs authorization.
    /// </summary>
    public Task<ConfiguracionCancelacionProductoInfo> GetConfiguracionCancelacionProducto() =>
        GetAsync<ConfiguracionCancelacionProductoInfo>("api/inventario/configuracion-cancelacion-producto");
    /// <summary>
    /// The JSON key is written out as requiereAutorizacion, so the parameter name "requiere" can
    /// change without affecting the payload.
    /// </summary>
    public Task<ConfiguracionCancelacionProductoInfo> GuardarConfiguracionCancelacionProducto(bool requiere) =>
        SendAsync<ConfiguracionCancelacionProductoInfo>(HttpMethod.Put,
            "api/inventario/configuracion-cancelacion-producto", new { requiereAutorizacion = requiere });

    /// <summary>
    /// Returns stock levels as a flat list, with no paging.
    /// </summary>
    public Task<List<ExistenciaStock>> GetExistencias() =>
        GetAsync<List<ExistenciaStock>>("api/inventario/existencias");

    /// <summary>
    /// The warehouse is passed as a full AlmacenInfo so that its SucursalId goes along with its Id.
    /// Concepto defaults to "OTRO". The lot, expiry, serial, size, colour and location fields are
    /// sent as null unless the caller provides them.
    /// </summary>
    public Task AjustarInventario(Guid productoId, AlmacenInfo almacen, string tipo, decimal cantidad,
            string nota, string concepto = "OTRO",
            string? numeroLote = null, DateTime? fechaCaducidad = null,
            string? numeroSerie = null, string? talla = null, string? color = null,
            Guid? ubicacionId = null) =>
        SendAsync<object>(HttpMethod.Post, "api/inventario/ajuste",
            new
            {
                ProductoId = productoId,
                AlmacenId = almacen.Id,
                SucursalId = almacen.SucursalId,
                Tipo = tipo,
                Cantidad = cantidad,
                Nota = nota,
                Concepto = concepto,
                NumeroLote = numeroLote,
                FechaCaducidad = fechaCaducidad,
                NumeroSerie = numeroSerie,
                Talla = talla,
                Color = color,
                UbicacionId = ubicacionId
            });

    /// <summary>
    /// Direction follows the order of the arguments: origen becomes OrigenAlmacenId and destino
    /// becomes DestinoAlmacenId. Swapping them reverses the transfer.
    /// </summary>
    public Task TransferirInventario(Guid productoId, Guid origen, Guid destino, decimal cantidad, string nota) =>
        SendAsync<object>(HttpMethod.Post, "api/inventario/transferir",
            new { ProductoId = productoId, OrigenAlmacenId = origen, DestinoAlmacenId = destino, Cantidad = cantidad, Nota = nota });

    /// <summary>
    /// Opens a count for one branch and warehouse. The JSON keys sucursalId, almacenId and nota are
    /// inferred from the parameter names.
    /// </summary>
    public Task<CorteInventarioDto> CrearCorteInventario(Guid sucursalId, Guid almacenId, string? nota = null) =>
        SendAsync<CorteInventarioDto>(HttpMethod.Post, "api/inventario/cortes",
            new { sucursalId, almacenId, nota });

    /// <summary>
    /// Fetches an existing count by the id passed in.
    /// </summary>
    public Task<CorteInventarioDto> GetCorteInventario(Guid id) =>
        GetAsync<CorteInventarioDto>($"api/inventario/cortes/{id}");

    /// <summary>
    /// Records the physical count for one product. The parameter "conteo" is sent as conteoFisico,
    /// and productoId and nota keep their parameter names as keys. Each call returns the updated
    /// CorteInventarioDto.
    /// </summary>
    public Task<CorteInventarioDto> CapturarConteoInventario(Guid id, Guid productoId, decimal conteo, string? nota = null) =>
        SendAsync<CorteInventarioDto>(HttpMethod.Put, $"api/inventario/cortes/{id}/conteo",
            new { productoId, conteoFisico = conteo, nota });

    /// <summary>
    /// Posts an empty object as the body rather than null, unlike the null-body posts elsewhere in
    /// this class.
    /// </summary>
    public Task<CorteInventarioDto> CerrarCorteInventario(Guid id) =>
        SendAsync<CorteInventarioDto>(HttpMethod.Post, $"api/inventario/cortes/{id}/cerrar", new { });

    // ---------- Reportes ----------

    public Task<ReporteDiario> GetReporteDiario(DateTime fecha, Guid? sucursalId,
        int paginaCortes = 1, int paginaCierres = 1, CancellationToken ct = default) =>
        GetAsync<ReporteDiario>(
            $"api/reportes/diario?fecha={fecha:yyyy-MM-dd}&sucursalId={sucursalId}" +
            $"&paginaCortes={paginaCortes}&paginaCierres={paginaCierres}", ct);

    /// <summary>
    /// Takes no filters. Only the cancellation token is forwarded.
    /// </summary>
    public Task<Dashboard> GetDashboard(CancellationToken ct = default) =>
        GetAsync<Dashboard>("api/reportes/dashboard", ct);

    // ---------- Suscripciones ----------

    /// <summary>Precio "desde" de los planes comerciales.</summary>
    public Task<PrecioDesdeInfo> PrecioDesde() =>
        GetAsync<PrecioDesdeInfo>("api/facturacion/precio-desde");

    /// <summary>
    /// Cotiza una ampliación de la suscripción. Devuelve el cobro pendiente.
    /// </summary>
    public Task<AmpliacionInfo> CotizarAmpliacion(AmpliacionRequest req) =>
        SendAsync<AmpliacionInfo>(HttpMethod.Post, "api/facturacion/ampliaciones/cotizar", req);

    /// <summary>
    /// Cotiza un cambio de plan desde el panel admin plataforma, operando sobre
    /// <paramref name="empresa"/>. Devuelve el cobro pendiente.
    /// </summary>
    public Task<AmpliacionInfo> CotizarCambioPlanAdmin(Guid empresa, AmpliacionRequest req) =>
        SendAsync<AmpliacionInfo>(HttpMethod.Post,
            $"api/facturacion/admin/empresas/{empresa}/cambios-plan/cotizar", req);

    /// <summary>
    /// Confirma un cambio de plan cotizado desde el panel admin plataforma.
    /// </summary>
    public Task<AmpliacionInfo> ConfirmarCambioPlanAdmin(Guid empresa, Guid id) =>
        SendAsync<AmpliacionInfo>(HttpMethod.Post,
            $"api/facturacion/admin/empresas/{empresa}/cambios-plan/{id}/confirmar", null);

    /// <summary>
    /// Confirms, by id, an expansion that was quoted earlier. The company is not part of the route,
    /// unlike ConfirmarCambioPlanAdmin.
    /// </summary>
    public Task<AmpliacionInfo> ConfirmarAmpliacion(Guid id) =>
        SendAsync<AmpliacionInfo>(HttpMethod.Post, $"api/facturacion/ampliaciones/{id}/confirmar", null);

    /// <summary>
    /// Discards a quoted expansion. The body is null, and the result is typed as object and not
    /// exposed.
    /// </summary>
    public Task DescartarAmpliacion(Guid id) =>
        SendAsync<object>(HttpMethod.Post, $"api/facturacion/ampliaciones/{id}/descartar", null);

    /// <summary>
    /// The admin counterpart of DescartarAmpliacion. It routes through the given company as well as
    /// the change id.
    /// </summary>
    public Task DescartarCambioPlanAdmin(Guid empresa, Guid id) =>
        SendAsync<object>(HttpMethod.Post, $"api/facturacion/admin/empresas/{empresa}/cambios-plan/{id}/descartar", null);

    /// <summary>Fija la política de cobro de una empresa.</summary>
    public Task GuardarPoliticaCobro(Guid empresa, PoliticaCobro req) =>
        SendAsync<object>(HttpMethod.Put, $"api/facturacion/politica/{empresa}", req);

    /// <summary>
    /// Otorga una cortesía a la empresa.
    /// </summary>
    public Task<CortesiaInfo> OtorgarCortesia(Guid empresa, CortesiaRequest req) =>
        SendAsync<CortesiaInfo>(HttpMethod.Post, $"api/facturacion/cortesia/{empresa}", req);

    /// <summary>Reintenta una cortesía de la empresa.</summary>
    public Task<CortesiaInfo> ReintentarCortesia(Guid empresa, Guid id) =>
        SendAsync<CortesiaInfo>(HttpMethod.Post, $"api/facturacion/cortesia/{empresa}/{id}/reintentar", null);

    /// <summary>Enlace de pago Stripe de una cuota de mora.</summary>
    public Task<EnlaceCobro> PagarMoraStripe(Guid id) =>
        SendAsync<EnlaceCobro>(HttpMethod.Post, $"api/facturacion/mora/{id}/checkout", null);

    /// <summary>Pago en efectivo de una cuota de mora.</summary>
    public Task PagarMoraEfectivo(Guid empresa, Guid id, CobrarMoraRequest req) =>
        SendAsync<object>(HttpMethod.Post, $"api/facturacion/mora/{empresa}/{id}/efectivo", req);

    // ---------- Plataforma ----------

    public Task<List<PlanComercial>> PlanesComerciales() =>
        GetAsync<List<PlanComercial>>("api/facturacion/planes");

    /// <summary>
    /// Módulos que se pueden contratar sobre un plan.
    /// </summary>
    public Task<List<ModuloContratableInfo>> ModulosContratables(Guid planId, Guid? empresaId = null) =>
        GetAsync<List<ModuloContratableInfo>>($"api/facturacion/modulos?planId={planId}&empresaId={empresaId}");

    /// <summary>Alta o edición de un plan comercial; devuelve su id.</summary>
    public Task<Guid> GuardarPlan(PlanComercial p) =>
        SendAsync<Guid>(HttpMethod.Post, "api/facturacion/planes", p);

    /// <summary>
    /// Estado de la suscripción.
    /// </summary>
    public Task<ResumenSuscripcion> Suscripcion(Guid? empresa = null) =>
        GetAsync<ResumenSuscripcion>($"api/facturacion/resumen?empresaId={empresa}");

    /// <summary>
    /// Records a licence paid in cash for the given company, with the payment details in req.
    /// </summary>
    public Task<PagoLicenciaInfo> PagoLicenciaEfectivo(Guid empresa, PagoEfectivoRequest req) =>
        SendAsync<PagoLicenciaInfo>(HttpMethod.Post, $"api/facturacion/efectivo/{empresa}", req);

    /// <summary>Cancela la renovación recurrente en Stripe de la empresa.</summary>
    public Task CancelarRenovacionStripeAdmin(Guid empresa) =>
        SendAsync<object>(HttpMethod.Post, $"api/facturacion/admin/empresas/{empresa}/cancelar-renovacion", null);

    /// <summary>Concilia un pago de Stripe por su identificador.</summary>
    public Task ConciliarPagoStripe(Guid empresa, string identificador) =>
        SendAsync<object>(HttpMethod.Post, $"api/facturacion/admin/empresas/{empresa}/conciliar-stripe",
            new ConciliarStripeRequest(identificador));

    /// <summary>
    /// Enlace de pago Stripe para la suscripción seleccionada.
    /// </summary>
    public Task<EnlaceCobro> ContratarStripe(SeleccionSuscripcion req) =>
        SendAsync<EnlaceCobro>(HttpMethod.Post, "api/facturacion/checkout", req);

    /// <summary>
    /// Enlace al portal de cliente de Stripe.
    /// </summary>
    public Task<EnlaceCobro> PortalStripe() =>
        SendAsync<EnlaceCobro>(HttpMethod.Post, "api/facturacion/portal", null);

    /// <summary>
    /// Cancela un checkout abierto.
    /// </summary>
    public Task CancelarCheckout() =>
        SendAsync<object>(HttpMethod.Post, "api/facturacion/cancelar-checkout", null);

    /// <summary>
    /// Refresca el estado de la suscripción y, fuera del admin plataforma,
    /// actualiza si la sesión queda solo en facturación.
    /// </summary>
    public async Task ActualizarSuscripcion(Guid? empresa = null)
    {
        // The refresh is posted first, so the Suscripcion read below sees the updated state. A
        // null empresa sends an empty empresaId value.
        await SendAsync<object>(HttpMethod.Post, $"api/facturacion/actualizar?empresaId={empresa}", null);
        // The property pattern also rejects a null Sesion. With no session, or for a platform
        // admin, only the refresh above runs.
        if (Sesion is { EsAdminPlataforma: false }) {
            // Suscripcion is called without an empresa, so this read carries an empty empresaId.
            // For example, PuedeOperar false sets SoloFacturacion to true.
            Sesion.SoloFacturacion = !(await Suscripcion()).PuedeOperar;
            // Raised only after the flag is set, so listeners see the new value. The
            // null-conditional call means having no subscribers is fine.
            SesionCambio?.Invoke();
        }
    }

    // ---------- Timbres CFDI ----------

    public Task<PagoTimbresEnlace> PagarTimbres(Guid id)
        => SendAsync<PagoTimbresEnlace>(HttpMethod.Post, $"api/cfdi/solicitudes-timbres/{id}/pagar", null);

    /// <summary>
    /// Returns the raw object result instead of discarding it like the other object-typed calls.
    /// </summary>
    public Task<object?> ActualizarPagoTimbres(Guid id)
        => SendAsync<object>(HttpMethod.Post, $"api/cfdi/solicitudes-timbres/{id}/actualizar-pago", null);

    /// <summary>
    /// The admin flag chooses the route: true reads the platform catalogue and false reads the
    /// tenant catalogue. Both deserialize to the same PaqueteTimbresInfo list.
    /// </summary>
    public Task<List<PaqueteTimbresInfo>> GetPaquetesTimbres(bool admin = false)
        => GetAsync<List<PaqueteTimbresInfo>>(admin ? "api/plataforma/timbres/paquetes" : "api/cfdi/paquetes-timbres");

    /// <summary>
    /// The package id is taken from req.Id for the route, and the whole req is sent as the body
    /// too.
    /// </summary>
    public Task SavePaqueteTimbres(PaqueteTimbresInfo req)
        => SendAsync<object>(HttpMethod.Put, $"api/plataforma/timbres/paquetes/{req.Id}", req);

    /// <summary>
    /// The estado value is escaped, so a value like "en proceso" goes out as "en%20proceso" and
    /// cannot break the query string.
    /// </summary>
    public Task<List<SolicitudTimbresAdminInfo>> GetBandejaTimbres(string estado)
        => GetAsync<List<SolicitudTimbresAdminInfo>>($"api/plataforma/timbres/solicitudes?estado={Uri.EscapeDataString(estado)}");

    /// <summary>
    /// Reads the platform configuration for this provider. The matching save and test calls follow.
    /// </summary>
    public Task<IpsofacturaConfiguracion> GetIpsofactura()
        => GetAsync<IpsofacturaConfiguracion>("api/plataforma/configuracion/ipsofactura");

    /// <summary>
    /// Saves the provider configuration with a PUT to the same route that GetIpsofactura reads.
    /// </summary>
    public Task SaveIpsofactura(GuardarIpsofactura req)
        => SendAsync<object>(HttpMethod.Put, "api/plataforma/configuracion/ipsofactura", req);

    /// <summary>
    /// The ambiente value goes into the route path unescaped, so it must be a plain path segment.
    /// </summary>
    public Task<PruebaPacFacturama> TestIpsofactura(string ambiente)
        => SendAsync<PruebaPacFacturama>(HttpMethod.Post, $"api/plataforma/configuracion/ipsofactura/probar/{ambiente}", null);

    /// <summary>
    /// Lists the tenant's stamp package requests, using the same route that SolicitarTimbres posts
    /// to.
    /// </summary>
    public Task<List<SolicitudTimbresInfo>> GetSolicitudesTimbres() =>
        GetAsync<List<SolicitudTimbresInfo>>("api/cfdi/solicitudes-timbres");

    /// <summary>
    /// Solicita un paquete de timbres.
    /// </summary>
    public Task<SolicitudTimbresInfo> SolicitarTimbres(SolicitarTimbresRequest request) =>
        SendAsync<SolicitudTimbresInfo>(HttpMethod.Post, "api/cfdi/solicitudes-timbres", request);

    /// <summary>
    /// Null dates become empty values. Otherwise only yyyy-MM-dd is sent, so the time of day is
    /// dropped. A null formaPago becomes "" before escaping. For example, with no arguments the
    /// query is "desde=&amp;hasta=&amp;formaPago=".
    /// </summary>
    public Task<List<VentaPendienteFacturacion>> GetVentasPendientesFacturacion(
        DateTime? desde = null, DateTime? hasta = null, string? formaPago = null) =>
        GetAsync<List<VentaPendienteFacturacion>>(
            $"api/cfdi/ventas-pendientes?desde={desde:yyyy-MM-dd}&hasta={hasta:yyyy-MM-dd}&formaPago={Uri.EscapeDataString(formaPago ?? "")}");

    /// <summary>
    /// Issues one global invoice. The request content decides which sales it covers.
    /// </summary>
    public Task<FacturaEmitidaInfo> EmitirFacturaGlobal(EmitirFacturaGlobalRequest request) =>
        SendAsync<FacturaEmitidaInfo>(HttpMethod.Post, "api/cfdi/global", request);

    // ---------- Facturación por empresa ----------

    public Task<ConfiguracionPacFacturama> ConfiguracionPacFacturama() =>
        GetAsync<ConfiguracionPacFacturama>("api/plataforma/configuracion/pac-facturama");

    /// <summary>
    /// Saves the PAC configuration with a PUT to the route that ConfiguracionPacFacturama reads.
    /// </summary>
    public Task GuardarConfiguracionPacFacturama(GuardarConfiguracionPacFacturama req) =>
        SendAsync<object>(HttpMethod.Put, "api/plataforma/configuracion/pac-facturama", req);

    /// <summary>
    /// Runs a connection test with no body and no environment argument, unlike ProbarPacFiscalisto.
    /// </summary>
    public Task<PruebaPacFacturama> ProbarPacFacturama() =>
        SendAsync<PruebaPacFacturama>(HttpMethod.Post, "api/plataforma/configuracion/pac-facturama/probar", null);

    /// <summary>
    /// Reads the second PAC's platform configuration.
    /// </summary>
    public Task<ConfiguracionPacFiscalisto> ConfiguracionPacFiscalisto() =>
        GetAsync<ConfiguracionPacFiscalisto>("api/plataforma/configuracion/pac-fiscalisto");

    /// <summary>
    /// Saves that configuration with a PUT to the same route.
    /// </summary>
    public Task GuardarConfiguracionPacFiscalisto(GuardarConfiguracionPacFiscalisto req) =>
        SendAsync<object>(HttpMethod.Put, "api/plataforma/configuracion/pac-fiscalisto", req);

    /// <summary>
    /// The environment is a path segment, as in TestIpsofactura. The result type is shared with the
    /// other provider tests.
    /// </summary>
    public Task<PruebaPacFacturama> ProbarPacFiscalisto(string ambiente) =>
        SendAsync<PruebaPacFacturama>(HttpMethod.Post, $"api/plataforma/configuracion/pac-fiscalisto/probar/{ambiente}", null);

    /// <summary>
    /// Reads the tenant's electronic invoicing setup from the cfdi routes, not the platform routes.
    /// </summary>
    public Task<ConfiguracionFacturacionElectronica> ConfiguracionCfdi() =>
        GetAsync<ConfiguracionFacturacionElectronica>("api/cfdi/configuracion");

    /// <summary>
    /// Writes the tenant invoicing setup with a PUT to the same route.
    /// </summary>
    public Task GuardarConfiguracionCfdi(GuardarConfiguracionFacturacion req) =>
        SendAsync<object>(HttpMethod.Put, "api/cfdi/configuracion", req);

    /// <summary>
    /// Uploads the seal certificate data in req with a PUT.
    /// </summary>
    public Task RegistrarCsd(RegistrarCsdRequest req) =>
        SendAsync<object>(HttpMethod.Put, "api/cfdi/csd", req);

    /// <summary>
    /// Invoices one sale. The sale id goes in the route and the receptor data goes in req.
    /// </summary>
    public Task<FacturaEmitidaInfo> EmitirCfdi(Guid ventaId, EmitirFacturaRequest req) =>
        SendAsync<FacturaEmitidaInfo>(HttpMethod.Post, $"api/cfdi/ventas/{ventaId}", req);

    /// <summary>
    /// With no receptor the body is null. Otherwise the receptor is wrapped in
    /// ReintentarFacturaRequest, so a retry can resend the receptor data or leave it out.
    /// </summary>
    public Task<FacturaEmitidaInfo> ReintentarCfdi(Guid id, EmitirFacturaRequest? receptor = null) =>
        SendAsync<FacturaEmitidaInfo>(HttpMethod.Post, $"api/cfdi/{id}/reintentar",
            receptor == null ? null : new ReintentarFacturaRequest(receptor));

    /// <summary>
    /// Motivo and UuidReemplazo are always sent. UuidReemplazo goes out as null when there is no
    /// replacement invoice.
    /// </summary>
    public Task<object?> CancelarCfdi(Guid id, string motivo, string? uuidReemplazo)
        => SendAsync<object?>(HttpMethod.Post, $"api/cfdi/{id}/cancelar", new { Motivo = motivo, UuidReemplazo = uuidReemplazo });
}
