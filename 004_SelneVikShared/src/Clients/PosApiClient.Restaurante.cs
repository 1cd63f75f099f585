/*
 * Wraps the restaurant HTTP routes and the public QR routes of the POS server as typed calls.
 * These cover kitchen tracking and kitchen QR settings, QR pickup orders, kitchen zones, dining
 * areas and tables, the diner-facing table QR, the comanda (open account) lifecycle, cortesías,
 * and staff shift schedules. Almost every method is one call into the shared GetAsync or SendAsync
 * helpers with a route built from its arguments. The sucursal id travels in the path, the query or
 * the body, depending on the route. Only ImportarComandaQrLocal and CortesiaProducto chain several
 * calls, and each one's order of steps matters.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using SelneVik.Contracts;
using SelneVik.Shared.Dto;

namespace SelneVik.Shared.Clients;

public sealed partial class PosApiClient
{
    /// <summary>
    /// The whole config is rebuilt from the parameters on every save, so any field the caller omits
    /// is reset to its default rather than kept. The second positional field is always sent as
    /// false, whatever the caller passes.
    /// </summary>
    public Task<SeguimientoCocinaConfig> SaveSeguimientoCocina(Guid sucursal, bool habilitado, bool porComensal = false, string modoAtencion = "MESAS", bool mesas = true, bool personas = false, bool paraLlevar = true, bool delivery = true, string vistaPrincipal = "MESAS") =>
        SendAsync<SeguimientoCocinaConfig>(HttpMethod.Put, $"api/restaurante/seguimiento-cocina/{sucursal}",
            new SeguimientoCocinaConfig(habilitado, false, porComensal, modoAtencion, mesas, personas, paraLlevar, delivery, vistaPrincipal));

    /// <summary>
    /// Reads the kitchen QR config for one sucursal; SaveCocinaQrConfig writes the same path with
    /// PUT.
    /// </summary>
    public Task<CocinaQrConfig> GetCocinaQrConfig(Guid sucursal) =>
        GetAsync<CocinaQrConfig>($"api/restaurante/ordenes-qr/config/{sucursal}");

    /// <summary>
    /// Only the enabled flag comes from the caller; the second field of the config is always sent
    /// as null.
    /// </summary>
    public Task<CocinaQrConfig> SaveCocinaQrConfig(Guid sucursal, bool habilitado) =>
        SendAsync<CocinaQrConfig>(HttpMethod.Put, $"api/restaurante/ordenes-qr/config/{sucursal}",
            new CocinaQrConfig(habilitado, null));

    /// <summary>
    /// Creation is scoped to one product line (detalle) of one comanda, both sent in the body. The
    /// result type is nullable, so callers must handle a missing link.
    /// </summary>
    public Task<CocinaQrEnlace?> CrearCocinaQr(Guid sucursal, Guid comanda, Guid detalle) =>
        SendAsync<CocinaQrEnlace?>(HttpMethod.Post, $"api/restaurante/ordenes-qr/crear/{sucursal}",
            new CocinaQrSolicitud(comanda, detalle));

    /// <summary>
    /// The token travels in the JSON body, not in the path, so it needs no URL escaping here.
    /// </summary>
    public Task<CocinaQrResultado?> ConfirmarCocinaQr(string token) =>
        SendAsync<CocinaQrResultado?>(HttpMethod.Post, "api/restaurante/ordenes-qr/confirmar",
            new CocinaQrConfirmacion(token));

    /// <summary>
    /// Appearance and schedule both hang off the pickup-order configuration, keyed by the id passed
    /// in, under separate apariencia and horario subpaths.
    /// </summary>
    public Task<MenuQrApariencia> GetMenuQrApariencia(Guid id) =>
        GetAsync<MenuQrApariencia>($"api/operacion/pedidos-recoger/configuracion/{id}/apariencia");

    public Task<HorarioPedidosQr> GetHorarioPedidosQr(Guid id) =>
        GetAsync<HorarioPedidosQr>($"api/operacion/pedidos-recoger/configuracion/{id}/horario");

    /// <summary>
    /// The request object is sent unchanged, and the server's saved version is returned.
    /// </summary>
    public Task<HorarioPedidosQr> SaveHorarioPedidosQr(Guid id, HorarioPedidosQr request) =>
        SendAsync<HorarioPedidosQr>(HttpMethod.Put, $"api/operacion/pedidos-recoger/configuracion/{id}/horario", request);

    public Task<MenuQrApariencia> SaveMenuQrApariencia(Guid id, MenuQrApariencia request) =>
        SendAsync<MenuQrApariencia>(HttpMethod.Put, $"api/operacion/pedidos-recoger/configuracion/{id}/apariencia", request);

    /// <summary>
    /// The optional token is forwarded to the helper so the caller can cancel the request.
    /// </summary>
    public Task<FraccionamientoDigitalConfigResponse> GetFraccionamientoConfig(Guid sucursalId, CancellationToken ct = default) =>
        GetAsync<FraccionamientoDigitalConfigResponse>($"api/integrations/fraccionamiento/config/{sucursalId}", ct);

    public Task<FraccionamientoDigitalConfigResponse> SaveFraccionamientoConfig(Guid sucursalId, FraccionamientoDigitalSucursalConfig config, CancellationToken ct = default) =>
        SendAsync<FraccionamientoDigitalConfigResponse>(HttpMethod.Put, $"api/integrations/fraccionamiento/config/{sucursalId}", config, ct);

    /// <summary>
    /// POST with no body: the route alone asks the server for a new token, which comes back in the
    /// response.
    /// </summary>
    public Task<FraccionamientoTokenResponse> RotateFraccionamientoToken(Guid sucursalId, CancellationToken ct = default) =>
        SendAsync<FraccionamientoTokenResponse>(HttpMethod.Post, $"api/integrations/fraccionamiento/config/{sucursalId}/token", null, ct);

    /// <summary>
    /// Unlike most calls here, this one unwraps the response and returns only its Token string
    /// rather than the DTO.
    /// </summary>
    public async Task<string> CrearQrPedidosRecoger(Guid sucursalId, CancellationToken ct = default)
    {
        // Null body; the sucursal in the path is the only input.
        var r = await SendAsync<QrTokenResponse>(HttpMethod.Post, $"api/operacion/pedidos-recoger/configuracion/{sucursalId}/qr", null, ct);
        return r.Token;
    }

    /// <summary>
    /// Lists the sucursal's QR pickup orders. The result is nullable, so callers should treat null
    /// as possible alongside an empty list.
    /// </summary>
    public Task<List<PedidoQrRecogerDto>?> GetPedidosQrRecoger(Guid sucursalId, CancellationToken ct = default) =>
        GetAsync<List<PedidoQrRecogerDto>>($"api/operacion/pedidos-recoger/{sucursalId}", ct);

    /// <summary>
    /// This call and RechazarPedidoQr are state changes that send no body. They differ only in the
    /// last path segment and return the updated order.
    /// </summary>
    public Task<PedidoQrRecogerDto?> ConfirmarLlegadaPedidoQr(Guid sucursalId, Guid id, CancellationToken ct = default) =>
        SendAsync<PedidoQrRecogerDto?>(HttpMethod.Post, $"api/operacion/pedidos-recoger/{sucursalId}/{id}/confirmar-llegada", null, ct);

    public Task<PedidoQrRecogerDto?> RechazarPedidoQr(Guid sucursalId, Guid id, CancellationToken ct = default) =>
        SendAsync<PedidoQrRecogerDto?>(HttpMethod.Post, $"api/operacion/pedidos-recoger/{sucursalId}/{id}/rechazar", null, ct);

    /// <summary>
    /// Charging a pickup order returns a sales Ticket, not the order, and uses the same Ticket type
    /// as CobrarComanda.
    /// </summary>
    public Task<SelneVik.Shared.Dto.Ticket?> CobrarPedidoQr(Guid sucursalId, Guid id, CobrarPedidoQrRecogerRequest request, CancellationToken ct = default) =>
        SendAsync<SelneVik.Shared.Dto.Ticket?>(HttpMethod.Post, $"api/operacion/pedidos-recoger/{sucursalId}/{id}/cobrar", request, ct);

    /// <summary>
    /// Public route keyed by the customer's token. EscapeDataString keeps characters such as '/' or
    /// '?' inside the token from splitting the path or starting a query.
    /// </summary>
    public Task<PedidoQrRecogerMenuDto?> GetMenuPedidosRecoger(string token, CancellationToken ct = default) =>
        GetAsync<PedidoQrRecogerMenuDto>("api/public/pedidos-recoger/" + Uri.EscapeDataString(token), ct);

    /// <summary>
    /// Same public path as the menu read, but as a POST carrying the new order.
    /// </summary>
    public Task<PedidoQrRecogerDto?> CrearPedidoQr(string token, CrearPedidoQrRecogerRequest request, CancellationToken ct = default) =>
        SendAsync<PedidoQrRecogerDto?>(HttpMethod.Post, "api/public/pedidos-recoger/" + Uri.EscapeDataString(token), request, ct);

    /// <summary>
    /// Both the token and the order code are escaped separately, so each stays a single path
    /// segment.
    /// </summary>
    public Task<PedidoQrRecogerDto?> GetEstadoPedidoQr(string token, string codigo, CancellationToken ct = default) =>
        GetAsync<PedidoQrRecogerDto?>("api/public/pedidos-recoger/" + Uri.EscapeDataString(token) + "/estado/" + Uri.EscapeDataString(codigo), ct);

    /// <summary>
    /// The list route takes the sucursal as a query parameter, while create, delete and product
    /// routes put it in the path.
    /// </summary>
    public Task<List<ZonaCocinaDto>?> GetZonasCocina(Guid sucursalId, CancellationToken ct = default) =>
        GetAsync<List<ZonaCocinaDto>>($"api/restaurante/zonas-cocina?sucursalId={sucursalId}", ct);

    /// <summary>
    /// The order value defaults to 0 when the caller gives none.
    /// </summary>
    public Task<ZonaCocinaDto?> CrearZonaCocina(Guid sucursalId, string nombre, int orden = 0, CancellationToken ct = default) =>
        SendAsync<ZonaCocinaDto?>(HttpMethod.Post, $"api/restaurante/zonas-cocina/{sucursalId}", new CrearZonaCocinaRequest(nombre, orden), ct);

    /// <summary>
    /// Typed as object? only to reuse SendAsync; the response body is discarded and callers get a
    /// plain Task.
    /// </summary>
    public Task EliminarZonaCocina(Guid sucursalId, Guid zonaId, CancellationToken ct = default) =>
        SendAsync<object?>(HttpMethod.Delete, $"api/restaurante/zonas-cocina/{sucursalId}/{zonaId}", null, ct);

    public Task<List<ProductoZonaCocinaDto>?> GetProductosZonasCocina(Guid sucursalId, CancellationToken ct = default) =>
        GetAsync<List<ProductoZonaCocinaDto>>($"api/restaurante/zonas-cocina/{sucursalId}/productos", ct);

    /// <summary>
    /// Assigns one product to a zone, with the zone id in the body and the product in the path.
    /// </summary>
    public Task AsignarProductoZonaCocina(Guid sucursalId, Guid productoId, Guid zonaId, CancellationToken ct = default) =>
        SendAsync<object?>(HttpMethod.Put, $"api/restaurante/zonas-cocina/{sucursalId}/productos/{productoId}",
            new AsignarProductoZonaCocinaRequest(zonaId), ct);

    /// <summary>
    /// Duplicates are removed before sending, so ids [a, b, a] go out as [a, b]. ToList enumerates
    /// the input once, here, so a lazy sequence is not re-run later.
    /// </summary>
    public Task AsignarProductosZonaCocina(Guid sucursalId, IEnumerable<Guid> productoIds, Guid zonaId, CancellationToken ct = default) =>
        SendAsync<object?>(HttpMethod.Put, $"api/restaurante/zonas-cocina/{sucursalId}/productos",
            new AsignarProductosZonaCocinaRequest(zonaId, productoIds.Distinct().ToList()), ct);

    /// <summary>
    /// Removes the product's zone assignment without naming a zone; the response is discarded.
    /// </summary>
    public Task QuitarProductoZonaCocina(Guid sucursalId, Guid productoId, CancellationToken ct = default) =>
        SendAsync<object?>(HttpMethod.Delete, $"api/restaurante/zonas-cocina/{sucursalId}/productos/{productoId}", null, ct);

    /// <summary>
    /// Areas follow the same pattern as zones: query parameter to list, sucursal in the path to
    /// create or delete.
    /// </summary>
    public Task<List<AreaRestauranteDto>?> GetAreasRestaurante(Guid sucursalId, CancellationToken ct = default) =>
        GetAsync<List<AreaRestauranteDto>>($"api/restaurante/areas?sucursalId={sucursalId}", ct);

    public Task<AreaRestauranteDto?> CrearAreaRestaurante(Guid sucursalId, string nombre, int orden = 0, CancellationToken ct = default) =>
        SendAsync<AreaRestauranteDto?>(HttpMethod.Post, $"api/restaurante/areas/{sucursalId}", new CrearAreaRestauranteRequest(nombre, orden), ct);

    public Task EliminarAreaRestaurante(Guid sucursalId, Guid areaId, CancellationToken ct = default) =>
        SendAsync<object?>(HttpMethod.Delete, $"api/restaurante/areas/{sucursalId}/{areaId}", null, ct);

    /// <summary>
    /// Lists every table of the sucursal; tables are created under an area (see
    /// CrearMesaRestaurante) but listed flat here.
    /// </summary>
    public Task<List<MesaRestauranteDto>?> GetMesasRestaurante(Guid sucursalId, CancellationToken ct = default) =>
        GetAsync<List<MesaRestauranteDto>>($"api/restaurante/mesas?sucursalId={sucursalId}", ct);

    /// <summary>
    /// Like CrearQrPedidosRecoger, this returns only the token string for the table's QR.
    /// </summary>
    public async Task<string> CrearQrMesaRestaurante(Guid sucursalId, Guid mesaId, CancellationToken ct = default)
    {
        var r = await SendAsync<QrTokenResponse>(HttpMethod.Post, $"api/restaurante/mesas/{sucursalId}/{mesaId}/qr", null, ct);
        return r.Token;
    }

    /// <summary>
    /// Public diner route: reads the table view and menu behind a QR token, escaped into the path.
    /// </summary>
    public Task<RestauranteQrMesaDto?> GetMenuQr(string token, CancellationToken ct = default) =>
        GetAsync<RestauranteQrMesaDto>("api/public/restaurante/qr/" + Uri.EscapeDataString(token), ct);

    /// <summary>
    /// The access code may be null and is sent as given in the body.
    /// </summary>
    public Task<RestauranteQrMesaDto?> ConfirmarAccesoMesaQr(string token, string? codigo, CancellationToken ct = default) =>
        SendAsync<RestauranteQrMesaDto?>(HttpMethod.Post, "api/public/restaurante/qr/" + Uri.EscapeDataString(token) + "/acceso",
            new RestauranteQrAccesoRequest(codigo), ct);

    /// <summary>
    /// The diner's order goes in the body, and the returned table view reflects the order after the
    /// server accepts it.
    /// </summary>
    public Task<RestauranteQrMesaDto?> EnviarPedidoQr(string token, RestauranteQrPedidoRequest request, CancellationToken ct = default) =>
        SendAsync<RestauranteQrMesaDto?>(HttpMethod.Post, "api/public/restaurante/qr/" + Uri.EscapeDataString(token) + "/pedidos", request, ct);

    /// <summary>
    /// A null access code becomes an empty string, so the query always carries the key: with no
    /// code the URL ends in "solicitar-cuenta?codigoAcceso=".
    /// </summary>
    public Task<RestauranteQrMesaDto?> SolicitarCuentaQr(string token, string? codigoAcceso = null, CancellationToken ct = default) =>
        SendAsync<RestauranteQrMesaDto?>(HttpMethod.Post, "api/public/restaurante/qr/" + Uri.EscapeDataString(token) + "/solicitar-cuenta?codigoAcceso=" + Uri.EscapeDataString(codigoAcceso ?? ""), null, ct);

    /// <summary>
    /// New tables are always created with order 0; ActualizarMesaRestaurante is the only way here
    /// to set a different order.
    /// </summary>
    public Task<MesaRestauranteDto?> CrearMesaRestaurante(Guid sucursalId, Guid areaId, string nombre, int capacidad = 2, CancellationToken ct = default) =>
        SendAsync<MesaRestauranteDto?>(HttpMethod.Post, $"api/restaurante/areas/{sucursalId}/{areaId}/mesas",
            new CrearMesaRestauranteRequest(nombre, capacidad, 0), ct);

    /// <summary>
    /// Updates only capacity and order; the name cannot be changed through this call.
    /// </summary>
    public Task<MesaRestauranteDto?> ActualizarMesaRestaurante(Guid sucursalId, Guid mesaId, int capacidad, int orden = 0,
        CancellationToken ct = default) =>
        SendAsync<MesaRestauranteDto?>(HttpMethod.Put, $"api/restaurante/mesas/{sucursalId}/{mesaId}",
            new ActualizarMesaRestauranteRequest(capacidad, orden), ct);

    public Task EliminarMesaRestaurante(Guid sucursalId, Guid mesaId, CancellationToken ct = default) =>
        SendAsync<object?>(HttpMethod.Delete, $"api/restaurante/mesas/{sucursalId}/{mesaId}", null, ct);

    /// <summary>
    /// Lists the sucursal's comandas. GetPedidosMesaQrPendientes returns the same DTO for pending
    /// table-QR orders, which ImportarComandaQrLocal searches by table.
    /// </summary>
    public Task<List<ComandaDto>?> GetComandasRestaurante(Guid sucursalId, CancellationToken ct = default) =>
        GetAsync<List<ComandaDto>>($"api/restaurante/comandas?sucursalId={sucursalId}", ct);

    public Task<List<ComandaDto>?> GetPedidosMesaQrPendientes(Guid sucursalId, CancellationToken ct = default) =>
        GetAsync<List<ComandaDto>>($"api/restaurante/pedidos-mesa-qr?sucursalId={sucursalId}", ct);

    /// <summary>
    /// The flag picks the route suffix: true posts to ".../qr-entregado", false to
    /// ".../qr-enterado". The sucursal goes in the query.
    /// </summary>
    public Task<ComandaDto?> AtenderLineaQr(Guid comandaId, Guid sucursalId, Guid detalleId, bool entregar, CancellationToken ct = default) =>
        SendAsync<ComandaDto?>(HttpMethod.Post,
            $"api/restaurante/comandas/{comandaId}/productos/{detalleId}/qr-" + (entregar ? "entregado" : "enterado") + $"?sucursalId={sucursalId}", null, ct);

    /// <summary>
    /// Opens a diner's table-QR order into the table's account. A null table is sent as an empty
    /// mesaId.
    /// </summary>
    public Task<ComandaDto?> AbrirCuentaQr(Guid cuentaId, Guid sucursalId, Guid? mesaId, CancellationToken ct = default) =>
        SendAsync<ComandaDto?>(HttpMethod.Post, $"api/restaurante/pedidos-mesa-qr/{cuentaId}/abrir?sucursalId={sucursalId}&mesaId={mesaId}", null, ct);

    /// <summary>
    /// The account this device opened at the table and has not uploaded yet, or null. Such an
    /// account exists only on the device, so the server cannot open a QR order into it.
    /// </summary>
    public SelneVik.Contracts.Offline.CuentaRestauranteLocal? ComandaQrSolicitadaLocal(Guid sucursalId, Guid? mesaId) =>
        Sesion is null || _local is null || mesaId is not { } mesa ? null
            : _local.CuentasRestaurantePendientes(Sesion).FirstOrDefault(c => c.Venta is null && c.Cuenta.SucursalId == sucursalId
                && c.Cuenta.Estado is not ("CERRADA" or "CANCELADA") && (c.Cuenta.MesaIds ?? [c.Cuenta.MesaId ?? Guid.Empty]).Contains(mesa));

    /// <summary>
    /// Uploads the table's device-only account, then opens the table's pending QR order into it on
    /// the server. Both steps need a connection.
    /// </summary>
    public async Task<ComandaDto?> ImportarComandaQrLocal(Guid sucursalId, Guid? mesaId)
    {
        // Throws when no matching device-only account remains. That includes a null table, for
        // which the lookup returns null, so the later steps never see a null mesaId.
        var local = ComandaQrSolicitadaLocal(sucursalId, mesaId)
            ?? throw new InvalidOperationException("La cuenta de la mesa ya no está pendiente en este equipo.");
        // The upload comes first and is awaited. If it throws, the method stops before any server
        // order is looked up or opened.
        await SubirCuentaRestaurante(local);
        // Takes the first pending QR order whose MesaId equals the requested table. A null list or
        // no match throws, after the upload has already happened.
        var pedido = (await GetPedidosMesaQrPendientes(sucursalId))?.FirstOrDefault(c => c.MesaId == mesaId)
            ?? throw new InvalidOperationException("El pedido QR de la mesa ya no está pendiente.");
        // The pending order's own id is passed as the cuentaId argument of AbrirCuentaQr.
        return await AbrirCuentaQr(pedido.Id, sucursalId, mesaId);
    }

    /// <summary>
    /// Reads one comanda, with the sucursal in the query. CortesiaProducto uses this read to get
    /// the current cortesía list.
    /// </summary>
    public Task<ComandaDto?> GetComandaRestaurante(Guid id, Guid sucursalId, CancellationToken ct = default) =>
        GetAsync<ComandaDto>($"api/restaurante/comandas/{id}?sucursalId={sucursalId}", ct);

    public Task<ComandaDto?> CrearComandaRestaurante(CrearComandaRequest request, CancellationToken ct = default) =>
        SendAsync<ComandaDto?>(HttpMethod.Post, "api/restaurante/comandas", request, ct);

    /// <summary>
    /// Opening a table and creating a comanda are separate routes, each taking its whole request
    /// object in the body.
    /// </summary>
    public Task<ComandaDto?> AbrirMesaRestaurante(AbrirMesaRequest request, CancellationToken ct = default) =>
        SendAsync<ComandaDto?>(HttpMethod.Post, "api/restaurante/mesas/abrir", request, ct);

    /// <summary>
    /// Releases a table whose account has no consumption. CancelarComandaRestaurante also routes
    /// here when no reason is given.
    /// </summary>
    public Task LiberarMesaSinConsumo(Guid comandaId, Guid sucursalId, CancellationToken ct = default) =>
        SendAsync<object?>(HttpMethod.Post, $"api/restaurante/comandas/{comandaId}/liberar-mesa?sucursalId={sucursalId}", null, ct);

    /// <summary>
    /// Cancels with no body and so no reason; CancelarComandaRestaurante posts to the same route
    /// with the request when a reason exists.
    /// </summary>
    public Task CancelarPedidoSinVenta(Guid comandaId, Guid sucursalId, CancellationToken ct = default) =>
        SendAsync<object?>(HttpMethod.Post, $"api/restaurante/comandas/{comandaId}/cancelar-pedido?sucursalId={sucursalId}", null, ct);

    /// <summary>
    /// An account without a reason is an empty one being released, so it takes the liberar-mesa
    /// route, which also runs on the device's local copy. With a reason it takes cancelar-pedido,
    /// which needs the server. The sucursal goes in the query, as on both routes.
    /// </summary>
    public Task CancelarComandaRestaurante(Guid comandaId, CancelarComandaRequest request, CancellationToken ct = default) =>
        request.Motivo is null
            ? LiberarMesaSinConsumo(comandaId, request.SucursalId, ct)
            : SendAsync<object?>(HttpMethod.Post, $"api/restaurante/comandas/{comandaId}/cancelar-pedido?sucursalId={request.SucursalId}", request, ct);

    /// <summary>
    /// Table ids are de-duplicated before sending, and the sucursal rides in the body with them
    /// rather than in the query.
    /// </summary>
    public Task<ComandaDto?> UnirMesasRestaurante(Guid comandaId, Guid sucursalId, IEnumerable<Guid> mesaIds, CancellationToken ct = default) =>
        SendAsync<ComandaDto?>(HttpMethod.Post, $"api/restaurante/comandas/{comandaId}/unir-mesas",
            new UnirMesasRequest(sucursalId, mesaIds.Distinct().ToList()), ct);

    /// <summary>
    /// Separating takes no list, only the comanda and the sucursal in the query.
    /// </summary>
    public Task<ComandaDto?> SepararMesasRestaurante(Guid comandaId, Guid sucursalId, CancellationToken ct = default) =>
        SendAsync<ComandaDto?>(HttpMethod.Post, $"api/restaurante/comandas/{comandaId}/separar-mesas?sucursalId={sucursalId}", null, ct);

    /// <summary>
    /// The destination table and the sucursal go in the body.
    /// </summary>
    public Task<ComandaDto?> TrasladarMesaRestaurante(Guid comandaId, Guid sucursalId, Guid mesaDestinoId, CancellationToken ct = default) =>
        SendAsync<ComandaDto?>(HttpMethod.Post, $"api/restaurante/comandas/{comandaId}/trasladar-mesa",
            new TrasladarMesaRequest(sucursalId, mesaDestinoId), ct);

    /// <summary>
    /// Same route and body type as GuardarPedidoMovil, but always with a null key, so the server
    /// gets no means to recognise a resend.
    /// </summary>
    public Task<ComandaDto?> AgregarProductosComanda(Guid comandaId, Guid sucursalId, IEnumerable<ComandaProductoRequest> productos, CancellationToken ct = default) =>
        SendAsync<ComandaDto?>(HttpMethod.Post, $"api/restaurante/comandas/{comandaId}/productos?sucursalId={sucursalId}",
            new AgregarComandaRequest(productos.ToList(), null), ct);

    /// <summary>
    /// Adds one line at the request's own price. Unlike most comanda calls, the sucursal goes in
    /// the body here.
    /// </summary>
    public Task<ComandaDto?> AgregarAComanda(Guid comandaId, CrearComandaLineaRequest request, CancellationToken ct = default) =>
        SendAsync<ComandaDto?>(HttpMethod.Post, $"api/restaurante/comandas/{comandaId}/lineas", request, ct);

    /// <summary>
    /// PATCH on the comanda itself, with the whole adjustment in the body.
    /// </summary>
    public Task<ComandaDto?> PatchComanda(Guid comandaId, AjustarComandaRequest request, CancellationToken ct = default) =>
        SendAsync<ComandaDto?>(HttpMethod.Patch, $"api/restaurante/comandas/{comandaId}", request, ct);

    /// <summary>
    /// Takes no cancellation token, unlike most calls here. The sucursal goes in the query and the
    /// new product's data in the body.
    /// </summary>
    public Task<ComandaDto?> AgregarProductoNuevoComanda(Guid comandaId, Guid sucursalId, NuevoProductoComandaRequest req) =>
        SendAsync<ComandaDto?>(HttpMethod.Post,
            $"api/restaurante/comandas/{comandaId}/productos/nuevo-con-iva?sucursalId={sucursalId}", req);

    /// <summary>
    /// Posts to the same route as AgregarProductosComanda but forwards the caller's idempotency key
    /// with the products.
    /// </summary>
    public Task<ComandaDto?> GuardarPedidoMovil(Guid comandaId, Guid sucursalId, IEnumerable<ComandaProductoRequest> productos, string? clave, CancellationToken ct = default) =>
        SendAsync<ComandaDto?>(HttpMethod.Post, $"api/restaurante/comandas/{comandaId}/productos?sucursalId={sucursalId}",
            new AgregarComandaRequest(productos.ToList(), clave), ct);

    /// <summary>
    /// Sends a confirmed phone draft as built, key included, so a resend of the same draft is
    /// recognised: GuardarPedidoMovil with the draft's products and key.
    /// </summary>
    public Task<ComandaDto?> InsertarProductosComandaVerificados(Guid comandaId, Guid sucursalId, AgregarComandaRequest request, CancellationToken ct = default) =>
        GuardarPedidoMovil(comandaId, sucursalId, request.Productos!, request.ClaveIdempotencia, ct);

    /// <summary>
    /// Cancels one line, with the reason and the optional shift code in the body. Both may be null.
    /// </summary>
    public Task<ComandaDto?> QuitarProductoComanda(Guid comandaId, Guid sucursalId, Guid detalleId, string? motivo, string? codigoTurno = null, CancellationToken ct = default) =>
        SendAsync<ComandaDto?>(HttpMethod.Post, $"api/restaurante/comandas/{comandaId}/productos/{detalleId}/cancelar?sucursalId={sucursalId}",
            new QuitarComandaProductoRequest(motivo, codigoTurno), ct);

    /// <summary>
    /// Sends the comanda to the kitchen with no body, and returns the updated comanda.
    /// </summary>
    public Task<ComandaDto?> EnviarComandaACocina(Guid comandaId, Guid sucursalId, CancellationToken ct = default) =>
        SendAsync<ComandaDto?>(HttpMethod.Post, $"api/restaurante/comandas/{comandaId}/cocina?sucursalId={sucursalId}", null, ct);

    /// <summary>
    /// The kitchen queue and pending deliveries are separate reads, both returning kitchen lines
    /// for the sucursal.
    /// </summary>
    public Task<List<CocinaLineaDto>?> GetColaCocina(Guid sucursalId, CancellationToken ct = default) =>
        GetAsync<List<CocinaLineaDto>>($"api/restaurante/cocina?sucursalId={sucursalId}", ct);

    public Task<List<CocinaLineaDto>?> GetEntregasPendientes(Guid sucursalId, CancellationToken ct = default) =>
        GetAsync<List<CocinaLineaDto>>($"api/restaurante/entregas?sucursalId={sucursalId}", ct);

    /// <summary>
    /// This call and MarcarProductoEntregado PUT to the same route and differ only in the state
    /// string they send, "LISTO" or "ENTREGADO".
    /// </summary>
    public Task<ComandaDto?> MarcarProductoListo(Guid comandaId, Guid sucursalId, Guid detalleId, CancellationToken ct = default) =>
        SendAsync<ComandaDto?>(HttpMethod.Put, $"api/restaurante/comandas/{comandaId}/productos/{detalleId}/estado?sucursalId={sucursalId}",
            new ActualizarEstadoComandaRequest("LISTO"), ct);

    public Task<ComandaDto?> MarcarProductoEntregado(Guid comandaId, Guid sucursalId, Guid detalleId, CancellationToken ct = default) =>
        SendAsync<ComandaDto?>(HttpMethod.Put, $"api/restaurante/comandas/{comandaId}/productos/{detalleId}/estado?sucursalId={sucursalId}",
            new ActualizarEstadoComandaRequest("ENTREGADO"), ct);

    /// <summary>
    /// Charging returns a sales Ticket rather than the comanda.
    /// </summary>
    public Task<SelneVik.Shared.Dto.Ticket?> CobrarComanda(Guid comandaId, Guid sucursalId, CobrarComandaRequest request, CancellationToken ct = default) =>
        SendAsync<SelneVik.Shared.Dto.Ticket?>(HttpMethod.Post, $"api/restaurante/comandas/{comandaId}/cobrar?sucursalId={sucursalId}", request, ct);

    /// <summary>
    /// Sends the full cortesía list, which replaces whatever the server held. It takes no
    /// cancellation token.
    /// </summary>
    public Task<ComandaDto?> GuardarCortesiasProductos(Guid comandaId, Guid sucursalId, CortesiasProductosRequest request) =>
        SendAsync<ComandaDto?>(HttpMethod.Put, $"api/restaurante/comandas/{comandaId}/cortesias?sucursalId={sucursalId}", request);

    /// <summary>
    /// The cortesias route replaces the whole list, so the account is read first and only this
    /// line's amount changes; a zero amount drops it. The one reason then covers every line.
    /// </summary>
    public async Task<ComandaDto?> CortesiaProducto(Guid comandaId, Guid sucursalId, Guid lineaId, decimal cantidad, string motivo)
    {
        // If this read returns null, the list below starts empty, so the save would keep only this
        // one line's cortesía.
        var cuenta = await GetComandaRestaurante(comandaId, sucursalId);
        // Removing any existing entry for the line first keeps at most one entry per line. With
        // [(L1,2),(L2,1)] and L1 at 3, the result is [(L2,1),(L1,3)]; with L1 at 0, it is
        // [(L2,1)].
        var cortesias = (cuenta?.Cortesias ?? []).Where(x => x.LineaId != lineaId).ToList();
        // Only positive amounts are added back, so zero or a negative amount removes the line's
        // cortesía.
        if (cantidad > 0) cortesias.Add(new CortesiaProductoLinea(lineaId, cantidad));
        // The new reason is sent once for the whole list, so it replaces the reason on every
        // remaining line.
        return await GuardarCortesiasProductos(comandaId, sucursalId, new CortesiasProductosRequest(cortesias, motivo));
    }

    /// <summary>
    /// The page number is passed through without checks.
    /// </summary>
    public Task<PagedResult<TurnoCajaInfo>?> GetTurnosCaja(int page) =>
        GetAsync<PagedResult<TurnoCajaInfo>>($"api/turnos/caja?page={page}");

    /// <summary>
    /// The "O" round-trip format writes ISO 8601 text, which can include ':' and a '+' offset.
    /// Escaping keeps a '+' from being read as a space in the query.
    /// </summary>
    public Task<List<HorarioInfo>?> GetHorarios(DateTime desde, DateTime hasta) =>
        GetAsync<List<HorarioInfo>>($"api/turnos/laborales?desde={Uri.EscapeDataString(desde.ToString("O"))}&hasta={Uri.EscapeDataString(hasta.ToString("O"))}");

    /// <summary>
    /// An anonymous object forms the body; how its property names are cased on the wire depends on
    /// the serializer the helper uses.
    /// </summary>
    public Task CrearHorario(Guid usuarioId, Guid sucursalId, DateTime inicio, DateTime fin, string? nota) =>
        SendAsync<object?>(HttpMethod.Post, "api/turnos/laborales", new { UsuarioId = usuarioId, SucursalId = sucursalId, Inicio = inicio, Fin = fin, Nota = nota });

    /// <summary>
    /// Typed as bool for SendAsync, but the result is dropped because the method returns a plain
    /// Task.
    /// </summary>
    public Task CancelarHorario(Guid id) =>
        SendAsync<bool>(HttpMethod.Delete, $"api/turnos/laborales/{id}", null);

    /// <summary>
    /// The response comes back as a raw JsonElement, so callers must read its shape themselves.
    /// </summary>
    public Task<JsonElement> PublicarHorarios(DateTime desde, DateTime hasta, Guid? sucursalId) =>
        SendAsync<JsonElement>(HttpMethod.Post, "api/turnos/laborales/publicar", new { Desde = desde, Hasta = hasta, SucursalId = sucursalId });

    /// <summary>
    /// Property names match regardless of case, and enums are read and written as their names
    /// rather than as numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } };

    private sealed partial record FotoCompraDirecta(string? Foto);
}
