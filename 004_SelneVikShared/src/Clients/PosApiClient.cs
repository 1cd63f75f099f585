/*
 * Wraps the server's HTTP routes for the point of sale, platform administration and payments as
 * typed calls. Each public member builds a route, passes Guid identifiers in path or query and
 * escapes free text with Uri.EscapeDataString, then hands the HTTP method, body and cancellation
 * token to GetAsync or SendAsync. Entrar sets up the session state: Sesion, SesionLocal and the
 * default headers on the shared HttpClient, so every later call carries the bearer token.
 * LimpiarSesion clears that state, and each change raises SesionCambio. When an ILocalAccess is
 * present, sign-in keeps a credential and falls back to it when the server cannot be reached.
 */
using System.Net.Http.Json;
using System.Text.Json;
using SelneVik.Contracts;
using SelneVik.Contracts.Facturacion;
using SelneVik.Shared.Dto;
using SelneVik.Shared.Services;
using Microsoft.Extensions.DependencyInjection;

namespace SelneVik.Shared.Clients;

/// <summary>
/// Cliente de la API. Envía las operaciones hacia el servidor y entrega el resultado.
/// </summary>
public sealed partial class PosApiClient
{
    Task<List<CapacidadModulo>> capacidadesConsulta;
    string capacidadesClave;
    long capacidadesHasta;
    long capacidadesVersion;
    /// <summary>
    /// Shared by every call in the class; Entrar and LimpiarSesion change its
    /// DefaultRequestHeaders, so the Authorization and X-PRITERIA-Prueba headers apply to all later
    /// requests, whichever caller sends them.
    /// </summary>
    readonly HttpClient _http;
    Guid? _catalogoEmpresaId;
    /// <summary>
    /// Optional; when null, sign-in has no offline fallback, and credentials are never saved,
    /// rejected or invalidated.
    /// </summary>
    readonly ILocalAccess? _local;
    readonly ToastService _toasts;
    /// <summary>
    /// Entrar resets it to zero after any sign-in the server answered. Its own comment there says
    /// earlier failures would otherwise keep the new session in local operation.
    /// </summary>
    int fallosSincronizacionConsecutivos;

    /// <summary>
    /// notifyErrors is forwarded to GetAsync, so a caller can check the connection without the
    /// default error handling that other calls get.
    /// </summary>
    public Task<PointConnectionInfo> MercadoPagoConnection(bool notifyErrors=true)=>GetAsync<PointConnectionInfo>("api/mercadopago/conexion",default,notifyErrors);

    public Task<MercadoPagoEmpresaConfig> MercadoPagoConfig()=>GetAsync<MercadoPagoEmpresaConfig>("api/mercadopago/configuracion");
    public Task GuardarMercadoPagoConfig(MercadoPagoEmpresaConfig config)=>SendAsync<object>(HttpMethod.Put,"api/mercadopago/configuracion",config);
    /// <summary>
    /// Posts an empty JSON object as the body, while the finalize calls below post a null body.
    /// </summary>
    public Task<PointLink> MercadoPagoConnect()=>SendAsync<PointLink>(HttpMethod.Post,"api/mercadopago/oauth/iniciar",new{},default);

    public Task<CheckoutLink> CreateMercadoPagoCheckout(CreateCheckoutRequest request,CancellationToken ct=default)=>SendAsync<CheckoutLink>(HttpMethod.Post,"api/mercadopago/checkout",request,ct);
    public Task<CheckoutStatus> MercadoPagoCheckoutStatus(Guid id,CancellationToken ct=default)=>GetAsync<CheckoutStatus>($"api/mercadopago/checkout/{id}",ct);

    /// <summary>
    /// These three routes belong to the public QR order flow. The status check is a POST that sends
    /// the original request again along with the checkout id, and finalizing passes cajaId in the
    /// query.
    /// </summary>
    public Task<CheckoutLink> CreatePublicMercadoPagoCheckout(CreatePublicCheckoutRequest request,CancellationToken ct=default)=>SendAsync<CheckoutLink>(HttpMethod.Post,"api/mercadopago/publico/pedidos-qr/checkout",request,ct);
    public Task<PublicCheckoutStatus> PublicMercadoPagoCheckoutStatus(Guid id,CreatePublicCheckoutRequest request,CancellationToken ct=default)=>SendAsync<PublicCheckoutStatus>(HttpMethod.Post,$"api/mercadopago/publico/pedidos-qr/checkout/{id}/estado",request,ct);
    public Task<Ticket> FinalizePublicMercadoPagoCheckout(Guid id,Guid cajaId,CancellationToken ct=default)=>SendAsync<Ticket>(HttpMethod.Post,$"api/mercadopago/publico/pedidos-qr/checkout/{id}/finalizar?cajaId={cajaId}",null,ct);
    /// <summary>
    /// Each of the three return URLs is escaped on its own, so characters such as ? and &amp;
    /// inside them cannot split the outer query string. For example, "ok?a=1&amp;b=2" becomes
    /// "ok%3Fa%3D1%26b%3D2".
    /// </summary>
    public Task<CheckoutLink> CreateMercadoPagoSaleCheckout(CobrarVentaRequest request,string successUrl,string pendingUrl,string failureUrl,CancellationToken ct=default)
        => SendAsync<CheckoutLink>(HttpMethod.Post,$"api/mercadopago/ventas/checkout?successUrl={Uri.EscapeDataString(successUrl)}&pendingUrl={Uri.EscapeDataString(pendingUrl)}&failureUrl={Uri.EscapeDataString(failureUrl)}",request,ct);
    /// <summary>
    /// The order is identified by comandaId in the path and the register by cajaId in the query,
    /// and no body is sent. The same escaping as the sale checkout applies.
    /// </summary>
    public Task<CheckoutLink> CreateMercadoPagoRestaurantCheckout(Guid comandaId,Guid cajaId,string successUrl,string pendingUrl,string failureUrl,CancellationToken ct=default)
        => SendAsync<CheckoutLink>(HttpMethod.Post,$"api/mercadopago/restaurante/{comandaId}/checkout?cajaId={cajaId}&successUrl={Uri.EscapeDataString(successUrl)}&pendingUrl={Uri.EscapeDataString(pendingUrl)}&failureUrl={Uri.EscapeDataString(failureUrl)}",null,ct);
    public Task<Ticket> FinalizeMercadoPagoRestaurantCheckout(Guid checkoutId,Guid cajaId,CancellationToken ct=default)
        => SendAsync<Ticket>(HttpMethod.Post,$"api/mercadopago/restaurante/{checkoutId}/finalizar?cajaId={cajaId}",null,ct);

    /// <summary>
    /// Same shape as MercadoPagoConnection, on the separate Point routes.
    /// </summary>
    public Task<PointConnectionInfo> PointConnection(bool notifyErrors=true)=>GetAsync<PointConnectionInfo>("api/point/conexion",default,notifyErrors);
    public Task<PointLink> PointConnect()=>SendAsync<PointLink>(HttpMethod.Post,"api/point/oauth/iniciar",new{},default);
    public Task<List<PointTerminalInfo>> PointTerminals()=>GetAsync<List<PointTerminalInfo>>("api/point/terminales");
    public Task<List<PointAssignment>> PointAssignments()=>GetAsync<List<PointAssignment>>("api/point/asignaciones");
    /// <summary>
    /// The register and terminal pair is sent as a PointAssignment record.
    /// </summary>
    public Task<object> PointAssign(Guid caja,string terminal)=>SendAsync<object>(HttpMethod.Post,"api/point/asignaciones",new PointAssignment(caja,terminal));
    public Task<Ticket> PointPrepare(CobrarVentaRequest request)=>SendAsync<Ticket>(HttpMethod.Post,"api/point/ventas",request);
    public Task<List<PointSaleInfo>> PointPending()=>GetAsync<List<PointSaleInfo>>("api/point/ventas");
    public Task<PointSaleInfo> PointSale(Guid id)=>GetAsync<PointSaleInfo>($"api/point/ventas/{id}");
    public Task<List<PointAttemptInfo>> PointAttempts(Guid id)=>GetAsync<List<PointAttemptInfo>>($"api/point/ventas/{id}/intentos");
    /// <summary>
    /// Charge and abandon take a sale id under ventas. Query, recover and cancel take an attempt id
    /// under intentos, so passing the wrong kind of Guid hits a different resource.
    /// </summary>
    public Task<PointAttemptInfo> PointCharge(Guid id,Guid operation)=>SendAsync<PointAttemptInfo>(HttpMethod.Post,$"api/point/ventas/{id}/cobrar",new PointOperation(operation));
    public Task<PointAttemptInfo> PointQuery(Guid id)=>SendAsync<PointAttemptInfo>(HttpMethod.Post,$"api/point/intentos/{id}/consultar",new{});
    public Task<PointAttemptInfo> PointRecover(Guid id,string order)=>SendAsync<PointAttemptInfo>(HttpMethod.Post,$"api/point/intentos/{id}/conciliar",new PointRecovery(order));
    public Task<object> PointAbandon(Guid id)=>SendAsync<object>(HttpMethod.Post,$"api/point/ventas/{id}/descartar",new{});
    public Task<PointAttemptInfo> PointCancel(Guid id)=>SendAsync<PointAttemptInfo>(HttpMethod.Post,$"api/point/intentos/{id}/cancelar",new{});
    public Task<SaldoCortesias> GetSaldoCortesias()=>GetAsync<SaldoCortesias>("api/aprobaciones/cortesias");
    /// <summary>
    /// mes is escaped but sent as given; its format is the caller's responsibility.
    /// </summary>
    public Task<List<CortesiaMovimiento>> GetMovimientosCortesias(string mes)=>GetAsync<List<CortesiaMovimiento>>("api/aprobaciones/cortesias/movimientos?mes="+Uri.EscapeDataString(mes));
    public Task<PoliticaCortesias> GetPoliticaCortesias()=>GetAsync<PoliticaCortesias>("api/aprobaciones/cortesias/politica");
    public Task GuardarPoliticaCortesias(PoliticaCortesias p)=>SendAsync<object>(HttpMethod.Put,"api/aprobaciones/cortesias/politica",p);

    /// <summary>
    /// Routes under api/publico are called the same way as the rest; the client adds nothing
    /// special for them.
    /// </summary>
    public Task<List<PlanComercial>> PlanesPublicosRegistro()
        => GetAsync<List<PlanComercial>>("api/publico/registro/planes");

    public Task<RegistroEmpresaResultado> RegistrarEmpresa(AltaEmpresa req)
        => SendAsync<RegistroEmpresaResultado>(HttpMethod.Post, "api/publico/registro", req);

    #region Acceso, login y plataforma

    /// <summary>Sesión vigente (nula si no hay login aún).</summary>
    public SesionAcceso? Sesion { get; private set; }

    /// <summary>Se dispara cuando cambia la sesión.</summary>
    public event Action? SesionCambio;

    /// <summary>
    /// Local invalidation and session cleanup run only if the server accepts the change. If
    /// SendAsync throws, the session and its headers stay as they were.
    /// </summary>
    public async Task CambiarPassword(string actual, string nueva)
    {
        await SendAsync<bool>(HttpMethod.Post, "api/acceso/password", new { Actual = actual, Nueva = nueva });
        if (_local is not null && Sesion is not null) await _local.Invalidar(Sesion);
        LimpiarSesion();
    }

    /// <summary>
    /// Signs in on the server and keeps the credential for offline use; a refusal drops that
    /// credential. When the server cannot be reached, the credential kept at the last online
    /// sign-in opens a local session; without one the transport error reaches the caller, which
    /// retries.
    /// </summary>
    public async Task Entrar(string email, string password)
    {
        // Assigned either from the server reply or from the stored credential; local records which
        // of the two happened.
        SesionAcceso sesion;
        var local = false;
        try
        {
            // The sign-in form shows a refusal itself, so no toast is raised for it.
            using var resp = await _http.PostAsJsonAsync("api/acceso/entrar", new { Email = email, Password = password }, Json);
            // notifyErrors is false, so a rejected sign-in surfaces only as the exception that the
            // form handles.
            sesion = await ReadAsync<SesionAcceso>(resp, default, notifyErrors: false);
        }
        catch (ApiError ex) when (ex.StatusCode is 400 or 401 or 403)
        {
            // A 400, 401 or 403 from the server drops any stored credential for this email before
            // the error is rethrown. A password the server rejects therefore cannot later open an
            // offline session.
            if (_local is not null) await _local.Rechazar(email);
            throw;
        }
        catch (Exception ex) when (_local is not null && ex is HttpRequestException or TaskCanceledException)
        {
            // This fallback applies only to transport failures and timeouts, and only when an
            // ILocalAccess exists. A null result means no matching stored credential, so the
            // original error is rethrown for the caller to retry.
            var guardada = await _local.Entrar(email, password);
            if (guardada is null) throw;
            sesion = guardada;
            local = true;
        }
        // The credential is stored only after an online success, so the offline copy always
        // matches the last password the server accepted.
        if (!local && _local is not null) await _local.Guardar(email, password, sesion);
        // A server reply proves the connection, so failures counted before this sign-in no longer
        // hold the new session in local operation.
        if (!local) fallosSincronizacionConsecutivos = 0;
        // All session state is set before SesionCambio fires, so handlers read the new Sesion,
        // SesionLocal and headers.
        Sesion = sesion;
        SesionLocal = local;
        // Replaces any previous token, so signing in again as another user needs no prior
        // LimpiarSesion.
        _http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", sesion.Token);
        // The header is removed before the conditional Add. This keeps it from being duplicated,
        // and from lingering from an earlier test-mode session when the new one is not in test
        // mode.
        _http.DefaultRequestHeaders.Remove("X-PRITERIA-Prueba");
        if (sesion.ModoPrueba) _http.DefaultRequestHeaders.Add("X-PRITERIA-Prueba", "1");
        SesionCambio?.Invoke();
    }

    /// <summary>Cierra la sesión en el servidor y limpia la local.</summary>
    public async Task Salir()
    {
        // The finally block clears local state even if the server call throws, for example while
        // offline, so signing out always leaves the client without a token.
        try { await SendAsync<bool>(HttpMethod.Post, "api/acceso/salir", null); }
        finally
        {
            LimpiarSesion();
        }
    }

    /// <summary>
    /// Reverses Entrar: it clears the local flag, the token and the test-mode header, then nulls
    /// Sesion and notifies listeners last.
    /// </summary>
    void LimpiarSesion()
    {
        SesionLocal = false;
        _http.DefaultRequestHeaders.Authorization = null;
        _http.DefaultRequestHeaders.Remove("X-PRITERIA-Prueba");
        Sesion = null;
        SesionCambio?.Invoke();
    }

    // ---- Plataforma ----
    public Task<List<EmpresaInfo>> GetEmpresas(bool incluirArchivadas = false)
        => GetAsync<List<EmpresaInfo>>($"api/plataforma/empresas?incluirArchivadas={incluirArchivadas}");
    /// <summary>
    /// Sends a POST with no body; the ResumenAmbiente call below reads the resulting environment
    /// summary for the same company.
    /// </summary>
    public Task IniciarProduccion(Guid empresaId,CancellationToken ct=default)
        => SendAsync<bool>(HttpMethod.Post,$"api/plataforma/empresas/{empresaId}/iniciar-produccion",null,ct);
    public Task<ResumenAmbienteInfo> ResumenAmbiente(Guid empresaId,CancellationToken ct=default)
        => GetAsync<ResumenAmbienteInfo>($"api/plataforma/empresas/{empresaId}/ambiente/resumen",ct);
    /// <summary>
    /// The archive flag travels in the query string, so one route both archives and restores.
    /// </summary>
    public Task ArchivarEmpresa(Guid id, bool archivar)
        => SendAsync<object>(HttpMethod.Post, $"api/plataforma/empresas/{id}/archivar?archivar={archivar}");
    /// <summary>
    /// Deletion uses POST to an eliminar route, not HTTP DELETE.
    /// </summary>
    public Task EliminarEmpresa(Guid id)
        => SendAsync<object>(HttpMethod.Post, $"api/plataforma/empresas/{id}/eliminar");
    public Task<List<PlanInfo>> GetPlanes()
        => GetAsync<List<PlanInfo>>("api/plataforma/planes");
    public Task<NotificacionRegistroConfig> GetNotificacionRegistro()
        => GetAsync<NotificacionRegistroConfig>("api/plataforma/configuracion/notificaciones-registro");
    public Task<GroqConnectionTestResult> ProbarGroq()
        => SendAsync<GroqConnectionTestResult>(HttpMethod.Post,"api/plataforma/configuracion/groq/probar");
    public Task<EstadoClaveGroqEmpresa> GetClaveGroqEmpresa(Guid empresaId)
        => GetAsync<EstadoClaveGroqEmpresa>($"api/plataforma/empresas/{empresaId}/iq/groq");
    /// <summary>
    /// Saving a key uses PUT with the key in a GuardarClaveGroqEmpresa body, and removal uses
    /// DELETE on the same route. Both return the resulting key state.
    /// </summary>
    public Task<EstadoClaveGroqEmpresa> GuardarClaveGroqEmpresa(Guid empresaId,string apiKey)
        => SendAsync<EstadoClaveGroqEmpresa>(HttpMethod.Put,$"api/plataforma/empresas/{empresaId}/iq/groq",new GuardarClaveGroqEmpresa(apiKey));
    public Task<EstadoClaveGroqEmpresa> EliminarClaveGroqEmpresa(Guid empresaId)
        => SendAsync<EstadoClaveGroqEmpresa>(HttpMethod.Delete,$"api/plataforma/empresas/{empresaId}/iq/groq");
    public Task<GroqConnectionTestResult> ProbarGroqEmpresa(Guid empresaId)
        => SendAsync<GroqConnectionTestResult>(HttpMethod.Post,$"api/plataforma/empresas/{empresaId}/iq/groq/probar");
    public Task GuardarNotificacionRegistro(string destinatario)
        => SendAsync<object>(HttpMethod.Put,"api/plataforma/configuracion/notificaciones-registro",new { Destinatario = destinatario });
    public Task EnviarCorreoPruebaRegistro(string destinatario)
        => SendAsync<object>(HttpMethod.Post,"api/plataforma/configuracion/notificaciones-registro/probar",new { Destinatario = destinatario });
    /// <summary>
    /// Plan id and grace days go in the body, while the company goes in the path.
    /// </summary>
    public Task AsignarPlanEnGracia(Guid empresa, Guid plan, int diasGracia)
        => SendAsync<bool>(HttpMethod.Post, $"api/plataforma/empresas/{empresa}/asignar-plan", new { PlanId = plan, DiasGracia = diasGracia });

    public Task<SaldoTimbresDto> GetSaldoTimbres(Guid empresa)
        => GetAsync<SaldoTimbresDto>($"api/plataforma/empresas/{empresa}/timbres");
    /// <summary>
    /// Returns the updated balance, so the caller does not need a separate GetSaldoTimbres.
    /// </summary>
    public Task<SaldoTimbresDto> AsignarTimbres(Guid empresa, AsignarTimbresRequest request)
        => SendAsync<SaldoTimbresDto>(HttpMethod.Post, $"api/plataforma/empresas/{empresa}/timbres", request);
    public Task<List<SolicitudTimbresInfo>> GetSolicitudesTimbresAdmin(Guid empresa)
        => GetAsync<List<SolicitudTimbresInfo>>($"api/plataforma/empresas/{empresa}/solicitudes-timbres");
    public Task ResolverSolicitudTimbres(Guid empresa, Guid solicitud, ResolverSolicitudTimbresRequest request)
        => SendAsync<object>(HttpMethod.Post, $"api/plataforma/empresas/{empresa}/solicitudes-timbres/{solicitud}/resolver", request);

    public Task<EmpresaInfo?> CrearEmpresa(AltaEmpresa req)
        => SendAsync<EmpresaInfo>(HttpMethod.Post, "api/plataforma/empresas", req);
    public Task ActivarEmpresa(Guid id, bool activa)
        => SendAsync<bool>(HttpMethod.Post, $"api/plataforma/empresas/{id}/activar?activa={activa}");

    // ---- Usuarios ----
    public Task<List<UsuarioInfo>> GetUsuarios(Guid? empresaId = null)
        => GetAsync<List<UsuarioInfo>>($"api/acceso/usuarios?empresaId={empresaId}");

    /// <summary>Sucursales de una empresa concreta.</summary>
    public Task<List<SelneVik.Shared.Dto.Sucursal>> GetSucursalesEmpresa(Guid empresaId)
        => GetAsync<List<SelneVik.Shared.Dto.Sucursal>>($"api/plataforma/empresas/{empresaId}/sucursales");

    /// <summary>
    /// Web and POS access default to granted, and the three specific rights default to denied.
    /// permisos is passed through as given, including null.
    /// </summary>
    public Task CrearUsuario(Guid? empresaId, string nombre, string email, string password, Guid? sucursalId, bool puedeVerTodasSucursales, bool accesoWeb = true, bool accesoPos = true, bool puedeAutorizarDescuentos = false, bool puedeModificarInventario = false, bool puedeGestionarCaja = false, Dictionary<string, bool>? permisos = null)
        => SendAsync<object>(HttpMethod.Post, "api/acceso/usuarios",
            new { EmpresaId = empresaId, Nombre = nombre, Email = email, Password = password, SucursalId = sucursalId, PuedeVerTodasSucursales = puedeVerTodasSucursales, AccesoWeb = accesoWeb, AccesoPos = accesoPos, PuedeAutorizarDescuentos = puedeAutorizarDescuentos, PuedeModificarInventario = puedeModificarInventario, PuedeGestionarCaja = puedeGestionarCaja, Permisos = permisos });
    /// <summary>
    /// The access flags are nullable and default to null instead of the creation defaults, so
    /// omitted flags are sent as null.
    /// </summary>
    public Task ActualizarUsuario(Guid id, string nombre, string email, Guid? sucursalId, bool puedeVerTodasSucursales, bool? accesoWeb = null, bool? accesoPos = null, bool? puedeAutorizarDescuentos = null, bool? puedeModificarInventario = null, bool? puedeGestionarCaja = null, Dictionary<string, bool>? permisos = null)
        => SendAsync<object>(HttpMethod.Put, $"api/acceso/usuarios/{id}",
            new { Nombre = nombre, Email = email, SucursalId = sucursalId, PuedeVerTodasSucursales = puedeVerTodasSucursales, AccesoWeb = accesoWeb, AccesoPos = accesoPos, PuedeAutorizarDescuentos = puedeAutorizarDescuentos, PuedeModificarInventario = puedeModificarInventario, PuedeGestionarCaja = puedeGestionarCaja, Permisos = permisos });
    /// <summary>
    /// reasignarA goes in the body as ReasignarAUsuarioId and may be null.
    /// </summary>
    public Task EliminarUsuario(Guid id, Guid? reasignarA = null)
        => SendAsync<object>(HttpMethod.Post, $"api/acceso/usuarios/{id}/eliminar", new { ReasignarAUsuarioId = reasignarA });

    // ---- Autorizaciones puntuales del POS ----
    public Task<AutorizarAjusteVentaResultado> AutorizarAjusteVenta(AutorizarAjusteVentaRequest request)
        => SendAsync<AutorizarAjusteVentaResultado>(HttpMethod.Post, "api/pos/autorizar-ajuste", request);

    /// <summary>Solicita un ajuste y notifica el cambio en las aprobaciones.</summary>
    public async Task<AutorizarAjusteVentaResultado> SolicitarAjusteVenta(SolicitarAjusteVentaRequest request)
    {
        // The notification runs only after the request succeeds; if SendAsync throws, listeners
        // are not told of a change.
        var r = await SendAsync<AutorizarAjusteVentaResultado>(HttpMethod.Post, "api/pos/solicitar-ajuste", request);
        NotificarAprobacionesCambio();
        return r;
    }

    public Task<EstadoAprobacionDto> EstadoAjusteVenta(Guid id)
        => GetAsync<EstadoAprobacionDto>($"api/pos/solicitudes-ajuste/{id}");
    /// <summary>
    /// Looks up the active adjustment by comanda id through the referencia route, not by request
    /// id.
    /// </summary>
    public Task<AjusteActivoDto> AjusteActivoRestaurante(Guid comandaId)
        => GetAsync<AjusteActivoDto>($"api/pos/solicitudes-ajuste/referencia/{comandaId}");

    public Task<List<AprobacionPendienteDto>> GetAprobaciones(bool incluirResueltas = false)
        => GetAsync<List<AprobacionPendienteDto>>($"api/aprobaciones?incluirResueltas={incluirResueltas}");

    /// <summary>
    /// ResolverAprobacionRequest carries the decision, an optional comment and the budget exception
    /// flag.
    /// </summary>
    public async Task ResolverAprobacion(Guid id, bool aprobar, string? comentario = null, bool excepcionPresupuesto = false)
    {
        await SendAsync<object>(HttpMethod.Post, $"api/aprobaciones/{id}/resolver",
            new ResolverAprobacionRequest(aprobar, comentario, excepcionPresupuesto));
        // As in SolicitarAjusteVenta, listeners are notified only after the server accepted the
        // resolution.
        NotificarAprobacionesCambio();
    }

    // ---- Políticas de la empresa (quién autoriza qué) ----
    public Task<PoliticaAprobacionesDto> GetPoliticaAprobaciones()
        => GetAsync<PoliticaAprobacionesDto>("api/aprobaciones/politica");
    /// <summary>
    /// The whole policy object is sent with PUT, replacing it in one call.
    /// </summary>
    public Task GuardarPoliticaAprobaciones(PoliticaAprobacionesDto politica)
        => SendAsync<object>(HttpMethod.Put, "api/aprobaciones/politica", politica);

    // ---- Correo al encargado ----
    public Task<AprobacionesCorreoConfigDto> GetAprobacionesCorreo()
        => GetAsync<AprobacionesCorreoConfigDto>("api/aprobaciones/correo");
    public Task GuardarAprobacionesCorreo(AprobacionesCorreoConfigDto config)
        => SendAsync<object>(HttpMethod.Put, "api/aprobaciones/correo", config);

    /// <summary>
    /// The state flag travels in the query string, as in ActivarEmpresa.
    /// </summary>
    public Task ActivarUsuario(Guid id, bool activo)
        => SendAsync<bool>(HttpMethod.Post, $"api/acceso/usuarios/{id}/estado?activo={activo}");
    public Task RestablecerPasswordUsuario(Guid id, string nueva)
        => SendAsync<bool>(HttpMethod.Post, $"api/acceso/usuarios/{id}/password", new { Nueva = nueva });

    // ---- Estructura (sucursales, almacenes y cajas) ----
    public Task CrearSucursal(string nombre, string clave)
        => SendAsync<object>(HttpMethod.Post, "api/estructura/sucursales", new { Nombre = nombre, Clave = clave });
    /// <summary>
    /// request is sent as an untyped object. The reply is read as a Sucursal, but the method
    /// returns a plain Task, so callers do not receive it.
    /// </summary>
    public Task ActualizarSucursal(Guid id, object request)
        => SendAsync<SelneVik.Shared.Dto.Sucursal>(HttpMethod.Put, $"api/estructura/sucursales/{id}", request);
    public Task CrearAlmacen(Guid sucursalId, string nombre)
        => SendAsync<object>(HttpMethod.Post, "api/estructura/almacenes", new { SucursalId = sucursalId, Nombre = nombre });
    /// <summary>
    /// The body property is named Activa even though the parameter is activo.
    /// </summary>
    public Task CambiarEstadoAlmacen(Guid id, bool activo)
        => SendAsync<object>(HttpMethod.Put, $"api/estructura/almacenes/{id}/estado", new { Activa = activo });
    /// <summary>
    /// Unlike company and user removal, warehouses are removed with HTTP DELETE.
    /// </summary>
    public Task EliminarAlmacen(Guid id)
        => SendAsync<object>(HttpMethod.Delete, $"api/estructura/almacenes/{id}");
    /// <summary>
    /// The register is created under the given branch, in the same way as CrearAlmacen.
    /// </summary>
    public Task CrearCaja(Guid sucursalId, string nombre)
        => SendAsync<object>(HttpMethod.Post, "api/estructura/cajas", new { SucursalId = sucursalId, Nombre = nombre });
    #endregion
}
