/*
 * Maps typed methods onto the server's REST routes through the class's shared GetAsync and
 * SendAsync helpers. The routes cover platform modules and plans, branch capabilities, the
 * supplier network catalog, simple catalogs and contacts, restaurant products, cash closing,
 * receivables, direct purchases, the daily email, and growth features (campaigns, events and the
 * marketplace). Almost every method builds a URL, sometimes a request body, and returns the
 * helper's task. The exception is capabilities: GetCapacidades shares one request per session and
 * branch key, reuses its result for two seconds, and coordinates with InvalidarCapacidades and
 * ConsultarCapacidades through a lock and a version counter.
 */
using System.Threading;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Components.Forms;
using SelneVik.Contracts;
using SelneVik.Contracts.Facturacion;
using SelneVik.Contracts.Correo;
using SelneVik.Contracts.Crecimiento;
using SelneVik.Shared.Dto;

namespace SelneVik.Shared.Clients;

public sealed partial class PosApiClient
{
    /// <summary>
    /// Drops the cached capabilities so the next GetCapacidades starts a new request. Bumping the
    /// version means a request already in flight no longer matches when it finishes, so it cannot
    /// set a fresh expiry for data that was just discarded.
    /// </summary>
    void InvalidarCapacidades()
    {
        // Takes the same lock as GetCapacidades and ConsultarCapacidades, so the four fields
        // change together and a reader never sees the key cleared with the old task still stored.
        lock (capacidadesLock)
        {
            capacidadesVersion++;
            capacidadesConsulta = null;
            capacidadesClave = null;
            capacidadesHasta = 0;
        }
    }

    public Task<List<ModuloEmpresaInfo>> GetModulosEmpresa(Guid empresaId, CancellationToken ct = default) =>
        GetAsync<List<ModuloEmpresaInfo>>($"api/plataforma/empresas/{empresaId}/modulos", ct);

    /// <summary>
    /// The module key is escaped so it stays a single path segment. Null desde and hasta are
    /// serialized as null validity bounds.
    /// </summary>
    public Task ConcederModuloEmpresa(Guid empresaId, string clave, bool habilitado, DateTime? desde = default, DateTime? hasta = default, string? nota = null, CancellationToken ct = default) =>
        SendAsync<bool>(HttpMethod.Put, $"api/plataforma/empresas/{empresaId}/modulos/{Uri.EscapeDataString(clave)}", new { Habilitado = habilitado, VigenteDesde = desde, VigenteHasta = hasta, Nota = nota }, ct);

    public Task<List<ModuloPlanInfo>> GetModulosPlan(Guid planId, CancellationToken ct = default) =>
        GetAsync<List<ModuloPlanInfo>>($"api/plataforma/planes/{planId}/modulos", ct);

    public Task<List<ModuloComercialInfo>> GetModulosComerciales(CancellationToken ct = default) =>
        GetAsync<List<ModuloComercialInfo>>("api/plataforma/modulos", ct);

    public Task GuardarPrecioModulo(Guid moduloId, bool disponibleVentaOnline, decimal precioMensual, CancellationToken ct = default) =>
        SendAsync<object>(HttpMethod.Put, $"api/plataforma/modulos/{moduloId}/comercial", new { DisponibleVentaOnline = disponibleVentaOnline, PrecioMensual = precioMensual }, ct);

    public Task AsignarModuloPlan(Guid planId, Guid moduloId, CancellationToken ct = default) =>
        SendAsync<bool>(HttpMethod.Post, $"api/plataforma/planes/{planId}/modulos/{moduloId}", null, ct);

    public Task QuitarModuloPlan(Guid planId, Guid moduloId, CancellationToken ct = default) =>
        SendAsync<bool>(HttpMethod.Delete, $"api/plataforma/planes/{planId}/modulos/{moduloId}", null, ct);

    /// <summary>
    /// Invalidates before reading, so any cached or in-flight result is bypassed and a new request
    /// always starts. The old request keeps running, but its completion cannot extend freshness
    /// because its version is stale.
    /// </summary>
    public Task<List<CapacidadModulo>> RecargarCapacidades(Guid? sucursalId = null, CancellationToken ct = default)
    {
        InvalidarCapacidades();
        return GetCapacidades(sucursalId, ct);
    }

    public Task<List<CapacidadModulo>> GetCapacidades(Guid? sucursalId = null, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // The cache key joins the Authorization header text, company, user and branch. A null
        // session or branch contributes an empty piece. A token, user or branch change produces a
        // different key and therefore a new request.
        var clave = $"{_http.DefaultRequestHeaders.Authorization}:{Sesion?.EmpresaId}:{Sesion?.UsuarioId}:{sucursalId}";
        Task<List<CapacidadModulo>> consulta;
        lock (capacidadesLock)
        {
            // Reuse is allowed only under three conditions: same key, the stored task did not fail
            // or get cancelled, and it is either still running or finished less than two seconds
            // ago. For example, a request finishing at tick 10000 sets the expiry to 12000, so a
            // call at 11500 reuses it and a call at 12000 fetches again. A failed request is never
            // reused, so the next call retries.
            if (capacidadesClave == clave && capacidadesConsulta is { IsFaulted: false, IsCanceled: false } actual && (!actual.IsCompleted || Environment.TickCount64 < capacidadesHasta))
                consulta = actual;
            else
            {
                capacidadesClave = clave;
                // The version is incremented before the request starts, so this task carries the
                // newest number. Any earlier in-flight task becomes stale.
                consulta = capacidadesConsulta = ConsultarCapacidades(sucursalId, ++capacidadesVersion);
            }
        }
        // Every caller waits on the shared task with its own token. Cancelling one caller ends
        // only that wait and leaves the request running for the others.
        return consulta.WaitAsync(ct);
    }

    /// <summary>
    /// Runs the actual capabilities request. It is called only from GetCapacidades with the version
    /// assigned under the lock, and it does not receive a caller's cancellation token because
    /// several callers may share it.
    /// </summary>
    async Task<List<CapacidadModulo>> ConsultarCapacidades(Guid? sucursalId, long version)
    {
        // The branch filter is appended only when a branch is given. Without it the plain route is
        // requested.
        var datos = await GetAsync<List<CapacidadModulo>>("api/capacidades" + (sucursalId is null ? "" : $"?sucursalId={sucursalId}"));
        // Starts the two second freshness window only if no invalidation or newer request has
        // happened since this one began. If GetAsync throws, this line is skipped and the task
        // ends faulted.
        lock (capacidadesLock) if (version == capacidadesVersion) capacidadesHasta = Environment.TickCount64 + 2000;
        return datos;
    }

    public Task ActivarModuloSucursal(Guid sucursalId, string clave, bool habilitado, CancellationToken ct = default) =>
        SendAsync<bool>(HttpMethod.Put, $"api/capacidades/sucursales/{sucursalId}/{Uri.EscapeDataString(clave)}", new { Habilitado = habilitado }, ct);

    public Task<List<ProveedorRedDto>> GetProveedoresRed() =>
        GetAsync<List<ProveedorRedDto>>("api/abasto/catalogo/proveedores");

    /// <summary>
    /// The proveedorId pair and its trailing ampersand appear only when a supplier is given, while
    /// buscar is always sent. For example, a null supplier with search "pan" yields "?buscar=pan",
    /// and a null search yields an empty buscar value.
    /// </summary>
    public Task<List<OfertaRedDto>> GetOfertasRed(Guid? proveedorId = null, string? buscar = null) =>
        GetAsync<List<OfertaRedDto>>($"api/abasto/catalogo/ofertas?{(proveedorId is null ? "" : $"proveedorId={proveedorId}&")}buscar={Uri.EscapeDataString(buscar ?? "")}");

    public Task<List<SugerenciaRedDto>> GetSugerenciasRed(Guid productoId) =>
        GetAsync<List<SugerenciaRedDto>>($"api/abasto/catalogo/sugerencias/{productoId}");

    public Task VincularOfertaRed(VincularOfertaRedRequest request) =>
        SendAsync<object>(HttpMethod.Post, "api/abasto/catalogo/vincular-oferta", request);

    public Task<PerfilProveedorRedDto> GetMiPerfilProveedorRed() =>
        GetAsync<PerfilProveedorRedDto>("api/abasto/catalogo/mi-perfil");
    public Task PostularProveedorRed(string email) =>
        SendAsync<object>(HttpMethod.Post, "api/abasto/catalogo/postularme", new PostulacionRedRequest(email));
    public Task<List<OfertaRedDto>> GetMisOfertasRed() =>
        GetAsync<List<OfertaRedDto>>("api/abasto/catalogo/mis-ofertas");
    public Task PublicarOfertaRed(PublicarOfertaRedRequest request) =>
        SendAsync<object>(HttpMethod.Post, "api/abasto/catalogo/mis-ofertas", request);
    /// <summary>
    /// Confirmation and code resend go through the public supplier routes and pair with
    /// RegistrarProveedorRed, which creates the supplier these calls refer to.
    /// </summary>
    public Task ConfirmarCorreoProveedorRed(Guid proveedorId, string codigo) =>
        SendAsync<object>(HttpMethod.Post, "api/publico/proveedores/confirmar", new ConfirmarCorreoProveedorRedRequest(proveedorId, codigo));
    public Task ReenviarCodigoProveedorRed(Guid proveedorId) =>
        SendAsync<object>(HttpMethod.Post, $"api/publico/proveedores/{proveedorId}/reenviar");
    public Task<RegistroProveedorRedResultado> RegistrarProveedorRed(RegistroProveedorRedRequest request) =>
        SendAsync<RegistroProveedorRedResultado>(HttpMethod.Post, "api/publico/proveedores/registro", request);
    public Task<List<ComisionProveedorRedDto>> GetMisComisionesRed() =>
        GetAsync<List<ComisionProveedorRedDto>>("api/abasto/catalogo/mis-comisiones");

    /// <summary>
    /// The catalog type is placed into the route as given, so the same pair of methods serves every
    /// simple catalog the server exposes by type.
    /// </summary>
    public Task<List<CatalogoDetalle>> GetCatalogoDetalle(string tipo) => GetAsync<List<CatalogoDetalle>>($"api/catalogos/{tipo}");
    public Task GuardarCatalogo(string tipo, SimpleCatalogoUpsert req) => SendAsync<object>(HttpMethod.Post, $"api/catalogos/{tipo}", req);
    /// <summary>
    /// Sends only the order-channel fields. An empty Guid is sent as a null Id rather than as the
    /// all-zero value.
    /// </summary>
    public Task GuardarCanalPedido(SimpleCatalogoUpsert req) => SendAsync<object>(HttpMethod.Post, "api/catalogos/canales-pedido", new { Id = req.Id == Guid.Empty ? null : req.Id, req.Nombre, req.Activo, req.EsDelivery });

    public Task<List<ContactoCompleto>> GetContactos(string tipo) => GetAsync<List<ContactoCompleto>>($"api/catalogos/{tipo}");
    /// <summary>
    /// Sends an explicit subset of the contact's fields. An empty Guid becomes a null Id, and the
    /// server's saved contact is returned.
    /// </summary>
    public Task<ContactoCompleto> GuardarContacto(string tipo, ContactoCompleto req) => SendAsync<ContactoCompleto>(HttpMethod.Post, $"api/catalogos/{tipo}", new { Id = req.Id == Guid.Empty ? (Guid?)null : req.Id, req.Nombre, req.Rfc, req.Contacto, req.Telefono, req.Email, req.Direccion, req.LimiteCredito, req.Activo, req.Notas });
    public Task<List<ContactoCompleto>> GetClientesCredito() => GetAsync<List<ContactoCompleto>>($"api/catalogos/clientes/credito");
    public Task<List<PromocionDto>> GetPromociones() => GetAsync<List<PromocionDto>>($"api/catalogos/promociones");
    public Task<List<SucursalPromocionDto>> GetSucursalesPromociones() => GetAsync<List<SucursalPromocionDto>>($"api/catalogos/promociones/sucursales");
    public Task<PromocionDto> GuardarPromocion(PromocionDto req) => SendAsync<PromocionDto>(HttpMethod.Post, $"api/catalogos/promociones", req);
    public Task EliminarPromocion(Guid id) => SendAsync<bool>(HttpMethod.Delete, $"api/catalogos/promociones/{id}");
    public Task<List<ProductoModificadorGrupoDto>> GetModificadoresProducto(Guid productoId) => GetAsync<List<ProductoModificadorGrupoDto>>($"api/catalogos/productos/{productoId}/modificadores");
    /// <summary>
    /// Sends the whole group list in one PUT and returns the groups as the server stored them.
    /// </summary>
    public Task<List<ProductoModificadorGrupoDto>> GuardarModificadoresProducto(Guid productoId, List<ProductoModificadorGrupoRequest> request) => SendAsync<List<ProductoModificadorGrupoDto>>(HttpMethod.Put, $"api/catalogos/productos/{productoId}/modificadores", request);

    /// <summary>
    /// The context defaults to empty text, so callers may send only the business type.
    /// </summary>
    public Task<List<PropuestaConfiguracionDto>> GenerarPropuestaConfiguracion(string giro, string contexto = "") =>
        SendAsync<List<PropuestaConfiguracionDto>>(HttpMethod.Post, "api/asistente-configuracion/propuesta", new PropuestaConfiguracionRequest { Giro = giro, Contexto = contexto });

    public Task<ChatConfiguracionResponse> ChatConfiguracion(string giro, string mensaje, string contexto = "") =>
        SendAsync<ChatConfiguracionResponse>(HttpMethod.Post, "api/asistente-configuracion/chat", new ChatConfiguracionRequest { Giro = giro, Mensaje = mensaje, Contexto = contexto });

    /// <summary>
    /// The barcode is escaped so that any reserved characters stay inside the final path segment.
    /// </summary>
    public Task<ProductoCodigoBarrasSugerencia> BuscarProductoPorCodigoBarras(string codigo, CancellationToken ct = default) =>
        GetAsync<ProductoCodigoBarrasSugerencia>("api/catalogos/productos/barcode/" + Uri.EscapeDataString(codigo), ct);

    public Task<List<CategoriaVendible>> GetCategoriasRestaurante(Guid sucursal, CancellationToken ct = default) =>
        GetAsync<List<CategoriaVendible>>($"api/restaurante/productos/categorias?sucursalId={sucursal}", ct);

    /// <summary>
    /// A null category is interpolated as an empty categoriaId value, and a null texto becomes an
    /// empty q. Ingredients are left out only on request, so other callers keep the same query.
    /// </summary>
    public Task<PagedResult<BuscarProducto>> GetProductosRestaurante(Guid sucursal, Guid? categoria,
        string texto, bool favoritos, int pagina, CancellationToken ct = default, bool soloPausados = false, bool includeIngredients = true) =>
        GetAsync<PagedResult<BuscarProducto>>(
            $"api/restaurante/productos?sucursalId={sucursal}&categoriaId={categoria}&q={Uri.EscapeDataString(texto ?? "")}&favoritos={favoritos}&pagina={pagina}&soloPausados={soloPausados}{(includeIngredients ? "" : "&incluirIngredientes=false")}", ct);

    // ---- Configuración de cierre de caja ----
    public Task<ConfiguracionCierreCaja> GetConfiguracionCierreCaja() =>
        GetAsync<ConfiguracionCierreCaja>("api/caja/configuracion-cierre");

    /// <summary>
    /// The body is a new configuration built from the single flag, and the saved configuration is
    /// returned.
    /// </summary>
    public Task<ConfiguracionCierreCaja> SaveConfiguracionCierreCaja(bool permitirConCuentasAbiertas) =>
        SendAsync<ConfiguracionCierreCaja>(HttpMethod.Put, "api/caja/configuracion-cierre", new ConfiguracionCierreCaja(permitirConCuentasAbiertas));

    // ---- Cuentas por cobrar ----
    public Task<List<CuentaCobranza>> ObtenerCuentasPorCobrar() =>
        GetAsync<List<CuentaCobranza>>("api/cobranza");

    public Task<List<PagoCobranza>> ObtenerPagosCredito(Guid cuentaId) =>
        GetAsync<List<PagoCobranza>>($"api/cobranza/{cuentaId}/pagos");

    /// <summary>
    /// The anonymous body takes its property names from the parameters: operacionId, cajaId,
    /// importe and formaPago.
    /// </summary>
    public Task<ResultadoCobranza> RegistrarPagoCredito(Guid cuentaId, Guid operacionId, Guid cajaId,
        decimal importe, string formaPago) =>
        SendAsync<ResultadoCobranza>(HttpMethod.Post, $"api/cobranza/{cuentaId}/pagos",
            new { operacionId, cajaId, importe, formaPago });
    // Compra directa simple de insumos
    public Task<List<CompraDirectaRegistrada>> GetComprasDirectas() =>
        GetAsync<List<CompraDirectaRegistrada>>("api/inventario/compras-directas");

    /// <summary>
    /// The search text is always sent escaped. An empty warehouse id leaves out the almacenId
    /// filter, so the search is not limited to one warehouse.
    /// </summary>
    public Task<List<ProductoCompraDirecta>> BuscarProductosCompraDirecta(Guid almacenId, string texto, CancellationToken ct) =>
        GetAsync<List<ProductoCompraDirecta>>("api/inventario/compras-directas/productos?q=" + Uri.EscapeDataString(texto) + (almacenId == Guid.Empty ? "" : $"&almacenId={almacenId}"), ct);

    /// <summary>
    /// Local preparation runs only when the purchase names a cash box and a local store exists, and
    /// it is awaited before the POST. If it throws, the purchase is not sent.
    /// </summary>
    public async Task<CompraDirectaRegistrada> GuardarCompraDirecta(RegistrarCompraDirecta solicitud)
    {
        // Si la compra se paga desde una caja, se prepara antes el movimiento de caja local.
        if (solicitud.CajaId is not null && _local is not null)
            await _local.AntesMutacion("api/caja/movimiento", Sesion);
        return await SendAsync<CompraDirectaRegistrada>(HttpMethod.Post, "api/inventario/compras-directas", solicitud);
    }
    /// <summary>
    /// Fetches the photo record and returns only its Foto value, which the signature allows to be
    /// null.
    /// </summary>
    public async Task<string?> GetFotoCompraDirecta(Guid id) =>
        (await GetAsync<FotoCompraDirecta>($"api/inventario/compras-directas/{id}/foto"))!.Foto;

    public Task<List<ConversionUnidad>> GetConversiones() => GetAsync<List<ConversionUnidad>>($"api/catalogos/conversiones");
    public Task GuardarConversion(ConversionUnidad req) => SendAsync<object>(HttpMethod.Post, $"api/catalogos/conversiones", req);
    /// <summary>
    /// A null company is interpolated as an empty empresaId value. The same query string is used by
    /// GuardarCorreo and VistaCorreo.
    /// </summary>
    public Task<EstadoCorreo> EstadoCorreo(Guid? empresa) => GetAsync<EstadoCorreo>($"api/correo-diario?empresaId={empresa}");
    public Task GuardarCorreo(Guid? empresa, PreferenciasCorreo req) => SendAsync<object>(HttpMethod.Put, $"api/correo-diario?empresaId={empresa}", req);
    /// <summary>
    /// The date is sent as year, month and day only, so any time part of fecha is ignored.
    /// </summary>
    public Task<VistaCorreo> VistaCorreo(Guid? empresa, DateTime fecha) => GetAsync<VistaCorreo>($"api/correo-diario/vista?empresaId={empresa}&fecha={fecha:yyyy-MM-dd}");

    public Task<List<CampanaInfo>> GetCampanas(CancellationToken ct = default) => GetAsync<List<CampanaInfo>>("api/crecimiento/campanas", ct);
    public Task<List<ClienteMarketingInfo>> GetClientesMarketing(CancellationToken ct = default) => GetAsync<List<ClienteMarketingInfo>>("api/crecimiento/clientes", ct);
    /// <summary>
    /// The response is read as raw JSON and only its "id" property is returned. GetProperty throws
    /// if the property is missing, and GetGuid throws if its value is not a GUID string.
    /// </summary>
    public async Task<Guid> GuardarCampana(CampanaRequest req, CancellationToken ct = default)
    {
        var r = await SendAsync<JsonElement>(HttpMethod.Post, "api/crecimiento/campanas", req, ct);
        return r.GetProperty("id").GetGuid();
    }
    public Task<CampanaPreview> PreviewCampana(Guid id, CancellationToken ct = default) => GetAsync<CampanaPreview>($"api/crecimiento/campanas/{id}/preview", ct);
    /// <summary>
    /// The send endpoint takes no body. Its result describes the send outcome.
    /// </summary>
    public Task<EnviarCampanaResult> EnviarCampana(Guid id, CancellationToken ct = default) => SendAsync<EnviarCampanaResult>(HttpMethod.Post, $"api/crecimiento/campanas/{id}/enviar", null, ct);
    public Task ConsentimientoMarketing(Guid clienteId, ConsentimientoRequest req, CancellationToken ct = default) => SendAsync<object>(HttpMethod.Put, $"api/crecimiento/clientes/{clienteId}/consentimiento", req, ct);

    // ---- Eventos y banquetes ----
    public Task<List<EventoInfo>> GetEventos(Guid? sucursalId = null, CancellationToken ct = default) => GetAsync<List<EventoInfo>>("api/crecimiento/eventos" + (sucursalId is null ? "" : $"?sucursalId={sucursalId}"), ct);
    public Task<EnlaceEventoInfo> CotizarEvento(Guid id, CotizarEventoRequest req, CancellationToken ct = default) => SendAsync<EnlaceEventoInfo>(HttpMethod.Post, $"api/crecimiento/eventos/{id}/cotizacion", req, ct);
    /// <summary>
    /// Like GuardarCampana, this returns only the "id" property of the raw JSON response and throws
    /// if that property is missing or is not a GUID.
    /// </summary>
    public async Task<Guid> SolicitarEvento(SolicitudEventoRequest req, CancellationToken ct = default)
    {
        var r = await SendAsync<JsonElement>(HttpMethod.Post, "api/crecimiento/solicitudes-evento", req, ct);
        return r.GetProperty("id").GetGuid();
    }

    // ---- Marketplace público ----
    public Task<List<NegocioMarketplace>> GetMarketplace(CancellationToken ct = default) => GetAsync<List<NegocioMarketplace>>("api/crecimiento/marketplace", ct);
    /// <summary>
    /// Detail and comment posting use the marketplace's public routes keyed by company. Listing and
    /// moderating comments use the non-public routes below.
    /// </summary>
    public Task<DetalleMarketplace> GetDetalleMarketplace(Guid empresa, CancellationToken ct = default) => GetAsync<DetalleMarketplace>($"api/crecimiento/marketplace/publico/{empresa}", ct);
    public Task ComentarMarketplace(Guid empresa, ComentarioMarketplaceRequest req, CancellationToken ct = default) => SendAsync<object>(HttpMethod.Post, $"api/crecimiento/marketplace/publico/{empresa}/comentarios", req, ct);
    public Task<List<ComentarioMarketplaceInfo>> GetComentariosMarketplace(CancellationToken ct = default) => GetAsync<List<ComentarioMarketplaceInfo>>("api/crecimiento/marketplace/comentarios", ct);
    public Task ModerarMarketplace(Guid id, ModerarComentarioMarketplaceRequest req, CancellationToken ct = default) => SendAsync<object>(HttpMethod.Put, $"api/crecimiento/marketplace/comentarios/{id}", req, ct);

    // ---- Detalle y diseño de campañas ----
    public Task<CampanaRequest> GetCampana(Guid id, CancellationToken ct = default) => GetAsync<CampanaRequest>($"api/crecimiento/campanas/{id}", ct);
    /// <summary>
    /// Posts an unsaved campaign request to get a design preview, unlike PreviewCampana, which
    /// previews a stored campaign by id.
    /// </summary>
    public Task<CampanaDisenoPreview> PreviewDisenoCampana(CampanaRequest req, CancellationToken ct = default) => SendAsync<CampanaDisenoPreview>(HttpMethod.Post, "api/crecimiento/campanas/diseno/preview", req, ct);

    // ---- Página del negocio (perfil público y solicitudes de evento) ----
    public Task<PerfilMarketplace> GetPerfilMarketplace(CancellationToken ct = default) => GetAsync<PerfilMarketplace>("api/crecimiento/marketplace/perfil", ct);
    public Task GuardarPerfilMarketplace(PerfilMarketplaceRequest req, CancellationToken ct = default) => SendAsync<object>(HttpMethod.Put, "api/crecimiento/marketplace/perfil", req, ct);
    /// <summary>
    /// Options are requested for an explicit company id passed in the query string rather than
    /// taken from the session.
    /// </summary>
    public Task<EventoOpciones> GetOpcionesEvento(Guid empresaId, CancellationToken ct = default) => GetAsync<EventoOpciones>($"api/crecimiento/solicitudes-evento/opciones?empresaId={empresaId}", ct);
}
