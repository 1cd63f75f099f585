/*
 * Routes the point-of-sale client's API calls either to a handler on the device or to the server
 * over HTTP. Public methods build relative URLs and pass them to GetAsync for reads or SendAsync
 * for writes. Both may answer from _local (cash and restaurant handlers) before touching _http,
 * and both send HTTP replies through ReadAsync, which turns failures into ApiError, optional
 * toasts and RestriccionPlan events. Writes invalidate cached capabilities before and after the
 * request. A local restaurant write also starts a background sync, and RutaCatalogo redirects
 * catalog paths for instances built by ParaCatalogosEmpresa.
 */
using System.Net.Http.Json;
using System.Text.Json;
using SelneVik.Contracts;
using SelneVik.Shared.Dto;
using SelneVik.Shared.Services;

namespace SelneVik.Shared.Clients;

public sealed partial class PosApiClient
{
    readonly object capacidadesLock = new();
    /// <summary>
    /// Initial and maximum count of one, so at most one caller holds this semaphore at a time.
    /// </summary>
    readonly SemaphoreSlim sincronizacionRestaurante = new(1, 1);

    /// <summary>Se dispara cuando la API responde MODULO_NO_CONTRATADO o LICENCIA_VENCIDA, para que el cliente muestre el aviso correspondiente.</summary>
    public event Action<AvisoRestriccionPlan>? RestriccionPlan;
    /// <summary>Se dispara cuando cambia la cola de aprobaciones sensibles (pendientes o decisiones) para que
    /// la superficie la refresque sin intervención del usuario.</summary>
    public event Action? AprobacionesCambio;
    /// <summary>
    /// The null-conditional call makes this a no-op when nobody has subscribed.
    /// </summary>
    private void NotificarAprobacionesCambio() { AprobacionesCambio?.Invoke(); }

    /// <summary>
    /// Page size is fixed at 50, and both dates go out in round-trip "O" format, escaped. formaPago
    /// is added only when it is not blank, while folio is always present, sent as an empty value
    /// when null.
    /// </summary>
    public Task<PagedResult<VentaResumen>> GetHistorialPagina(DateTime desde, DateTime hasta, int page,
        string? formaPago = null, CancellationToken ct = default, string? folio = null)
        => GetAsync<PagedResult<VentaResumen>>($"api/reportes/ventas/historial/pagina?desde={Uri.EscapeDataString(desde.ToString("O"))}&hasta={Uri.EscapeDataString(hasta.ToString("O"))}&page={page}&pageSize=50{(string.IsNullOrWhiteSpace(formaPago) ? "" : "&formaPago=" + Uri.EscapeDataString(formaPago))}&folio={Uri.EscapeDataString(folio ?? "")}", ct);

    /// <summary>Enmienda segura de la forma de pago de una venta.</summary>
    public Task<VentaResumen> CambiarFormaPago(Guid ventaId, string formaPago, string motivo,
        CancellationToken ct = default)
        => SendAsync<VentaResumen>(HttpMethod.Put, $"api/reportes/ventas/{ventaId}/forma-pago", new { FormaPago = formaPago, Motivo = motivo }, ct);

    /// <summary>Descarga el historial de ventas exportado.</summary>
    public async Task<byte[]> ExportarHistorialVentas(DateTime desde, DateTime hasta, string? formaPago = null,
        CancellationToken ct = default, string? folio = null)
    {
        // Same query shape as GetHistorialPagina without paging: folio is always present and
        // formaPago is appended last only when not blank.
        var url = $"api/reportes/ventas/historial/exportar?desde={Uri.EscapeDataString(desde.ToString("O"))}" +
            $"&hasta={Uri.EscapeDataString(hasta.ToString("O"))}&folio={Uri.EscapeDataString(folio ?? "")}" +
            (string.IsNullOrWhiteSpace(formaPago) ? "" : "&formaPago=" + Uri.EscapeDataString(formaPago));
        // Calls _http directly, so there is no local handler, no RutaCatalogo rewrite, no toast
        // and no ApiError. A non-success status surfaces as the HttpRequestException thrown by
        // EnsureSuccessStatusCode.
        using var response = await _http.GetAsync(url, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>
    /// Dates are formatted as yyyy-MM-dd, so any time part is dropped. A null sucursalId
    /// interpolates as an empty string, giving "sucursalId=".
    /// </summary>
    public Task<AnalisisVentas> GetAnalisisVentas(DateTime desde, DateTime hasta, Guid? sucursalId, CancellationToken ct = default)
        => GetAsync<AnalisisVentas>($"api/reportes/ventas/analisis?desde={desde:yyyy-MM-dd}&hasta={hasta:yyyy-MM-dd}&sucursalId={sucursalId}", ct);

    public Task<PriteriaIqResponse> ConsultarIq(PriteriaIqRequest request, CancellationToken ct = default)
        => SendAsync<PriteriaIqResponse>(HttpMethod.Post, "api/iq/consultar", request, ct);

    /// <summary>
    /// Goes through SendAsync like ConsultarIq. If the server answers MODULO_NO_CONTRATADO without
    /// naming a module, ReadAsync attributes it to PRITERIA_IQ from the "/api/iq" path.
    /// </summary>
    public Task<PriteriaIqResponse> AnalizarIq(PriteriaIqRequest request, CancellationToken ct = default)
        => SendAsync<PriteriaIqResponse>(HttpMethod.Post, "api/iq/analisis", request, ct);

    /// <summary>Devuelve un cliente que lee y escribe catálogos del comercio indicado, sin cambiar la sesión del usuario.</summary>
    public PosApiClient ParaCatalogosEmpresa(Guid empresaId) =>
        new(_http) { _catalogoEmpresaId = empresaId };

    /// <summary>
    /// The rewrite applies only when _catalogoEmpresaId has a value and the URL starts with
    /// "api/catalogos/". Example: with id X, "api/catalogos/marcas?q=a" becomes
    /// "api/plataforma/empresas/X/catalogos/marcas?q=a". Every other URL is returned unchanged.
    /// </summary>
    string RutaCatalogo(string url) =>
        _catalogoEmpresaId is { } id && url.StartsWith("api/catalogos/")
            ? $"api/plataforma/empresas/{id}/catalogos/{url["api/catalogos/".Length..]}"
            : url;

    /// <summary>
    /// local and toasts are optional. With a null _local, every local branch in SendAsync and
    /// GetAsync is skipped, and with a null _toasts error toasts are skipped. The copy made by
    /// ParaCatalogosEmpresa passes only _http, so it never answers locally and shows no toasts.
    /// </summary>
    public PosApiClient(HttpClient http, ILocalAccess? local = null, ToastService? toasts = null) { _http = http; _local = local; _toasts = toasts; }
    public Uri ApiBaseAddress => _http.BaseAddress!;
    /// <summary>
    /// Reads the bearer parameter from the default Authorization header, or null when no header is
    /// set.
    /// </summary>
    public string? RealtimeAccessToken => _http.DefaultRequestHeaders.Authorization?.Parameter;

    async Task<T> SendAsync<T>(HttpMethod method, string url, object? body = null, CancellationToken ct = default)
    {
        // Local routing happens only with both a session and a local handler. Cash checks run
        // first, then the offline guards, then restaurant writes, then the network.
        if (Sesion != null && _local != null)
        {
            // While a local operation is active or cash is pending, every write URL is offered to
            // the cash handler. Otherwise only the cash routes in EsOperacionCajaLocal are
            // offered, and only when CajaLocalDisponible.
            if (OperacionLocalActiva || CajaPendiente || (CajaLocalDisponible && EsOperacionCajaLocal(url)))
            {
                // The body is serialized with the same Json options used for HTTP, and the verb is
                // passed as its name, for example "POST".
                var local = await _local.CajaLocal(url, body == null ? null : JsonSerializer.Serialize(body, Json), method.Method, Sesion);
                // A non-null reply becomes the result and raises CajaLocalGuardada. A null reply
                // falls through to the checks below.
                if (local != null) { var t = JsonSerializer.Deserialize<T>(local, Json)!; CajaLocalGuardada?.Invoke(); return t; }
            }
        }
        // During a local operation, cash routes outside "api/caja/local/", plus inventory and
        // point routes that the cash handler did not answer, fail here instead of reaching the
        // network.
        if (OperacionLocalActiva && (url.StartsWith("api/caja/") && !url.StartsWith("api/caja/local/") ||
                url.StartsWith("api/inventario/") || url.StartsWith("api/point/")))
            throw new InvalidOperationException("Esta operación requiere conexión. El turno y las ventas locales se conservan.");
        // Only non-GET requests whose path passes EsOperacionRestauranteLocal are offered to the
        // restaurant handler.
        if (method != HttpMethod.Get && Sesion != null && _local != null && EsOperacionRestauranteLocal(url))
        {
            if (SesionLocal || _local.RestaurantePreparado(Sesion))
            {
                var localRestaurante = await _local.RestauranteLocal(url, body == null ? null : JsonSerializer.Serialize(body, Json), method.Method, Sesion);
                if (localRestaurante != null)
                {
                    var t = JsonSerializer.Deserialize<T>(localRestaurante, Json)!;
                    // The sync is started and not awaited, so the caller gets the local result at
                    // once. Connection and cancellation failures are recorded inside the sync
                    // method.
                    _ = SincronizarRestauranteEnSegundoPlano();
                    return t;
                }
            }
        }
        // Any write still unanswered at this point throws while offline with a session, rather
        // than attempting the network.
        if (Sesion != null && SinConexion)
            throw new InvalidOperationException("Esta operación requiere conexión. Las mesas, cuentas y ventas locales permanecen guardadas.");
        // Capabilities are invalidated here and again in the finally block, so they are cleared
        // even when the request throws.
        InvalidarCapacidades();
        // AntesMutacion is awaited before the content is built and runs for every network write,
        // with Sesion passed even when it is null.
        if (_local != null) await _local.AntesMutacion(url, Sesion);
        var content = body == null ? null : JsonContent.Create(body, options: Json);
        using var request = new HttpRequestMessage(method, RutaCatalogo(url)) { Content = content };
        try
        {
            using var resp = await _http.SendAsync(request, ct);
            // notifyErrors keeps its default of true, so write failures below 500, other than 408
            // and 429, can show a toast.
            return await ReadAsync<T>(resp, ct);
        }
        finally
        {
            InvalidarCapacidades();
        }
    }

    /// <summary>
    /// The read twin of SendAsync. Local cash reads come first while a local operation is active
    /// or cash is pending, then restaurant reads while the restaurant runs locally; a local
    /// handler that returns null lets the read reach the network. A restaurant read that cannot
    /// reach the server on a prepared device gives the connection up at once and is answered from
    /// the device.
    /// </summary>
    async Task<T> GetAsync<T>(string url, CancellationToken ct = default, bool notifyErrors = true)
    {
        if (Sesion != null && _local != null)
        {
            // Unlike SendAsync, there is no route filter here: while a local operation is active
            // or cash is pending, every GET asks the cash handler first.
            if (OperacionLocalActiva || CajaPendiente)
            {
                var local = await _local.CajaLocal(url, null, "GET", Sesion);
                if (local != null) return JsonSerializer.Deserialize<T>(local, Json)!;
            }
            // The pattern match also requires a non-null reply; a null reply lets the read
            // continue to the network.
            if (RestauranteEnModoLocal && EsLecturaRestauranteLocal(url)
                && await _local.RestauranteLocal(url, null, "GET", Sesion) is { } localRestaurante)
                return JsonSerializer.Deserialize<T>(localRestaurante, Json)!;
        }
        try
        {
            using var resp = await _http.GetAsync(RutaCatalogo(url), ct);
            return await ReadAsync<T>(resp, ct, notifyErrors);
        }
        catch (HttpRequestException) when (_local != null && RestauranteLocalDisponible && EsLecturaRestauranteLocal(url))
        {
            // The exception filter limits this fallback to device-read URLs on a device with the
            // restaurant available. The failure is recorded before asking the local handler.
            RegistrarFalloConexionLocal();
            var local = await _local.RestauranteLocal(url, null, "GET", Sesion!);
            // With no local answer, the bare throw rethrows the original HttpRequestException.
            if (local == null) throw;
            return JsonSerializer.Deserialize<T>(local, Json)!;
        }
    }

    async Task SincronizarRestauranteEnSegundoPlano()
    {
        // Does nothing during a local operation, without a session or without a local handler.
        if (OperacionLocalActiva || Sesion == null || _local == null) return;
        try
        {
            // HttpRequestException and TaskCanceledException are recorded as sync failures. Any
            // other exception faults the returned task.
            await SincronizarRestauranteLocal();
        }
        catch (HttpRequestException)
        {
            RegistrarFalloSincronizacion();
        }
        catch (TaskCanceledException)
        {
            RegistrarFalloSincronizacion();
        }
    }

    static bool EsOperacionRestauranteLocal(string url)
    {
        // Parsing against a dummy host drops the query string and the trailing slash. For example,
        // "api/restaurante/comandas/?x=1" yields "/api/restaurante/comandas".
        var ruta = new Uri("https://local/" + url).AbsolutePath.TrimEnd('/');
        // Product modifier paths count as restaurant writes and are checked before the restaurant
        // prefix test.
        if (ruta.StartsWith("/api/catalogos/productos/", StringComparison.OrdinalIgnoreCase)
            && ruta.EndsWith("/modificadores", StringComparison.OrdinalIgnoreCase))
            return true;
        // These tests use the raw URL and ignore case. They exclude "/local/" routes and the QR
        // ordering routes.
        if (!url.StartsWith("api/restaurante/", StringComparison.OrdinalIgnoreCase) || url.Contains("/local/", StringComparison.OrdinalIgnoreCase) || url.Contains("pedidos-mesa-qr", StringComparison.OrdinalIgnoreCase) || url.Contains("/qr-", StringComparison.OrdinalIgnoreCase)) return false;
        if (ruta is "/api/restaurante/mesas/abrir" or "/api/restaurante/comandas") return true;
        var p = ruta.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // The segment comparisons below are ordinal and case-sensitive. The path must have 5 to 7
        // segments with a comanda GUID at p[3].
        if (p.Length is < 5 or > 7 || p[0] != "api" || p[1] != "restaurante" || p[2] != "comandas" || !Guid.TryParse(p[3], out _)) return false;
        // Example: "api/restaurante/comandas/{guid}/cobrar" splits into 5 segments with p[4] =
        // "cobrar", so it returns true.
        if (p.Length == 5) return p[4] is "productos" or "comensales" or "unir-mesas" or "separar-mesas" or "trasladar-mesa" or "cocina" or "cobrar" or "liberar-mesa";
        if (p.Length == 6 && p[4] == "productos" && p[5] == "nuevo-con-iva") return true;
        // Seven segments must be productos/{guid}/ followed by cancelar, estado or comensal.
        return p.Length == 7 && p[4] == "productos" && Guid.TryParse(p[5], out _)
            && p[6] is "cancelar" or "estado" or "comensal";
    }

    /// <summary>
    /// The three fixed routes are exact, case-sensitive comparisons, so a URL with a query string
    /// does not match them. Any "api/caja/corte/" path matches, ignoring case.
    /// </summary>
    static bool EsOperacionCajaLocal(string url) =>
        url is "api/caja/abrir" or "api/caja/movimiento" or "api/caja/cerrar" ||
        url.StartsWith("api/caja/corte/", StringComparison.OrdinalIgnoreCase);

    static bool EsLecturaRestauranteLocal(string url)
    {
        // Fixed paths are compared exactly and case-sensitively, while the prefix tests ignore
        // case. Because the path is trimmed, "/api/restaurante/mesas/" also matches.
        var ruta = new Uri("https://local/" + url).AbsolutePath.TrimEnd('/');
        return ruta is "/api/perfil-empresa"
            or "/api/restaurante/areas" or "/api/restaurante/mesas"
            or "/api/restaurante/comandas" or "/api/restaurante/zonas-cocina"
            or "/api/restaurante/productos" or "/api/restaurante/productos/categorias"
            || (ruta.StartsWith("/api/catalogos/productos/", StringComparison.OrdinalIgnoreCase) && ruta.EndsWith("/modificadores", StringComparison.OrdinalIgnoreCase))
            || ruta.StartsWith("/api/restaurante/comandas/", StringComparison.OrdinalIgnoreCase)
            || ruta.StartsWith("/api/restaurante/seguimiento-cocina/", StringComparison.OrdinalIgnoreCase)
            || ruta.StartsWith("/api/restaurante/zonas-cocina/", StringComparison.OrdinalIgnoreCase)
            || ruta.StartsWith("/api/restaurante/cocina", StringComparison.OrdinalIgnoreCase)
            || ruta.StartsWith("/api/restaurante/entregas", StringComparison.OrdinalIgnoreCase)
            || ruta.StartsWith("/api/estructura/sucursales", StringComparison.OrdinalIgnoreCase)
            || ruta.StartsWith("/api/estructura/cajas", StringComparison.OrdinalIgnoreCase);
    }

    async Task<T> ReadAsync<T>(HttpResponseMessage resp, CancellationToken ct, bool notifyErrors = true)
    {
        // The body is read before the status is checked, so error bodies are available for
        // parsing.
        var json = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
        {
            // A 401 clears the session only when it is not a local session.
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized && Sesion is not null && !SesionLocal)
                LimpiarSesion();
            // Defaults before parsing: code "HTTP_<status>" such as "HTTP_404", and as message the
            // raw body or a generic text. An empty 404 gets its own message.
            var errorCode = $"HTTP_{(int)resp.StatusCode}";
            string? module = null;
            var message = !string.IsNullOrWhiteSpace(json)
                ? json
                : $"La API respondió {(int)resp.StatusCode} ({resp.ReasonPhrase ?? "sin detalle"}) sin explicar el error.";
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound && string.IsNullOrWhiteSpace(json))
                message = "La API no reconoce esta operación. Publica la versión actualizada de la API e inténtalo de nuevo.";
            try
            {
                // An empty or non-JSON body throws here, and the empty catch keeps the defaults. A
                // non-string "error" also throws from GetString, which skips the remaining fields.
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("error", out var e)) errorCode = e.GetString() ?? errorCode;
                if (doc.RootElement.TryGetProperty("modulo", out var m) && m.ValueKind == JsonValueKind.String) module = m.GetString();
                // The message is taken from "mensaje", then "detail", then "title", using the
                // first one that is not blank.
                if (doc.RootElement.TryGetProperty("mensaje", out var mensaje) && !string.IsNullOrWhiteSpace(mensaje.GetString())) message = mensaje.GetString()!;
                else if (doc.RootElement.TryGetProperty("detail", out var detail) && !string.IsNullOrWhiteSpace(detail.GetString())) message = detail.GetString()!;
                else if (doc.RootElement.TryGetProperty("title", out var title) && !string.IsNullOrWhiteSpace(title.GetString())) message = title.GetString()!;
            }
            catch { }
            if (errorCode is "MODULO_NO_CONTRATADO" or "LICENCIA_VENCIDA") // el plan ha cambiado: la capacidad cacheada ya no es válida
            {
                InvalidarCapacidades();
                var ruta = resp.RequestMessage?.RequestUri?.AbsolutePath ?? "";
                // When the reply names no module, it is inferred from the request path. For
                // example, "/api/iq/analisis" gives "PRITERIA_IQ".
                module ??= ruta.StartsWith("/api/cfdi", StringComparison.OrdinalIgnoreCase) ? "FACTURACION"
                    : ruta.StartsWith("/api/iq", StringComparison.OrdinalIgnoreCase) ? "PRITERIA_IQ"
                    : ruta.StartsWith("/api/planeacion", StringComparison.OrdinalIgnoreCase) ? "PLANEACION"
                    : null;
                // The expired flag is true only for LICENCIA_VENCIDA. module may remain null for
                // paths outside the three listed prefixes.
                RestriccionPlan?.Invoke(new AvisoRestriccionPlan(errorCode, message, errorCode == "LICENCIA_VENCIDA", module));
            }
            if (notifyErrors && DebeNotificarError((int)resp.StatusCode, errorCode))
                _toasts?.Error(message, "No se pudo completar la operación");
            // Every failure status ends in ApiError, whether or not it was toasted.
            throw new ApiError((int)resp.StatusCode, errorCode, message);
        }
        // For bool, success returns true without parsing the body. EliminarProducto relies on
        // this.
        if (typeof(T) == typeof(bool)) return (T)(object)true;
        // An empty success body yields default, which is null for reference types.
        return string.IsNullOrWhiteSpace(json) ? default! : JsonSerializer.Deserialize<T>(json, Json)!;
    }

    /// <summary>
    /// Statuses 408, 429 and 500 or above are not toasted, but they are still thrown. Example: 422
    /// shows a toast and 503 does not. code is not consulted.
    /// </summary>
    static bool DebeNotificarError(int statusCode, string code) =>
        statusCode is not (408 or 429) && statusCode < 500;

    public Task<List<BuscarProducto>> BuscarProductos(string q, CancellationToken ct = default)
        => GetAsync<List<BuscarProducto>>("api/pos/buscar?q=" + Uri.EscapeDataString(q), ct);

    public Task<List<Producto>> GetProductosFavoritos(CancellationToken ct = default)
        => GetAsync<List<Producto>>("api/catalogos/productos/favoritos", ct);

    public Task<Ticket> Cobrar(CobrarVentaRequest req, CancellationToken ct = default)
        => SendAsync<Ticket>(HttpMethod.Post, "api/pos/cobrar", req, ct);

    public Task<Ticket> Ticket(Guid ventaId, CancellationToken ct = default)
        => GetAsync<Ticket>($"api/pos/{ventaId}/ticket", ct);

    public Task<object> EnviarTicketPorCorreo(string email, Ticket ticket, CancellationToken ct = default)
        => SendAsync<object>(HttpMethod.Post, "api/pos/ticket/enviar-correo", new { Email = email, Ticket = ticket }, ct);

    public Task<object> Suspender(CobrarVentaRequest req, CancellationToken ct = default)
        => SendAsync<object>(HttpMethod.Post, "api/pos/suspend", req, ct);

    public async Task<List<Suspensa>> GetSuspensas(Guid cajaId, CancellationToken ct = default)
    {
        var l = await GetAsync<List<Dictionary<string, JsonElement>>>($"api/pos/suspendidas/{cajaId}", ct);
        // Missing keys fall back to Guid.Empty, "" and 0. A key that is present with the wrong
        // JSON kind throws from GetGuid or GetDecimal.
        return l.Select(d => new Suspensa(d.TryGetValue("id", out var i) ? i.GetGuid() : Guid.Empty,
            d.TryGetValue("folio", out var f) ? f.GetString() ?? "" : "",
            d.TryGetValue("total", out var t) ? t.GetDecimal() : 0)).ToList();
    }

    public Task<Ticket> Cancelar(Guid ventaId, string motivo, CancellationToken ct = default)
        => SendAsync<Ticket>(HttpMethod.Post, $"api/pos/{ventaId}/cancelar", new { Motivo = motivo }, ct);

    public Task<List<Sucursal>> GetSucursales(CancellationToken ct = default)
        => GetAsync<List<Sucursal>>("api/estructura/sucursales", ct);

    public Task<List<CajaInfo>> GetCajas(Guid? sucursalId = default, CancellationToken ct = default)
        => GetAsync<List<CajaInfo>>($"api/estructura/cajas{(sucursalId is null ? "" : $"?sucursalId={sucursalId}")}", ct);

    /// <summary>
    /// "api/caja/abrir" is a local cash route, so when CajaLocalDisponible it is offered to the
    /// device handler before the server.
    /// </summary>
    public Task<ResumenCaja> AbrirCaja(Guid cajaId, decimal fondo, string? notas = null, CancellationToken ct = default)
        => SendAsync<ResumenCaja>(HttpMethod.Post, "api/caja/abrir", new { CajaId = cajaId, FondoInicial = fondo, Notas = notas }, ct);

    public Task<ResumenCaja> ResumenCaja(Guid cajaId, CancellationToken ct = default)
        => GetAsync<ResumenCaja>($"api/caja/resumen/{cajaId}", ct);

    /// <summary>
    /// tipo is upper-cased invariantly, so "entrada" is sent as "ENTRADA".
    /// </summary>
    public Task<ResumenCaja> MovimientoCaja(Guid cajaId, string tipo, decimal monto, string nota, CancellationToken ct = default)
        => SendAsync<ResumenCaja>(HttpMethod.Post, "api/caja/movimiento", new { CajaId = cajaId, Tipo = tipo.ToUpperInvariant(), Monto = monto, Nota = nota }, ct);

    public Task<ResumenCaja> CorteCaja(Guid cajaId, CancellationToken ct = default)
        => SendAsync<ResumenCaja>(HttpMethod.Post, $"api/caja/corte/{cajaId}", null, ct);

    public async Task<CierreDiario> CerrarCaja(Guid cajaId, decimal efectivoContado, string? notas = null, CancellationToken ct = default)
    {
        // CajaPreparada is evaluated before the close is sent.
        var cierreLocal = Sesion != null && _local?.CajaPreparada(Sesion) == true;
        var resultado = await SendAsync<CierreDiario>(HttpMethod.Post, "api/caja/cerrar", new { CajaId = cajaId, EfectivoContado = efectivoContado, Notas = notas }, ct);
        // The shift is finalized only after a successful close that was not prepared locally and
        // has no cash pending. If SendAsync throws, this step is skipped.
        if (!cierreLocal && _local != null && Sesion != null && !_local.CajaPendiente(Sesion))
            await _local.FinalizarTurno(Sesion);
        return resultado;
    }

    /// <summary>
    /// categoriaId is always sent, empty when null. The booleans are lower-cased because
    /// bool.ToString gives "True", so the query reads "ventaAlPublico=true".
    /// </summary>
    public Task<PagedResult<Producto>> GetProductos(string? q = null, int page = 1, int pageSize = 50,
        CancellationToken ct = default, Guid? filtroCategoria = null, bool? filtroVentaAlPublico = null, bool? filtroActivo = null)
        => GetAsync<PagedResult<Producto>>(
            $"api/catalogos/productos?q={Uri.EscapeDataString(q ?? "")}&page={page}&pageSize={pageSize}" +
            $"&categoriaId={filtroCategoria}" +
            (filtroVentaAlPublico is null ? "" : $"&ventaAlPublico={filtroVentaAlPublico.ToString()!.ToLowerInvariant()}") +
            (filtroActivo is null ? "" : $"&activo={filtroActivo.ToString()!.ToLowerInvariant()}"), ct);

    public Task<Producto> GetProducto(Guid id, CancellationToken ct = default)
        => GetAsync<Producto>($"api/catalogos/productos/{id}", ct);

    public Task<Producto> CrearProducto(ProductoUpsert req, CancellationToken ct = default)
        => SendAsync<Producto>(HttpMethod.Post, "api/catalogos/productos", req, ct);

    public Task<Producto> EditarProducto(Guid id, ProductoUpsert req, CancellationToken ct = default)
        => SendAsync<Producto>(HttpMethod.Put, $"api/catalogos/productos/{id}", req, ct);

    /// <summary>
    /// The bool type argument makes ReadAsync return true without reading a body.
    /// </summary>
    public Task EliminarProducto(Guid id, CancellationToken ct = default)
        => SendAsync<bool>(HttpMethod.Delete, $"api/catalogos/productos/{id}", null, ct);

    public Task<FusionarProductosResponse> FusionarProductos(Guid principalId, Guid duplicadoId, CancellationToken ct = default)
        => SendAsync<FusionarProductosResponse>(HttpMethod.Post, "api/catalogos/productos/fusionar",
            new FusionarProductosRequest(principalId, duplicadoId), ct);

    /// <summary>
    /// These catalog URLs go through RutaCatalogo, so on a ParaCatalogosEmpresa instance they hit
    /// the platform company route.
    /// </summary>
    public Task<List<SimpleCatalogo>> GetCategorias(CancellationToken ct = default) => GetAsync<List<SimpleCatalogo>>("api/catalogos/categorias", ct);
    public Task<List<SimpleCatalogo>> GetMarcas(CancellationToken ct = default) => GetAsync<List<SimpleCatalogo>>("api/catalogos/marcas", ct);
    public Task<List<SimpleCatalogo>> GetUnidades(CancellationToken ct = default) => GetAsync<List<SimpleCatalogo>>("api/catalogos/unidades", ct);
    public Task<SimpleCatalogo> CrearCategoria(SimpleCatalogoUpsert req, CancellationToken ct = default) => SendAsync<SimpleCatalogo>(HttpMethod.Post, "api/catalogos/categorias", req, ct);
    public Task<SimpleCatalogo> CrearMarca(SimpleCatalogoUpsert req, CancellationToken ct = default) => SendAsync<SimpleCatalogo>(HttpMethod.Post, "api/catalogos/marcas", req, ct);
    public Task<SimpleCatalogo> CrearUnidad(SimpleCatalogoUpsert req, CancellationToken ct = default) => SendAsync<SimpleCatalogo>(HttpMethod.Post, "api/catalogos/unidades", req, ct);

    public Task<List<Cliente>> GetClientes(string? q = null, CancellationToken ct = default)
        => GetAsync<List<Cliente>>("api/catalogos/clientes?q=" + Uri.EscapeDataString(q ?? ""), ct);

    /// <summary>
    /// The same POST route is used whether id is null or set, and Activo is always sent as true.
    /// </summary>
    public Task<Cliente> GuardarCliente(Guid? id, string nombre, string? rfc, string? email,
        string? regimenFiscal, string? codigoPostalFiscal, string? usoCfdi, string? formaPagoSat, string? metodoPagoSat,
        CancellationToken ct = default)
        => SendAsync<Cliente>(HttpMethod.Post, "api/catalogos/clientes", new
        {
            Id = id, Nombre = nombre, Rfc = rfc, Email = email, RegimenFiscal = regimenFiscal, CodigoPostalFiscal = codigoPostalFiscal,
            UsoCfdi = usoCfdi, FormaPagoSat = formaPagoSat, MetodoPagoSat = metodoPagoSat, Activo = true
        }, ct);

    public Task<List<Proveedor>> GetProveedores(string? q = null, CancellationToken ct = default)
        => GetAsync<List<Proveedor>>("api/catalogos/proveedores?q=" + Uri.EscapeDataString(q ?? ""), ct);

    public Task<List<VentaResumen>> GetHistorialVentas(CancellationToken ct = default)
        => GetAsync<List<VentaResumen>>("api/reportes/ventas/historial", ct);

    /// <summary>
    /// Both bounds are converted to UTC before "O" formatting, unlike GetHistorialPagina, which
    /// formats them as given. No token is accepted, so GetAsync uses default.
    /// </summary>
    public Task<List<VentaResumen>> GetHistorialVentasPeriodo(DateTime desde, DateTime hasta)
        => GetAsync<List<VentaResumen>>(
            "api/reportes/ventas/historial?desde=" + Uri.EscapeDataString(desde.ToUniversalTime().ToString("O")) +
            "&hasta=" + Uri.EscapeDataString(hasta.ToUniversalTime().ToString("O")));
}
