/*
 * Wraps the API's CFDI download, finance, formula, planning, supply, company-profile and
 * restaurant endpoints as typed calls through the shared GetAsync and SendAsync helpers. It also
 * manages the device's offline mode. Offline status combines three things: the SesionLocal flag
 * the user turns on, the flags reported by the local store, and a consecutive-failure counter that
 * stops at 3. Restaurant accounts kept on the device are uploaded, compared and confirmed against
 * the server, with background upload and comparison serialized through the
 * sincronizacionRestaurante semaphore. After each state change, SesionCambio is raised so
 * listeners can refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using SelneVik.Contracts.Offline;
using SelneVik.Shared.Dto;

namespace SelneVik.Shared.Clients;

/// <summary>
/// Cliente HTTP del lado del frontend hacia la API. Centraliza las llamadas (catálogos, cobro,
/// cancelación, reportes) para que las páginas Blazor no construyan URLs ni manejen respuestas a mano.
/// </summary>
public sealed partial class PosApiClient
{
    /// <summary>
    /// Returns the downloaded file as name, media type and Base64 text, so the caller receives it
    /// as plain strings instead of a stream.
    /// </summary>
    public async Task<SelneVik.Contracts.Facturacion.ArchivoCfdi> DescargarCfdi(Guid id, string formato, CancellationToken ct = default)
    {
        // Only formato needs escaping here; a Guid formats to letters, digits and hyphens.
        using var response = await _http.GetAsync(
            $"api/cfdi/{id}/archivo?formato={Uri.EscapeDataString(formato)}", ct);
        if (!response.IsSuccessStatusCode)
        {
            // The failed response is handed to ReadAsync first, so whatever error handling it
            // applies to a server reply runs before anything else. The generic exception is thrown
            // only if ReadAsync returns normally.
            await ReadAsync<object>(response, ct);
            throw new InvalidOperationException("No se pudo descargar el CFDI.");
        }

        var contenido = await response.Content.ReadAsByteArrayAsync(ct);
        // The file name comes from the RFC 5987 FileNameStar if present, then from the plain
        // FileName with surrounding quotes trimmed. If neither exists it falls back to, for
        // example, "CFDI-{id}.pdf" when formato is "pdf".
        var nombre = response.Content.Headers.ContentDisposition?.FileNameStar
                     ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"') ?? $"CFDI-{id}.{formato}";
        // The media type falls back to application/octet-stream when the response declares no
        // Content-Type.
        return new SelneVik.Contracts.Facturacion.ArchivoCfdi(
            nombre,
            response.Content.Headers.ContentType?.MediaType ?? "application/octet-stream",
            Convert.ToBase64String(contenido));
    }
    public Task<List<CategoriaGastoDto>> GetCategoriasGasto(CancellationToken ct = default) => GetAsync<List<CategoriaGastoDto>>("api/finanzas/categorias-gasto", ct);
    /// <summary>
    /// The same POST carries the optional Id, and Activa defaults to true when the caller omits it.
    /// </summary>
    public Task<CategoriaGastoDto> GuardarCategoriaGasto(Guid? id, string nombre, bool activa = true) =>
        SendAsync<CategoriaGastoDto>(HttpMethod.Post, "api/finanzas/categorias-gasto", new { Id = id, Nombre = nombre, Activa = activa });
    public Task EliminarCategoriaGasto(Guid id) => SendAsync<JsonElement>(HttpMethod.Delete, $"api/finanzas/categorias-gasto/{id}");
    /// <summary>
    /// A null argument formats to an empty string inside the interpolation, so omitted filters are
    /// still sent as empty parameters, such as "desde=&amp;hasta=&amp;sucursalId=".
    /// </summary>
    public Task<ReporteFlujoDto> GetReporteFlujo(DateOnly? desde = null, DateOnly? hasta = null, Guid? sucursalId = null) =>
        GetAsync<ReporteFlujoDto>($"api/finanzas/flujo?desde={desde:yyyy-MM-dd}&hasta={hasta:yyyy-MM-dd}&sucursalId={sucursalId}");

    /// <summary>
    /// The round-trip "O" format keeps the time, fractional seconds and DateTime kind. The value is
    /// escaped because it contains ':' and may contain '+'.
    /// </summary>
    public Task<ReporteGestionDto> GetReporteGestion(DateTime desdeUtc, DateTime hastaUtc) =>
        GetAsync<ReporteGestionDto>("api/finanzas/gestion?desde=" + Uri.EscapeDataString(desdeUtc.ToString("O")) + "&hasta=" + Uri.EscapeDataString(hastaUtc.ToString("O")));

    public Task<ReporteFinancieroGerencialDto> GetReporteFinancieroGerencial(
        DateTime desdeUtc, DateTime hastaUtc, Guid? sucursalId = null, CancellationToken ct = default)
    {
        // Unlike GetReporteFlujo, this method appends sucursalId only when it has a value, and it
        // forwards the cancellation token.
        var consulta = "desde=" + Uri.EscapeDataString(desdeUtc.ToString("O")) +
                       "&hasta=" + Uri.EscapeDataString(hastaUtc.ToString("O"));
        if (sucursalId.HasValue)
            consulta += "&sucursalId=" + sucursalId.Value;
        return GetAsync<ReporteFinancieroGerencialDto>("api/finanzas/gerencial?" + consulta, ct);
    }

    /// <summary>
    /// The branch filter is appended only when present. This overload takes no cancellation token.
    /// </summary>
    public Task<List<GastoOperativoDto>> GetGastos(DateTime desdeUtc, DateTime hastaUtc, Guid? sucursalId) =>
        GetAsync<List<GastoOperativoDto>>("api/finanzas/gastos?desde=" + Uri.EscapeDataString(desdeUtc.ToString("O")) + "&hasta=" + Uri.EscapeDataString(hastaUtc.ToString("O")) + (sucursalId.HasValue ? "&sucursalId=" + sucursalId : ""));

    /// <summary>
    /// An anonymous object is posted, so the JSON field names are these property names as shaped by
    /// the shared serializer options.
    /// </summary>
    public Task CrearGasto(Guid sucursalId, DateTime fechaUtc, string categoria, string concepto, decimal importe, string formaPago, string? referencia, bool pagado) =>
        SendAsync<JsonElement>(HttpMethod.Post, "api/finanzas/gastos", new
        {
            SucursalId = sucursalId,
            Fecha = fechaUtc,
            Categoria = categoria,
            Concepto = concepto,
            Importe = importe,
            FormaPago = formaPago,
            Referencia = referencia,
            Pagado = pagado
        });
    public Task<CatalogosFormulas> GetCatalogosFormulas() => GetAsync<CatalogosFormulas>("api/formulas/catalogos");
    public Task<List<SelneVik.Contracts.Planeacion.FichaDto>> GetFormulas(Guid almacen) => GetAsync<List<SelneVik.Contracts.Planeacion.FichaDto>>($"api/formulas/{almacen}");

    public Task GuardarFormula(Guid almacen, SelneVik.Contracts.Planeacion.FichaDto ficha) =>
        SendAsync<object>(HttpMethod.Post, $"api/formulas/{almacen}", ficha);
    public event Action? CajaLocalGuardada;
    /// <summary>El usuario decidió operar solo mientras dura la sesión actual.</summary>
    public bool SesionLocal { get; private set; }

    /// <summary>Tres intentos recientes sin respuesta confirman que se perdió la conexión.</summary>
    public bool RestauranteSinConexionConfirmada => RestauranteEnModoLocal || fallosSincronizacionConsecutivos >= 3;

    /// <summary>
    /// Each of these checks requires both a session and a local store. The "== true" comparison
    /// turns the null produced by a missing store into false.
    /// </summary>
    public bool RestauranteLocalDisponible => Sesion != null && _local?.RestaurantePreparado(Sesion) == true;
    public bool PosLocalDisponible => Sesion != null && _local?.PosPreparado(Sesion) == true;
    public bool SinConexion => _local?.SinConexion == true;
    public bool RestaurantePendiente => Sesion != null && _local?.RestaurantePendiente(Sesion) == true;
    public bool CajaPendiente => Sesion != null && _local?.CajaPendiente(Sesion) == true;
    /// <summary>
    /// Returns an empty list when there is no session, and also when the store is missing or yields
    /// null.
    /// </summary>
    public List<CajaLocalOperacion> OperacionesCajaPendientes =>
        Sesion != null ? _local?.OperacionesCajaPendientes(Sesion) ?? [] : [];
    public List<string> AvisosCajaLocales =>
        Sesion != null ? _local?.AvisosCaja(Sesion) ?? [] : [];
    public bool CajaLocalDisponible => Sesion != null && _local?.CajaPreparada(Sesion) == true;

    /// <summary>
    /// Returns an empty list without a session or a store, so callers can enumerate the result
    /// without null checks.
    /// </summary>
    public List<CuentaRestauranteLocal> CuentasParaCotejo() => Sesion == null ? [] :
        _local?.CuentasRestaurantePendientes(Sesion) ?? [];
    /// <summary>
    /// Waits for the semaphore rather than giving up, so a reviewer's comparison queues behind an
    /// upload in progress instead of being skipped. The semaphore is released in finally, even when
    /// the comparison throws.
    /// </summary>
    public async Task<ResultadoCotejo> CotejarRestaurante(CuentaRestauranteLocal cuenta, string folio, bool confirmar, string? resolucion = null)
    {
        await sincronizacionRestaurante.WaitAsync();
        try { return await CotejarRestauranteInterno(cuenta, folio, confirmar, resolucion); }
        finally { sincronizacionRestaurante.Release(); }
    }
    async Task<ResultadoCotejo> CotejarRestauranteInterno(CuentaRestauranteLocal cuenta, string folio, bool confirmar, string? resolucion)
    {
        // Refuses to run while the user has chosen a local-only session, because the server has to
        // check the comparison.
        if (_local is null || Sesion is null || SesionLocal)
            throw new InvalidOperationException("Inicia sesión con internet y con el usuario que registró la cuenta.");
        var json = await SendAsync<JsonElement>(HttpMethod.Post, "api/restaurante/local/cotejar",
            new CotejoRestauranteRequest(cuenta, folio, confirmar, resolucion));
        // The raw reply text is kept so the same JSON can be turned into the result and later
        // stored as the confirmation.
        var resultado = JsonSerializer.Deserialize<ResultadoCotejo>(json.GetRawText(), Json)!;
        // The device is changed only when the caller asked to confirm and the server allows it.
        // Otherwise the call just reports the comparison.
        if (confirmar && resultado.PuedeConfirmar)
        {
            // Reads the account back from the store. If it has disappeared, or its UltimoCambio
            // differs from the copy that was compared, it was edited on the device in the
            // meantime, and confirming would attach the server result to a different state.
            var actual = _local.CuentasRestaurantePendientes(Sesion!)
                .SingleOrDefault(c => c.Cuenta.Id == cuenta.Cuenta.Id);
            if (actual is null || actual.UltimoCambio != cuenta.UltimoCambio)
                throw new InvalidOperationException("La cuenta cambió en el equipo. Actualiza la lista y vuelve a cotejar.");
            await _local.ConfirmarRestaurante(Sesion!, actual, json.GetRawText());
            SesionCambio?.Invoke();
        }
        return resultado;
    }
    public List<string> AvisosRestauranteLocales => Sesion == null ? [] :
        _local?.AvisosRestaurante(Sesion) ?? [];
    /// <summary>Cuentas locales que todavía no registran su cobro.</summary>
    public int CuentasRestauranteSinCobroPorEnviar => Sesion == null ? 0 :
        _local?.CuentasRestaurantePendientes(Sesion).Count(x => x.Venta is null) ?? 0;
    public bool PermiteLocal => _local is not null;
    /// <summary>
    /// Equals OperacionLocalActiva plus the condition that the restaurant was prepared on this
    /// device. OperacionLocalActiva alone does not require that preparation.
    /// </summary>
    public bool RestauranteEnModoLocal => RestauranteLocalDisponible &&
        (SesionLocal || CajaPendiente || _local?.SinConexion == true
         || fallosSincronizacionConsecutivos >= 3);
    public bool OperacionLocalActiva =>
        SesionLocal || CajaPendiente || _local?.SinConexion == true
        || fallosSincronizacionConsecutivos >= 3;
    /// <summary>Hay ajustes guardados en el equipo aún sin aprobación.</summary>
    public bool AjustesSinAprobacionLocal => Sesion != null && _local?.AjustesSinAprobacion(Sesion) == true;
    /// <summary>
    /// Resets the failure counter. It ends a local-only session and raises SesionCambio only if
    /// such a session was active.
    /// </summary>
    public void RegistrarSincronizacionExitosa()
    {
        fallosSincronizacionConsecutivos = 0;
        if (SesionLocal) { SesionLocal = false; SesionCambio?.Invoke(); }
    }

    /// <summary>Acumula un intento fallido, hasta un máximo de tres.</summary>
    public void RegistrarFalloSincronizacion()
        => fallosSincronizacionConsecutivos = Math.Min(3, fallosSincronizacionConsecutivos + 1);
    /// <summary>Da por perdida la conexión de inmediato.</summary>
    void RegistrarFalloConexionLocal()
    {
        // Jumps straight to the cap of 3, so OperacionLocalActiva and
        // RestauranteSinConexionConfirmada turn true without waiting for three separate failures.
        fallosSincronizacionConsecutivos = 3;
        SesionCambio?.Invoke();
    }
    public void ActivarRestauranteLocal()
    {
        // Local-only mode is allowed only after the restaurant snapshot has been stored on this
        // device.
        if (!RestauranteLocalDisponible)
            throw new InvalidOperationException("Prepara Restaurante con internet en este equipo antes de usarlo sin conexión.");
        SesionLocal = true;
        SesionCambio?.Invoke();
    }

    /// <summary>
    /// Returns silently when there is no store or session, or when local operation is already
    /// active, so the stored restaurant snapshot is refreshed only while working online.
    /// </summary>
    public async Task PrepararRestauranteLocal(Guid caja)
    {
        if (_local is null || Sesion is null || OperacionLocalActiva) return;
        var snapshot = await SendAsync<PosSnapshot>(HttpMethod.Post, $"api/restaurante/local/preparar/{caja}");
        await _local.GuardarRestaurante(Sesion, snapshot);
    }
    /// <summary>
    /// Un solo lector drena la cola. El intervalo, un cobro y el botón manual pueden
    /// coincidir; el salto no es fallo real si ya hay subida en curso.
    /// </summary>
    public async Task SincronizarRestauranteLocal(
        bool reintentarConflictos = false,
        Guid? snapshotId = null)
    {
        // WaitAsync(0) returns false at once if another run holds the semaphore. This call then
        // returns as if it had finished, and does not count as a failure.
        if (!await sincronizacionRestaurante.WaitAsync(0)) return;
        try { await SincronizarRestauranteInterno(reintentarConflictos, snapshotId); }
        finally { sincronizacionRestaurante.Release(); }
    }
    /// <summary>
    /// Uploads the device's pending accounts, oldest change first. Accounts in conflict are sent
    /// again only when reintentarConflictos is set, and snapshotId limits the run to the accounts of
    /// one preparation. A refusal of the account itself (400, 409, 422), or a reply that does not
    /// match the local ticket, leaves it in conflict and the run goes on; any other failure stops
    /// the run and reaches the caller. A reply from the server ends the failure count.
    /// </summary>
    async Task SincronizarRestauranteInterno(bool reintentarConflictos, Guid? snapshotId)
    {
        // Sesion is captured once so every step of the run uses the same session, even if the
        // property changes during an await.
        var sesion = Sesion;
        if (_local is null || sesion is null) return;
        var respondio = false;
        foreach (var cuenta in _local.CuentasRestaurantePendientes(sesion))
        {
            // && binds tighter than ||. An account is skipped if it is in conflict and retrying
            // was not requested, or if a snapshotId filter is set and the account belongs to a
            // different snapshot.
            if (cuenta.EstadoSincronizacion == "CONFLICTO" && !reintentarConflictos
                || snapshotId is { } snapshot && cuenta.SnapshotId != snapshot) continue;
            JsonElement json;
            // Only 400, 409 and 422 are caught. Any other error leaves the loop and reaches the
            // caller, and the failure counter is not reset.
            try { json = await SendAsync<JsonElement>(HttpMethod.Post, "api/restaurante/local/sincronizar", cuenta); }
            catch (ApiError ex) when (ex.StatusCode is 400 or 409 or 422)
            {
                // A refusal still proves the server answered, so it counts toward resetting the
                // failure counter.
                respondio = true;
                await _local.ErrorRestaurante(sesion, cuenta, ex.Message);
                continue;
            }
            respondio = true;
            // InvalidOperationException from the store marks that single account as an error, and
            // the loop moves on to the next one.
            try { await _local.ConfirmarRestaurante(sesion, cuenta, json.GetRawText()); }
            catch (InvalidOperationException ex) { await _local.ErrorRestaurante(sesion, cuenta, ex.Message); }
        }
        // When nothing was sent, because the queue was empty or every account was skipped, the
        // counter and the session are left as they were.
        if (!respondio) return;
        RegistrarSincronizacionExitosa();
        SesionCambio?.Invoke();
    }
    /// <summary>
    /// Sincroniza una sola cuenta escogida por el revisor.
    /// </summary>
    public async Task SubirCuentaRestaurante(CuentaRestauranteLocal cuenta)
    {
        // Runs outside the sincronizacionRestaurante semaphore, and it refuses local-only sessions
        // just as the comparison does.
        if (_local is null || Sesion is null || SesionLocal)
            throw new InvalidOperationException("Inicia sesión con internet y con el usuario que registró la cuenta.");
        var json = await SendAsync<JsonElement>(HttpMethod.Post, "api/restaurante/local/sincronizar", cuenta);
        // The staleness check runs only after the server has already received the account. On a
        // mismatch the exception is thrown before ConfirmarRestaurante, so the local copy is not
        // marked as confirmed.
        var actual = _local.CuentasRestaurantePendientes(Sesion)
            .SingleOrDefault(c => c.Cuenta.Id == cuenta.Cuenta.Id);
        if (actual is null || actual.UltimoCambio != cuenta.UltimoCambio)
            throw new InvalidOperationException("La cuenta cambió en el equipo. Actualiza la lista y vuelve a intentarlo.");
        await _local.ConfirmarRestaurante(Sesion, actual, json.GetRawText());
        SesionCambio?.Invoke();
    }
    /// <summary>Elimina la cuenta guardada en el equipo para resolver el conflicto.</summary>
    public async Task EliminarCuentaRestaurante(CuentaRestauranteLocal cuenta)
    {
        // Needs a session that started online. What is removed from the device is decided by the
        // store.
        if (_local is null || Sesion is null || SesionLocal)
            throw new InvalidOperationException("Inicia sesión con internet para resolver el conflicto.");
        await _local.EliminarCuentaRestaurante(Sesion, cuenta);
        SesionCambio?.Invoke();
    }
    /// <summary>
    /// Descarta la captura rechazada.
    /// </summary>
    public async Task DescartarCuentaRestaurante(CuentaRestauranteLocal cuenta)
    {
        // Same guard as the elimination above. The difference between discarding and eliminating
        // lies in the store's own methods.
        if (_local is null || Sesion is null || SesionLocal)
            throw new InvalidOperationException("Inicia sesión con internet para resolver el conflicto.");
        await _local.DescartarCuentaRestaurante(Sesion, cuenta);
        SesionCambio?.Invoke();
    }

    /// <summary>
    /// Descarga la foto de la caja y renueva el permiso local del equipo.
    /// </summary>
    public async Task<SelneVik.Contracts.Offline.PosSnapshot> PrepararLocal(Guid caja)
    {
        // Unlike PrepararCajaLocal, this does not check OperacionLocalActiva. The snapshot is
        // returned even when there is no store or session to renew the permission with.
        var snapshot = await SendAsync<SelneVik.Contracts.Offline.PosSnapshot>(HttpMethod.Post, $"api/pos/local/preparar/{caja}");
        if (_local is not null && Sesion is not null)
            await _local.RenovarPermisoLocal(Sesion, snapshot);
        return snapshot;
    }
    /// <summary>
    /// Prepara una caja normal para emitir desde el navegador si pierde conexión después
    /// de haber confirmado su estado y permisos vigentes. No inicia el modo local.
    /// </summary>
    public async Task PrepararCajaLocal(Guid caja)
    {
        // Also skipped while caja operations are still pending. Like the restaurant preparation,
        // it returns without error when skipped.
        if (_local is null || Sesion is null || OperacionLocalActiva || CajaPendiente) return;
        var snapshot = await SendAsync<PosSnapshot>(HttpMethod.Post, $"api/pos/local/preparar/{caja}");
        await _local.GuardarCaja(Sesion, snapshot);
    }
    /// <summary>Envía al servidor una venta guardada sin conexión.</summary>
    public Task<Ticket> SincronizarLocal(VentaLocal venta) =>
        SendAsync<Ticket>(HttpMethod.Post, "api/pos/local/sincronizar", venta);
    /// <summary>Envía al servidor una operación de caja que se capturó sin red.</summary>
    public Task<JsonElement> SincronizarCajaLocal(CajaLocalOperacion operacion) =>
        SendAsync<JsonElement>(HttpMethod.Post, "api/caja/local/sincronizar", operacion);

    /// <summary>
    /// A null empresa produces an empty "empresaId=" parameter rather than leaving the parameter
    /// out.
    /// </summary>
    public Task<SelneVik.Contracts.PerfilEmpresa> PerfilEmpresa(Guid? empresa = null) => GetAsync<SelneVik.Contracts.PerfilEmpresa>($"api/perfil-empresa?empresaId={empresa}");
    public Task GuardarPerfilEmpresa(Guid? empresa, SelneVik.Contracts.PerfilEmpresa req) =>
        SendAsync<object>(HttpMethod.Put, $"api/perfil-empresa?empresaId={empresa}", req);
    public Task GuardarMensajeTicketSucursal(Guid sucursalId, string? mensaje) =>
        SendAsync<object>(HttpMethod.Put, $"api/perfil-empresa/sucursales/{sucursalId}/mensaje-ticket", new { Mensaje = mensaje });
    public Task<SelneVik.Contracts.PieTicket> ObtenerPieTicket(Guid sucursal) =>
        GetAsync<SelneVik.Contracts.PieTicket>(
            $"api/perfil-empresa/sucursales/{sucursal}/pie-ticket");
    public Task GuardarPieTicket(Guid sucursal, SelneVik.Contracts.PieTicket pie) =>
        SendAsync<object>(HttpMethod.Put,
            $"api/perfil-empresa/sucursales/{sucursal}/pie-ticket", pie);

    public Task<SelneVik.Contracts.PlaneacionDashboard> GetPlaneacionDashboard(CancellationToken ct = default) =>
        GetAsync<SelneVik.Contracts.PlaneacionDashboard>("api/reportes/dashboard/planeacion", ct);
    /// <summary>
    /// Posts an empty JSON object as the body instead of sending no content.
    /// </summary>
    public Task ReenviarCorreoOrdenAbasto(Guid id) => SendAsync<object>(HttpMethod.Post, $"api/planeacion/ordenes/{id}/correo", new { });
    public Task<List<SelneVik.Contracts.Planeacion.FichaDto>> GetFichasAbasto(Guid almacen) => GetAsync<List<SelneVik.Contracts.Planeacion.FichaDto>>($"api/planeacion/{almacen}/fichas");
    public Task GuardarFichaAbasto(Guid almacen, SelneVik.Contracts.Planeacion.FichaDto req) => SendAsync<bool>(HttpMethod.Post, $"api/planeacion/{almacen}/fichas", req);
    /// <summary>
    /// Only the date part of each DateTime is sent, so the time of day is dropped.
    /// </summary>
    public Task<List<SelneVik.Contracts.Planeacion.MaterialDto>> Pronosticar(Guid almacen, DateTime desde, DateTime hasta) => GetAsync<List<SelneVik.Contracts.Planeacion.MaterialDto>>($"api/planeacion/{almacen}/pronostico?desde={desde:yyyy-MM-dd}&hasta={hasta:yyyy-MM-dd}");
    public Task<SelneVik.Contracts.Planeacion.EvaluacionPronosticoDto> EvaluarPronostico(
        Guid almacen, DateTime desde, DateTime hasta) =>
        GetAsync<SelneVik.Contracts.Planeacion.EvaluacionPronosticoDto>(
            $"api/planeacion/{almacen}/evaluacion-pronostico?desde={desde:yyyy-MM-dd}&hasta={hasta:yyyy-MM-dd}");
    public Task<List<SelneVik.Contracts.Planeacion.NecesidadDto>> CalcularPlan(SelneVik.Contracts.Planeacion.SolicitudPlan req) => SendAsync<List<SelneVik.Contracts.Planeacion.NecesidadDto>>(HttpMethod.Post, "api/planeacion/calcular", req);
    public Task AprobarPlan(SelneVik.Contracts.Planeacion.SolicitudPlan req) => SendAsync<object>(HttpMethod.Post, "api/planeacion/aprobar", req);
    public Task<List<SelneVik.Contracts.Planeacion.OrdenDto>> GetOrdenesAbasto(Guid almacen, CancellationToken ct = default) => GetAsync<List<SelneVik.Contracts.Planeacion.OrdenDto>>($"api/planeacion/{almacen}/ordenes", ct);
    public Task EjecutarOrdenAbasto(Guid id, SelneVik.Contracts.Planeacion.EjecucionDto req) => SendAsync<bool>(HttpMethod.Post, $"api/planeacion/ordenes/{id}/ejecutar", req);
    /// <summary>
    /// Sent with no body; the order is identified only by the id in the path.
    /// </summary>
    public Task CancelarOrdenAbasto(Guid id) => SendAsync<bool>(HttpMethod.Post, $"api/planeacion/ordenes/{id}/cancelar");
    public Task<List<SelneVik.Contracts.Planeacion.ComparacionDto>> CompararPlanes(Guid almacen) => GetAsync<List<SelneVik.Contracts.Planeacion.ComparacionDto>>($"api/planeacion/{almacen}/comparar");

    public Task<List<ProveedorAbastoAdmin>> GetProveedoresAbastoAdmin() =>
        GetAsync<List<ProveedorAbastoAdmin>>("api/plataforma/abasto/proveedores");
    public Task GuardarProveedorAbastoAdmin(ProveedorAbastoAdmin proveedor) =>
        SendAsync<object>(HttpMethod.Put, $"api/plataforma/abasto/proveedores/{proveedor.Id}", proveedor);
    public Task<List<OfertaAbastoAdmin>> GetOfertasAbastoAdmin() =>
        GetAsync<List<OfertaAbastoAdmin>>("api/plataforma/abasto/ofertas");
    public Task GuardarOfertaAbastoAdmin(OfertaAbastoAdmin oferta) =>
        SendAsync<object>(HttpMethod.Put, $"api/plataforma/abasto/ofertas/{oferta.Id}", oferta);
    public Task<List<CargoAbastoAdmin>> GetCargosAbastoAdmin() =>
        GetAsync<List<CargoAbastoAdmin>>("api/plataforma/abasto/comisiones");
    public Task ReenviarComisionAbastoAdmin(Guid id) =>
        SendAsync<object>(HttpMethod.Post, $"api/plataforma/abasto/comisiones/{id}/revisar-y-reenviar");

    public Task<SelneVik.Contracts.Planeacion.RentabilidadFormulaDto> ConsultarRentabilidad(
        Guid almacen, SelneVik.Contracts.Planeacion.ConsultaRentabilidad consulta) =>
        SendAsync<SelneVik.Contracts.Planeacion.RentabilidadFormulaDto>(
            HttpMethod.Post, $"api/planeacion/{almacen}/rentabilidad/consultar", consulta);

    public Task GuardarCostosFormula(Guid almacen, SelneVik.Contracts.Planeacion.GuardarCostosFormula req) =>
        SendAsync<object>(HttpMethod.Post, $"api/planeacion/{almacen}/rentabilidad/costos", req);

    public Task<SelneVik.Contracts.Planeacion.SimulacionFormulaDto> SimularPrecioFormula(
        Guid almacen, SelneVik.Contracts.Planeacion.SolicitudSimulacionFormula req) =>
        SendAsync<SelneVik.Contracts.Planeacion.SimulacionFormulaDto>(
            HttpMethod.Post, $"api/planeacion/{almacen}/rentabilidad/simular", req);
    /// <summary>
    /// The product goes in the path and the branch in the query string.
    /// </summary>
    public Task GuardarPausaRestaurante(Guid sucursal, Guid producto, SelneVik.Contracts.PausarProductoRestauranteRequest req) =>
        SendAsync<object>(HttpMethod.Put, $"api/restaurante/productos/{producto}/pausa?sucursalId={sucursal}", req);
    public Task<SelneVik.Contracts.ComandaDto> AgregarComensal(Guid cuenta, Guid sucursal) =>
        SendAsync<SelneVik.Contracts.ComandaDto>(HttpMethod.Post, $"api/restaurante/comandas/{cuenta}/comensales?sucursalId={sucursal}");
    /// <summary>
    /// numero is nullable and is passed unchanged inside ReasignarComensalRequest, so a null value
    /// is sent to the server as null.
    /// </summary>
    public Task<SelneVik.Contracts.ComandaDto> ReasignarComensal(
        Guid cuenta, Guid sucursal, Guid linea, int? numero) =>
        SendAsync<SelneVik.Contracts.ComandaDto>(
            HttpMethod.Put,
            $"api/restaurante/comandas/{cuenta}/productos/{linea}/comensal?sucursalId={sucursal}",
            new SelneVik.Contracts.ReasignarComensalRequest(numero));
    public Task<SelneVik.Contracts.SeguimientoCocinaConfig> GetSeguimientoCocina(Guid sucursal) =>
        GetAsync<SelneVik.Contracts.SeguimientoCocinaConfig>(
            $"api/restaurante/seguimiento-cocina/{sucursal}");
}
