/*
 * Keeps the restaurant operations screen in step with the server and handles table, account and
 * split selection. A SignalR hub connection, guarded by realtimeGate, joins the current branch's
 * group and turns "RestauranteActualizado" pushes into debounced background calls to Load. Load
 * reads every list for the branch in parallel under loadGate, then points the selected table,
 * account, register and payment at the fresh data. Actions such as cancelling, releasing, opening,
 * joining, separating or moving tables call the API, patch the local orders list and then reload.
 * The consumption split keeps, per order line, an array of quantities per person in
 * consumptionAssignments, sized to splitPeople, and derives each person's amount from it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.AspNetCore.SignalR.Client;
using SelneVik.Contracts;
using SelneVik.Shared.Dto;
using SelneVik.Shared.Services;
using SelneVik.Shared.Printing;

namespace SelneVik.Shared.Components;

public partial class RestauranteOperativo : IDisposable
{
    /// <summary>
    /// Builds the hub connection once and reuses it on later calls. Each call starts it if it is
    /// disconnected, then moves group membership to the current branch. Nothing happens without a
    /// branch, in local mode, without a realtime token or without a base address. Every exception
    /// except a requested cancellation is swallowed, so the screen keeps working without live
    /// updates, and a later call retries.
    /// </summary>
    private async Task EnsureRealtimeConnected(CancellationToken ct = default)
    {
        if (!branchId.HasValue || Api.RestauranteEnModoLocal || string.IsNullOrWhiteSpace(Api.RealtimeAccessToken) || Api.ApiBaseAddress is null)
            return;

        // The gate serializes connection work, so a reconnect handler and a normal caller cannot
        // build two connections or join groups twice at the same time.
        await realtimeGate.WaitAsync(ct);
        try
        {
            // Siempre revisar el estado de la conexion explicitamente. Esto recupera el caso offline -> online,
            // donde SignalR pudo marcar desconexion/reconexion mientras Blazor seguia vivo pero sin refrescar.
            if (restauranteHub is null)
            {
                // Uri(base, relative) replaces the last path segment when the base does not end in
                // a slash. A base path /api resolves to /hubs/restaurante, while /api/ resolves to
                // /api/hubs/restaurante.
                var hubUri = new Uri(Api.ApiBaseAddress, "hubs/restaurante");
                // The token is read through a lambda when the connection asks for it, so it sends
                // the property's value at that moment and not a value captured when the builder
                // ran.
                restauranteHub = new HubConnectionBuilder()
                    .WithUrl(hubUri, options => options.AccessTokenProvider = () => Task.FromResult(Api.RealtimeAccessToken!))
                    .WithAutomaticReconnect()
                    .Build();

                // Pushes for a different branch are ignored. A push for the current branch either
                // marks a refresh as pending or schedules one debounced reload.
                restauranteHub.On<Guid>("RestauranteActualizado", sucursalActualizada =>
                {
                    if (branchId != sucursalActualizada)
                        return Task.CompletedTask;
                    // While an operation is busy, the push only sets refreshQueued and does not
                    // reload in the middle of the operation.
                    if (busy)
                    {
                        refreshQueued = true;
                        return Task.CompletedTask;
                    }
                    if (recargaTiempoRealProgramada)
                        return Task.CompletedTask;
                    // The flag collapses bursts into one reload. For example, three pushes 100 ms
                    // apart produce a single Load about 400 ms after the first one.
                    recargaTiempoRealProgramada = true;
                    return InvokeAsync(async () =>
                    {
                        try
                        {
                            // Agrupa ráfagas de eventos y evita pegarle varias veces al backend.
                            await Task.Delay(400);
                        }
                        finally
                        {
                            // The flag is cleared before Load runs, so a push that arrives during
                            // the reload schedules another reload.
                            recargaTiempoRealProgramada = false;
                        }
                        // The component may have been disposed during the delay, so the reload is
                        // skipped in that case.
                        if (!disposed)
                            await Load(showLoading: false);
                    });
                });

                // Clearing subscribedBranchId makes the following EnsureRealtimeConnected call
                // send UnirseSucursal again. Because the previous id is then null, no
                // SalirSucursal is sent.
                restauranteHub.Reconnected += async _ =>
                {
                    // El servidor perdió los grupos de la conexión anterior: forzar re-unirse y refrescar datos.
                    subscribedBranchId = null;
                    await InvokeAsync(async () =>
                    {
                        await EnsureRealtimeConnected();
                        await Load(showLoading: false);
                    });
                };
            }

            // Start is only attempted from Disconnected. In the Connecting or Reconnecting state,
            // the check below returns and group membership waits for a later call.
            if (restauranteHub.State == HubConnectionState.Disconnected)
                await restauranteHub.StartAsync(ct);

            if (restauranteHub.State != HubConnectionState.Connected)
                return;

            // The new group is joined before the old one is left, so updates keep arriving
            // throughout the switch. If the join throws, subscribedBranchId stays unchanged and
            // the next call tries the switch again.
            if (subscribedBranchId != branchId)
            {
                var previousBranchId = subscribedBranchId;
                await restauranteHub.InvokeAsync("UnirseSucursal", branchId.Value, ct);
                subscribedBranchId = branchId;
                if (previousBranchId.HasValue)
                    await restauranteHub.InvokeAsync("SalirSucursal", previousBranchId.Value, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return;
        }
        catch (Exception)
        {
            return;
        }
        finally
        {
            realtimeGate.Release();
        }
    }

    /// <summary>
    /// Adds or removes the mobile class on the page body through JS eval. cuerpoMovilMarcado
    /// remembers the last requested state, so repeated renders make no JS call. The flag is set
    /// before the call, so a failed call is not retried for the same value.
    /// </summary>
    private async Task MarcarCuerpoMovilAsync(bool activo)
    {
        if (activo == cuerpoMovilMarcado)
            return;
        cuerpoMovilMarcado = activo;
        try
        {
            await JS.InvokeVoidAsync("eval", activo
                ? "document.body.classList.add('restaurante-movil-cuerpo')"
                : "document.body.classList.remove('restaurante-movil-cuerpo')");
        }
        catch { /* ignorar durante prerender o cierre del circuito */ }
    }

    /// <summary>
    /// Safe to call more than once. Setting disposed first makes any pending Load and debounced
    /// reload stop at their disposed checks.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
            return;
        disposed = true;
        Navigation.LocationChanged -= UbicacionCambiada;
        // Dispose is synchronous, so the body-class cleanup is started without awaiting. Its JS
        // failures are caught inside MarcarCuerpoMovilAsync.
        _ = MarcarCuerpoMovilAsync(false);
        // Cancelling liveRefresh cancels the reads of any Load in progress and any Load waiting on
        // loadGate, because both use its token.
        liveRefresh.Cancel();
        liveRefresh.Dispose();
        productSearchDebounce?.Cancel();
        productSearchDebounce?.Dispose();
        productLoadCancellation?.Cancel();
        productLoadCancellation?.Dispose();
        DismissNotice();
        DismissError();
        LimpiarAvisoProducto();
        if (restauranteHub is not null)
            _ = restauranteHub.DisposeAsync();
    }

    private Task Load() => Load(true);

    /// <summary>
    /// Reloads what the screen shows for the chosen branch. Loads run one at a time, and one whose
    /// branch changed meanwhile is dropped. With showLoading the screen stays busy while loading
    /// and a failure is shown; a background reload fails quietly and keeps the last data. Table-QR
    /// orders and the kitchen QR need the server, so local mode leaves them off, and a failure of
    /// either only leaves it empty.
    /// </summary>
    private async Task Load(bool showLoading)
    {
        // The branch is copied into sucursal, so the check after the reads can detect a branch
        // change made during the load.
        if (disposed || branchId is not { } sucursal) return;
        var ct = liveRefresh.Token;
        // busy is restored to its earlier value rather than set to false, so a Load called from
        // inside a busy operation leaves that operation busy.
        var ocupado = busy;
        if (showLoading) busy = true;
        try
        {
            await loadGate.WaitAsync(ct);
            try
            {
                var local = Api.RestauranteEnModoLocal;
                // All reads are started before any is awaited, so they run concurrently.
                var mesas = Api.GetMesasRestaurante(sucursal, ct);
                var cuentas = Api.GetComandasRestaurante(sucursal, ct);
                var cocina = Api.GetColaCocina(sucursal, ct);
                var entregas = Api.GetEntregasPendientes(sucursal, ct);
                var cajas = Api.GetCajas(sucursal, ct);
                var zonas = Api.GetZonasCocina(sucursal, ct);
                var areasSucursal = Api.GetAreasRestaurante(sucursal, ct);
                var seguimiento = Api.GetSeguimientoCocina(sucursal);
                var pedidosQr = local ? Task.FromResult<List<ComandaDto>?>([]) : SinFallo(Api.GetPedidosMesaQrPendientes(sucursal, ct), []);
                var cocinaQr = local ? Task.FromResult(new CocinaQrConfig()) : SinFallo(Api.GetCocinaQrConfig(sucursal), new CocinaQrConfig());
                // Categories are fetched only until productCategoriesLoaded is set; after that the
                // cached list is reused.
                var categorias = productCategoriesLoaded ? Task.FromResult(productCategories) : Api.GetCategoriasRestaurante(sucursal, ct);
                // If any read other than the two wrapped in SinFallo fails, the exception reaches
                // the catch before any field is assigned, so every list keeps its previous data.
                await Task.WhenAll(mesas, cuentas, cocina, entregas, cajas, zonas, areasSucursal, seguimiento, pedidosQr, cocinaQr, categorias);
                if (disposed || branchId != sucursal) return;
                tables = await mesas ?? [];
                orders = await cuentas ?? [];
                kitchen = await cocina ?? [];
                readyForDelivery = await entregas ?? [];
                cashboxes = (await cajas).Where(x => x.Activa).ToList();
                kitchenZones = await zonas ?? [];
                areas = await areasSucursal ?? [];
                pedidosMesaQr = await pedidosQr ?? [];
                kitchenQrEnabled = (await cocinaQr).Habilitado;
                var config = await seguimiento;
                seguimientoCocina = config.Habilitado;
                movilApiCompatible = config.PedidosMovilesIdempotentes;
                pedidosPorComensal = config.PedidosPorComensal;
                modoAtencion = config.ModoAtencion;
                vistaPrincipalConfig = config.VistaPrincipal;
                mesasHabilitadasConfig = config.MesasHabilitadas;
                cuentasPersonasHabilitadasConfig = config.CuentasPersonasHabilitadas;
                // When the server sends no value for takeout or delivery, both options stay
                // enabled.
                paraLlevarHabilitado = config.ParaLlevarHabilitado ?? true;
                deliveryHabilitado = config.DeliveryHabilitado ?? true;
                // The device's own register is offered first; a choice still listed is kept.
                try { configuredCashboxId = (await Impresion.ObtenerConfiguracion()).CajaFisicaId; }
                catch (InvalidOperationException) { }
                // Cashbox choice order: the current cashboxId is kept while it is in the active
                // list; otherwise the device's configured register is used if it is listed;
                // otherwise the first register with Estatus "ABIERTA"; otherwise none.
                if (!cashboxes.Any(x => x.Id == cashboxId))
                    cashboxId = cashboxes.FirstOrDefault(x => x.Id == configuredCashboxId)?.Id
                        ?? cashboxes.FirstOrDefault(x => x.Estatus == "ABIERTA")?.Id;
                if (!productCategoriesLoaded)
                {
                    // A new branch catalogue also restarts the product list in the current mode.
                    productCategories = await categorias;
                    productCategoriesLoaded = true;
                    // The product list restart is started without awaiting, so it does not hold
                    // loadGate.
                    _ = ChooseProductCategory(productMode, productCategoryId);
                }
                // The selection follows the new lists: an account closed elsewhere drops out, and a
                // selected table shows its current account, also after a step that cleared it.
                if (selectedTable is not null) selectedTable = tables.FirstOrDefault(x => x.Id == selectedTable.Id) ?? selectedTable;
                // The previously selected account takes precedence over the table's account. The
                // id is looked up in the regular accounts, then in the table-QR orders, and
                // becomes null if found in neither.
                var anterior = selectedOrder?.Id;
                var cuentaId = anterior ?? selectedTable?.ComandaId;
                selectedOrder = cuentaId is null ? null
                    : orders.FirstOrDefault(x => x.Id == cuentaId) ?? pedidosMesaQr.FirstOrDefault(x => x.Id == cuentaId);
                if (selectedOrder is not null)
                {
                    // The adjustment is restored only when the selection moved to a different
                    // account, so a background reload does not restore it again for the same
                    // account.
                    if (selectedOrder.Id != anterior) await RestaurarAjusteSeleccionado();
                    SetDefaultPayment();
                }
            }
            finally { loadGate.Release(); }
        }
        catch (Exception ex)
        {
            // This also catches cancellation and a failed wait on the gate. Only a foreground load
            // shows the message.
            if (showLoading) SetError(ex.Message);
            return;
        }
        finally { if (showLoading) busy = ocupado; }
        // Re-rendering is requested only after a successful load, because the catch returns early.
        if (!disposed) await InvokeAsync(StateHasChanged);

        // Returns the fallback value instead of throwing, so one failed optional read cannot fail
        // the whole load.
        static async Task<T> SinFallo<T>(Task<T> lectura, T vacio)
        {
            try { return await lectura; }
            catch (Exception) { return vacio; }
        }
    }

    /// <summary>
    /// Only the kitchen and deliveries tabs reload on entry, since their lists change most often.
    /// </summary>
    private async Task ChangeTab(string value)
    {
        tab = value;
        if (tab is "COCINA" or "ENTREGAS")
            await Load();
    }

    /// <summary>
    /// A requested bill takes precedence. Otherwise any line that is sent or in preparation marks
    /// the account as in the kitchen. Otherwise it is open.
    /// </summary>
    private string EstadoCuentaCss(ComandaDto o) => o.CuentaSolicitadaEn.HasValue ? "cuenta-cobrar"
        : o.Lineas.Any(l => l.Estado is "ENVIADO" or "EN_PREPARACION") ? "cuenta-cocina" : "cuenta-abierta";

    private async Task NuevaCuentaModalidad(string modalidad)
    {
        // An unrecognised modality does nothing.
        switch (modalidad)
        {
            case "PARA_LLEVAR": StartTakeout(); break;
            case "DELIVERY": StartDelivery(); break;
            case "PERSONA": StartCuentaPersona(); break;
            case "MOSTRADOR": StartCounter(); break;
        }
        await Task.CompletedTask;
    }

    /// <summary>
    /// Ignored while busy. It switches the mobile view to orders before showing the kitchen tab.
    /// </summary>
    private async Task AbrirCocinaMovil()
    {
        if (busy) return;
        CambiarVistaMovil("PEDIDOS");
        await ChangeTab("COCINA");
    }

    /// <summary>
    /// Clears split, join, release and classic payment state from the previous selection before
    /// selecting the table.
    /// </summary>
    private async Task SelectTable(MesaRestauranteDto table)
    {
        releaseOrderId = null;
        ResetSplit();
        clasicoCobroAbierto = false;
        clasicoMostrarConfirmados = false;
        DeactivateJoinMode();
        selectedTable = table; takeout = false; takeoutName = ""; takeoutChannelId = null;
        // Covers start at the table's capacity within 1..100 (capacity 0 gives 1) and are replaced
        // by the account's covers if an account exists.
        covers = Math.Clamp(table.Capacidad, 1, 100);
        selectedOrder = table.ComandaId.HasValue ? await Api.GetComandaRestaurante(table.ComandaId.Value, branchId!.Value) : null;
        if (selectedOrder is not null) covers = selectedOrder.Cubiertos;
        if (MovilRestaurante) cashReceivedAuto = true;
        await RestaurarAjusteSeleccionado();
        SetDefaultPayment();
        error = null;
    }

    /// <summary>
    /// Runs only when cancelTakeoutOrderId was armed for this same account, so a cancellation needs
    /// that earlier confirmation step.
    /// </summary>
    private async Task CancelarPedidoSeleccionado()
    {
        if (busy || selectedOrder is null || !branchId.HasValue || cancelTakeoutOrderId != selectedOrder.Id)
            return;
        // The id is captured before the closure runs, because the closure clears selectedOrder.
        var orderId = selectedOrder.Id;
        await Run(async () =>
        {
            // A reason is sent, trimmed, only when one is required; otherwise null is sent.
            await Api.CancelarComandaRestaurante(orderId, new SelneVik.Contracts.CancelarComandaRequest(branchId.Value, CancelTakeoutReasonRequired ? cancelTakeoutReasonText.Trim() : null), default);
            orders.RemoveAll(o => o.Id == orderId);
            selectedOrder = null;
            selectedTable = null;
            cancelTakeoutOrderId = null;
            cancelTakeoutReason = cancelTakeoutPin = cancelTakeoutReasonText = null;
            tab = "MESAS";
            SetNotice("Venta para llevar cancelada.");
            await Load(showLoading: false);
        });
    }

    /// <summary>
    /// Like the takeout cancellation, this requires releaseOrderId to match the selected account,
    /// and it sends no reason.
    /// </summary>
    private async Task ReleaseEmptyTable()
    {
        if (busy || selectedOrder is null || !branchId.HasValue || releaseOrderId != selectedOrder.Id)
            return;
        var orderId = selectedOrder.Id;
        var branch = branchId.Value;
        await Run(async () =>
        {
            await Api.CancelarComandaRestaurante(orderId, new SelneVik.Contracts.CancelarComandaRequest(branch), default);
            orders.RemoveAll(o => o.Id == orderId);
            selectedOrder = null;
            selectedTable = null;
            releaseOrderId = null;
            tab = "MESAS";
            SetNotice("Cuenta vacía eliminada y mesa liberada.");
            await Load(showLoading: false);
        });
    }

    /// <summary>
    /// Occupied tables are not opened again.
    /// </summary>
    private async Task OpenSelectedTable()
    {
        if (selectedTable is null || !branchId.HasValue || selectedTable.Estado == "OCUPADA") return;
        await Run(async () =>
        {
            var result = await Api.AbrirMesaRestaurante(new AbrirMesaRequest(branchId.Value, selectedTable.Id, covers));
            selectedOrder = result;
            // The table is looked up in the list before the reload, so its name and state may
            // still be the old ones; the notice falls back to "Mesa".
            selectedTable = tables.FirstOrDefault(x => x.Id == selectedTable.Id);
            SetNotice((selectedTable?.Nombre ?? "Mesa") + " abierta. Código QR: " + selectedOrder.CodigoAccesoQr);
            await Load(showLoading: false);
        });
    }

    private async Task SelectOrder(ComandaDto order)
    {
        if (busy || !branchId.HasValue) return;
        await ConsultarCuentaSeleccionada(order);
    }

    /// <summary>
    /// Selects an account the way SelectTable selects a table: the server's current copy is read,
    /// and the table, covers, adjustment and payment follow it.
    /// </summary>
    private async Task ConsultarCuentaSeleccionada(ComandaDto order)
    {
        releaseOrderId = null;
        ResetSplit();
        clasicoCobroAbierto = false;
        clasicoMostrarConfirmados = false;
        DeactivateJoinMode();
        // If the server returns null, the passed-in copy is kept as the selection.
        selectedOrder = await Api.GetComandaRestaurante(order.Id, order.SucursalId) ?? order;
        ActualizarOrdenLocal(selectedOrder);
        selectedTable = selectedOrder.MesaId is { } mesa ? tables.FirstOrDefault(x => x.Id == mesa) : null;
        takeout = false; takeoutName = ""; takeoutChannelId = null;
        covers = selectedOrder.Cubiertos;
        if (MovilRestaurante) cashReceivedAuto = true;
        await RestaurarAjusteSeleccionado();
        SetDefaultPayment();
        error = null;
    }

    /// <summary>
    /// An existing entry is replaced even if it is now closed. A new entry is added only when it is
    /// not closed or cancelled, so a finished account is not brought back into the list.
    /// </summary>
    private void ActualizarOrdenLocal(ComandaDto order)
    {
        var index = orders.FindIndex(x => x.Id == order.Id);
        if (index >= 0) orders[index] = order;
        else if (order.Estado is not ("CERRADA" or "CANCELADA")) orders.Add(order);
    }

    /// <summary>
    /// Join mode starts with the account's own table already chosen.
    /// </summary>
    private void ActivateJoinMode()
    {
        joinMode = true;
        joinTableIds.Clear();
        if (selectedOrder?.MesaId is { } current) joinTableIds.Add(current);
    }

    private void DeactivateJoinMode()
    {
        joinMode = false;
        joinTableIds.Clear();
    }

    private void ToggleJoinTable(Guid mesaId)
    {
        // Add returns false when the id is already present, and the id is then removed, so each
        // tap flips that table's membership.
        if (!joinTableIds.Add(mesaId)) joinTableIds.Remove(mesaId);
    }

    private async Task JoinSelectedTables()
    {
        // At least two tables must be chosen, usually the current table plus one more.
        if (selectedOrder is null || !branchId.HasValue || joinTableIds.Count < 2) return;
        await Run(async () =>
        {
            selectedOrder = await Api.UnirMesasRestaurante(selectedOrder.Id, branchId.Value, joinTableIds);
            ActualizarOrdenLocal(selectedOrder);
            SetNotice("Mesas unidas: " + selectedOrder.Mesa + ".");
            // The reload is started without awaiting, so the enclosing Run completes without
            // waiting for it.
            _ = Load(showLoading: false);
        });
    }

    private async Task SeparateTables()
    {
        if (selectedOrder is null || !branchId.HasValue) return;
        await Run(async () =>
        {
            selectedOrder = await Api.SepararMesasRestaurante(selectedOrder.Id, branchId.Value);
            joinTableIds.Clear();
            // After separating, the join choice is reset to the account's remaining table, if any.
            if (selectedOrder.MesaId.HasValue) joinTableIds.Add(selectedOrder.MesaId.Value);
            ActualizarOrdenLocal(selectedOrder);
            SetNotice("Las mesas quedaron separadas.");
            _ = Load(showLoading: false);
        });
    }

    /// <summary>
    /// Any state not listed, including occupied, shows as "Ocupada".
    /// </summary>
    private static string EtiquetaEstadoMovil(string estado) => estado switch
    {
        "LIBRE" => "Libre",
        "COCINA" => "En cocina",
        "CUENTA" => "Por cobrar",
        _ => "Ocupada"
    };

    private void StartTakeout()
    {
        // Móvil y tablet: preguntar el nombre del cliente antes de abrir la venta.
        // En escritorio se inicia sin esto.
        if (MovilRestaurante || TabletRestaurante)
        {
            takeoutName = ""; takeoutChannelId = null; takeoutSoloDelivery = false; takeoutMostrador = false;
            takeoutSetupOpen = true;
            return;
        }
        IniciarTakeout();
    }

    /// <summary>
    /// Opens the same setup dialog as takeout, flagged as counter sale; ignored while busy.
    /// </summary>
    private void StartCounter()
    {
        if (busy) return;
        takeoutName = "";
        takeoutChannelId = null;
        takeoutSoloDelivery = false;
        takeoutMostrador = true;
        takeoutSetupOpen = true;
    }

    private void StartDelivery()
    {
        // Needs at least one channel that is both active and marked as delivery.
        if (!takeoutChannels.Any(x => x.Activo && x.EsDelivery))
        {
            SetError("No hay fuentes de delivery configuradas. Agrégalas en Catálogos marcando \"Es delivery\" (Didi, Rappi o Uber).");
            return;
        }
        // Usa la misma ventana de captura que las ventas para llevar para teclear el nombre del
        // cliente (que aquí hace las veces de referencia del pedido).
        takeoutName = "";
        takeoutChannelId = null;
        takeoutSoloDelivery = true;
        takeoutMostrador = false;
        if (MovilRestaurante || TabletRestaurante) { takeoutSetupOpen = true; return; }
        // Escritorio sin captura previa.
        IniciarTakeout();
    }

    /// <summary>
    /// Starts a new takeout sale with no table or account. A blank name is replaced by
    /// DefaultTakeoutName, and covers are fixed at 1.
    /// </summary>
    private void IniciarTakeout()
    {
        ResetSplit();
        DeactivateJoinMode();
        selectedOrder = null; selectedTable = null; tabletCuentaAbierta = false; cuentaPersona = false; takeout = true;
        takeoutName = string.IsNullOrWhiteSpace(takeoutName) ? DefaultTakeoutName : takeoutName.Trim(); covers = 1;
        LimpiarAjusteLocal();
        error = notice = null;
        if (MovilRestaurante)
        {
            movilVista = "PRODUCTOS";
        }
    }

    private void CancelarTakeoutSetup()
    {
        if (!busy) takeoutSetupOpen = false;
    }

    /// <summary>
    /// The dialog stays open until a non-blank name is typed.
    /// </summary>
    private void ConfirmarTakeoutSetup()
    {
        if (string.IsNullOrWhiteSpace(takeoutName)) return;
        takeoutSetupOpen = false;
        IniciarTakeout();
    }

    private void StartCuentaPersona()
    {
        if (busy) return;
        personaNombre = "";
        personaSetupOpen = true;
    }

    private void CancelarCuentaPersona()
    {
        if (!busy) personaSetupOpen = false;
    }

    /// <summary>
    /// Starts a per-person account with no table, once a name is entered; it clears takeout state
    /// so both modes are never on at once.
    /// </summary>
    private void ConfirmarCuentaPersona()
    {
        if (string.IsNullOrWhiteSpace(personaNombre)) return;
        personaSetupOpen = false;
        ResetSplit();
        DeactivateJoinMode();
        selectedOrder = null; selectedTable = null; tabletCuentaAbierta = false; cuentaPersona = true; takeout = false;
        takeoutName = ""; takeoutChannelId = null; covers = 1;
        LimpiarAjusteLocal();
        error = notice = null;
        if (MovilRestaurante)
        {
            movilVista = "PRODUCTOS";
        }
    }

    /// <summary>
    /// Only accounts attached to a table can be moved.
    /// </summary>
    private void AbrirTrasladoMesa()
    {
        if (selectedOrder?.MesaId is null) return;
        mesaDestinoId = null;
        trasladoMesaAbierto = true;
    }

    private void CerrarTrasladoMesa()
    {
        if (!busy) trasladoMesaAbierto = false;
    }

    private async Task TrasladarMesa()
    {
        if (selectedOrder is null || !branchId.HasValue || !mesaDestinoId.HasValue) return;
        await Run(async () =>
        {
            var result = await Api.TrasladarMesaRestaurante(selectedOrder.Id, branchId.Value, mesaDestinoId.Value);
            selectedOrder = result;
            // The destination table comes from the list before the reload, with a generic name in
            // the notice if it is not found.
            selectedTable = tables.FirstOrDefault(x => x.Id == mesaDestinoId.Value);
            trasladoMesaAbierto = false;
            ActualizarOrdenLocal(selectedOrder);
            SetNotice("Cuenta trasladada a " + (selectedTable?.Nombre ?? "la nueva mesa") + ".");
            await Load(showLoading: false);
        });
    }

    /// <summary>
    /// Always opens rather than toggling. showSplitDialog is a one-shot request that
    /// OnAfterRenderAsync uses to open the dialog through JS.
    /// </summary>
    private void ToggleSplitPanel()
    {
        splitPanelOpen = true;
        splitDialogOpen = true;
        showSplitDialog = true;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await DespuesDeRenderMovil();
        await MarcarCuerpoMovilAsync(MovilRestaurante && !TabletRestaurante);
        await DespuesDeRenderClasico();
        // Only on the first render and only for non-native printing, a branch saved in this
        // browser's print configuration replaces the current one, provided that branch is listed.
        if (firstRender && !Impresion.EsNativa)
        {
            try
            {
                var guardada = (await Impresion.ObtenerConfiguracion()).SucursalCajaId;
                if (guardada is { } sucursalCaja && branchId != sucursalCaja && branches.Any(s => s.Id == sucursalCaja))
                {
                    branchId = sucursalCaja;
                    await Load();
                }
                await InvokeAsync(StateHasChanged);
            }
            catch (Exception ex)
            {
                printErrorNotice = "No se pudo cargar la configuración de impresión de este navegador. " + ex.Message;
            }
        }
        // One-shot request: the flag is cleared before the JS import, so a failure is not retried
        // on every render.
        if (focusProductResult)
        {
            focusProductResult = false;
            var picker = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/SelneVik.Shared/restaurant-product-picker.js");
            try { await picker.InvokeVoidAsync("focusFirstProduct", productResults); }
            finally { if (picker is not null) await picker.DisposeAsync(); }
        }
        // The split dialog is opened once per request. The flag is cleared before the import, so
        // later renders do not reopen it.
        if (!showSplitDialog || !splitDialogOpen) return;
        showSplitDialog = false;
        var module = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/SelneVik.Shared/split-account.js");
        try { await module.InvokeVoidAsync("open", splitDialog); }
        finally { if (module is not null) await module.DisposeAsync(); }
    }

    private void CloseSplitDialog()
    {
        splitDialogOpen = false;
        draggedGroupId = null;
    }

    private void SplitDialogKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Escape") CloseSplitDialog();
    }

    private void SetEqualSplit()
    {
        SetSplitMode("IGUAL");
    }

    private void SetConsumptionSplit()
    {
        SetSplitMode("CONSUMO");
    }

    /// <summary>
    /// Only the consumption mode needs setup. With per-diner ordering and no allocations yet, the
    /// people count comes from covers clamped to 2..20, so 1 cover gives 2 people and 25 give 20.
    /// </summary>
    private void SetSplitMode(string mode)
    {
        splitMode = mode;
        if (mode != "CONSUMO") return;
        if (pedidosPorComensal && consumptionAssignments.Count == 0 && selectedOrder is not null)
            splitPeople = Math.Clamp(selectedOrder.Cubiertos, 2, 20);
        EnsureAllocations();
    }

    /// <summary>
    /// Resizes each line's array to the new count: shrinking drops the last people, growing adds
    /// zeros. Any total above the line quantity is then removed from the last person backwards,
    /// e.g. quantity 3 with [2,1,1] becomes [2,1,0].
    /// </summary>
    private void SplitPeopleChanged()
    {
        splitPeople = Math.Clamp(splitPeople, 2, 20);
        foreach (var line in selectedOrder?.Lineas ?? [])
        {
            var values = AllocationFor(line.Id);
            Array.Resize(ref values, splitPeople);
            var extra = Math.Max(0, values.Sum() - line.Cantidad);
            for (var i = values.Length - 1; i >= 0 && extra > 0; i--)
            {
                var remove = Math.Min(values[i], extra);
                values[i] -= remove;
                extra -= remove;
            }
            consumptionAssignments[line.Id] = values;
        }
    }

    /// <summary>
    /// Only lines with no entry yet are filled. With per-diner ordering, a seat number n within
    /// 1..splitPeople gets the whole quantity in slot n-1; every other line starts with all zeros.
    /// </summary>
    private void EnsureAllocations()
    {
        if (selectedOrder is null) return;
        foreach (var line in selectedOrder.Lineas)
        {
            if (consumptionAssignments.ContainsKey(line.Id)) continue;
            var values = new decimal[splitPeople];
            if (pedidosPorComensal && line.NumeroComensal is { } seat && seat >= 1 && seat <= splitPeople)
                values[seat - 1] = line.Cantidad;
            consumptionAssignments[line.Id] = values;
        }
    }

    /// <summary>
    /// Creates the array on first use and resizes it when splitPeople changed. The stored array is
    /// returned, so writes through it change the assignment directly.
    /// </summary>
    private decimal[] AllocationFor(Guid lineId)
    {
        if (!consumptionAssignments.TryGetValue(lineId, out var values))
            consumptionAssignments[lineId] = values = new decimal[splitPeople];
        if (values.Length != splitPeople)
        {
            Array.Resize(ref values, splitPeople);
            consumptionAssignments[lineId] = values;
        }
        return values;
    }

    private IReadOnlyList<GrupoConsumo> ConsumptionGroups()
        => RepartoConsumo.Agrupar(selectedOrder?.Lineas ?? []);

    /// <summary>
    /// For each person, sums that person's quantities over all lines in the group.
    /// </summary>
    private decimal[] GroupAllocation(GrupoConsumo group)
        => Enumerable.Range(0, splitPeople)
            .Select(person => group.Lineas.Sum(line => AllocationFor(line.Id)[person]))
            .ToArray();

    private void ApplyGroupAllocation(GrupoConsumo group, decimal[] quantities)
    {
        foreach (var (id, values) in RepartoConsumo.Distribuir(group, quantities))
            consumptionAssignments[id] = values;
    }

    /// <summary>
    /// Parses with invariant culture, allowing a sign and a decimal point, and ignores unparsable
    /// input. The cap is the group quantity minus the other people's share: quantity 5 with [2,1,0]
    /// lets person 2 take at most 2, so typing 4 stores 2 and a negative value stores 0.
    /// </summary>
    private void SetGroupAllocation(GrupoConsumo group, int person, string raw)
    {
        if (!decimal.TryParse(raw, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var value))
            return;
        var values = GroupAllocation(group);
        var max = Math.Max(0m, group.Cantidad - values.Sum() + values[person]);
        values[person] = Math.Clamp(value, 0m, max);
        ApplyGroupAllocation(group, values);
    }

    /// <summary>
    /// Runs only when the unassigned units cover everyone. With 5 units, 2 assigned and 3 people,
    /// the 3 remaining units allow one each.
    /// </summary>
    private void AssignOneEach(GrupoConsumo group)
    {
        var current = GroupAllocation(group);
        if (group.Cantidad - current.Sum() < splitPeople)
            return;
        ApplyGroupAllocation(group, current.Select(x => x + 1m).ToArray());
        splitNotice = "Una unidad de " + group.Producto + " asignada a cada persona.";
    }

    private void DropOnPerson(int person)
    {
        var group = ConsumptionGroups().FirstOrDefault(x => x.Id == draggedGroupId);
        draggedGroupId = null;
        if (group is null) return;
        var values = GroupAllocation(group);
        // A drop adds one unit, or the fractional rest when less than one is left. With 0.5 units
        // unassigned, 0.5 goes to the person.
        var remaining = Math.Min(1m, Math.Max(0m, group.Cantidad - values.Sum()));
        if (remaining == 0)
        {
            splitNotice = "Este producto ya está completamente asignado.";
            return;
        }
        values[person] += remaining;
        ApplyGroupAllocation(group, values);
        splitNotice = $"{remaining:0.####} × {group.Producto} asignado a Persona {person + 1}.";
    }

    /// <summary>
    /// Uses a 0.0001 tolerance, so fractional allocations count as complete despite tiny decimal
    /// differences.
    /// </summary>
    private bool LineFullyAssigned(ComandaLineaDto line) =>
        Math.Abs(AllocationFor(line.Id).Sum() - line.Cantidad) < .0001m;

    private decimal ConsumptionShare(int person)
    {
        if (selectedOrder is null) return 0m;
        var total = selectedOrder.Lineas.Sum(line => ConsumptionLineShare(line, person));
        return total;
    }

    /// <summary>
    /// Each person's amount is their share of the line amount, rounded to cents. When the line is
    /// fully assigned, the last person with a quantity gets the rest. For a 10.00 line of 3 units
    /// split [1,1,1], persons 1 and 2 pay 3.33 and person 3 pays 10.00 - 6.66 = 3.34.
    /// </summary>
    private decimal ConsumptionLineShare(ComandaLineaDto line, int person)
    {
        var values = AllocationFor(line.Id);
        var quantity = values[person];
        if (quantity <= 0 || line.Cantidad <= 0) return 0m;
        var lineAmount = ImporteAjustadoPorRedondeo(line);
        var assigned = values.Sum();
        /* La última asignación recibe el remanente. Esto evita que restos de redondeo queden asignados
           al cobro total pero fuera de todos los pagos por división. */
        var personaCubreCantidad = assigned >= line.Cantidad;
        var ningunaPersonaPosterior = Enumerable.Range(person + 1, Math.Max(0, splitPeople - person - 1))
            .All(i => values[i] <= 0);
        if (personaCubreCantidad && ningunaPersonaPosterior)
            return Math.Round(lineAmount - Enumerable.Range(0, person).Sum(i => values[i] <= 0 ? 0m
                : Math.Round(lineAmount * values[i] / line.Cantidad, 2, MidpointRounding.AwayFromZero)),
                2, MidpointRounding.AwayFromZero);
        return Math.Round(lineAmount * quantity / line.Cantidad, 2, MidpointRounding.AwayFromZero);
    }
}
