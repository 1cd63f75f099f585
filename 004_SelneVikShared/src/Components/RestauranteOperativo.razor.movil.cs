/*
 * Runs the phone and tablet flow of the restaurant screen: it restores a draft saved on the
 * device, switches views, picks tables and accounts, builds an unconfirmed list of lines per
 * account, confirms it to the server and sends it to the kitchen, then uses JavaScript after
 * render to scroll and to open or close the bottom sheet. The shared state is pedidoMovil (the
 * draft of one account), borradoresPorCuenta (drafts parked for other accounts), selectedOrder and
 * selectedTable, movilVista and movilSheet. The flags busy, addingProduct, movilGuardando and
 * movilEnviando guard the entry points, and most of them return early while any flag is set. After
 * each change to a draft, PersistirPedidoMovil is called. A kitchen send first confirms the draft
 * of the selected account.
 */
using SelneVik.Contracts;
using SelneVik.Shared.Dto;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.JSInterop;
using System.Globalization;
using System.Text.Json;

namespace SelneVik.Shared.Components;

public partial class RestauranteOperativo
{
    /// <summary>
    /// Runs only once per component, because movilRestaurado is set before anything else. It picks
    /// the starting view first, then loads the saved draft and, if it can, opens the draft's
    /// account on the PRODUCTOS view.
    /// </summary>
    private async Task RestaurarPedidoMovil()
    {
        if (movilRestaurado) return; movilRestaurado = true;
        // A null VistaMovilInicial makes the comparison false, so the view falls back to MESAS.
        // "cocina" is handled on the next line because it needs the kitchen tab as well.
        movilVista = VistaMovilInicial?.Equals("pedidos", StringComparison.OrdinalIgnoreCase) == true ? "PEDIDOS" : "MESAS";
        if (VistaMovilInicial?.Equals("cocina", StringComparison.OrdinalIgnoreCase) == true) { movilVista = "PEDIDOS"; tab = "COCINA"; }
        if (string.IsNullOrWhiteSpace(BorradorMovilJson)) return;
        try
        {
            using var json = JsonDocument.Parse(BorradorMovilJson);
            // Two stored shapes are accepted. An object with "Otros" holds the current draft plus
            // drafts of other accounts; any other JSON is read as a single PedidoMovilRestaurante.
            if (json.RootElement.ValueKind == JsonValueKind.Object && json.RootElement.TryGetProperty("Otros", out _))
            {
                var guardado = JsonSerializer.Deserialize<BorradoresMovilGuardados>(BorradorMovilJson);
                // Drafts without lines are dropped. If two drafts share a CuentaId, the later one
                // wins.
                foreach (var borrador in guardado?.Otros ?? [])
                    if (borrador.Lineas.Count > 0) borradoresPorCuenta[borrador.CuentaId] = borrador;
                pedidoMovil = guardado?.Actual;
            }
            else pedidoMovil = JsonSerializer.Deserialize<PedidoMovilRestaurante>(BorradorMovilJson);
            if (!HayPedidoMovil) return;
            // The draft stays in pedidoMovil and is not persisted again, so the stored copy is
            // left as it was.
            if (!branches.Any(x => x.Id == pedidoMovil!.SucursalId))
            {
                SetError("Hay un pedido guardado de otra sucursal a la que no tienes acceso. El borrador se conserva; solicita revisión.");
                return;
            }
            // Moving to the draft's branch needs a reload, so that orders holds that branch's
            // accounts before the lookup below.
            if (branchId != pedidoMovil.SucursalId) { branchId = pedidoMovil.SucursalId; await Load(); }
            // A missing account throws into the catch, which reports the message. pedidoMovil
            // keeps the draft.
            var cuenta = orders.FirstOrDefault(x => x.Id == pedidoMovil.CuentaId)
                ?? throw new InvalidOperationException("La cuenta ya no aparece abierta. Revisa el pedido antes de descartarlo.");
            await SelectOrder(cuenta);
            movilVista = "PRODUCTOS";
            SetNotice("Se recuperó tu pedido pendiente. Revísalo antes de confirmar.");
        }
        catch (Exception ex)
        {
            SetError("No se pudo recuperar la cuenta del pedido pendiente. El borrador se conserva. " + ex.Message);
        }
    }

    /// <summary>
    /// Requests are ignored outside phone mode, during any operation, and for unknown view names.
    /// Resetting tab to MESAS leaves the kitchen tab that RestaurarPedidoMovil may have set.
    /// </summary>
    public void CambiarVistaMovil(string vista)
    {
        if (!MovilRestaurante || busy || addingProduct || movilGuardando || movilEnviando) return;
        if (vista == "COBRAR") vista = "CUENTA";
        if (vista is not ("MESAS" or "PEDIDOS" or "PRODUCTOS" or "CUENTA" or "COBRAR")) return;
        // PRODUCTOS and CUENTA need a selected account or table; MESAS and PEDIDOS never do.
        if (vista is "PRODUCTOS" or "CUENTA" or "COBRAR" && selectedOrder is null && selectedTable is null)
        {
            SetError("Selecciona primero una mesa o una cuenta."); return;
        }
        movilSheet = false;
        movilVista = vista; tab = "MESAS";
        StateHasChanged();
    }

    /// <summary>
    /// Handles one back step. True means the step was consumed here; false lets the caller go back.
    /// The checks run from the innermost layer outward: sheet, tablet panel, courtesy form, cancel
    /// form, split dialog, then the view.
    /// </summary>
    public bool RetrocederMovil()
    {
        if (!MovilRestaurante) return false;
        // During an operation the step is swallowed, so the user cannot leave in the middle of a
        // save or send.
        if (movilGuardando || busy || addingProduct || movilEnviando) return true;
        if (movilSheet)
        {
            movilSheet = false; _ = InvokeAsync(StateHasChanged);
            return true;
        }
        if (TabletRestaurante && (tabletCuentaAbierta || tab != "MESAS"))
        {
            VolverTablet(); _ = InvokeAsync(StateHasChanged);
            return true;
        }
        if (productoCortesia is not null)
        {
            productoCortesia = null; _ = InvokeAsync(StateHasChanged);
            return true;
        }
        if (cancelItemId is not null)
        {
            CancelItemEdit(); _ = InvokeAsync(StateHasChanged);
            return true;
        }
        if (splitDialogOpen)
        {
            CloseSplitDialog(); _ = InvokeAsync(StateHasChanged);
            return true;
        }
        if (movilVista != VistaBaseMovil)
        {
            movilVista = VistaBaseMovil;
            _ = InvokeAsync(StateHasChanged);
            return true;
        }
        if (HayPedidoMovil) SetNotice("El pedido por enviar quedó guardado en este dispositivo; lo retomas al abrir la cuenta.");
        return false;
    }

    /// <summary>
    /// Reloads inside Run, then takes the refreshed copy of the table so that CuentasActivas is
    /// current. The previous account is kept only when it holds the draft.
    /// </summary>
    private async Task SeleccionarMesaMovil(MesaRestauranteDto mesa)
    {
        await Run(async () => { selectedOrder = null; selectedTable = mesa; SetDefaultPayment(); await Load(false); });
        selectedTable = tables.FirstOrDefault(x => x.Id == mesa.Id) ?? mesa;
        var cuenta = HayPedidoMovilCuentaSeleccionada ? selectedOrder : null;
        // A table with one open account selects it without asking. Only this table's accounts
        // count, since orders holds the whole branch.
        var cuentasMesa = orders.Where(x => x.MesaId == mesa.Id || (x.MesaIds?.Contains(mesa.Id) ?? false)).ToList();
        if (selectedOrder is null && cuentasMesa.Count == 1) cuenta = cuentasMesa[0];
        // Goes straight to the account when one is known and either the view isn't MESAS or the
        // table has at most one active account. For example, a table with two accounts tapped from
        // MESAS opens the sheet instead.
        if (cuenta is not null && (movilVista != "MESAS" || selectedTable.CuentasActivas <= 1))
        {
            await ElegirCuentaMovil(cuenta);
            movilSheet = false; movilVista = "CUENTA";
        }
        else { movilSheet = true; movilVista = "MESAS"; }
    }

    /// <summary>
    /// PRODUCTOS is shown only if OpenSelectedTable left an account selected; otherwise the view
    /// stays as it is.
    /// </summary>
    private async Task AbrirMesaMovil()
    {
        movilSheet = false;
        await OpenSelectedTable();
        if (selectedOrder is not null) { movilSheet = false; movilVista = "PRODUCTOS"; }
    }

    /// <summary>
    /// Selecting the account that is already shown, with a draft or an edit on it, only switches
    /// the view, so nothing local is reloaded.
    /// </summary>
    private async Task ElegirCuentaMovil(ComandaDto cuenta)
    {
        if (busy || movilGuardando || addingProduct || movilEnviando) return;
        if ((HayPedidoMovil || HayEdicionMovil) && selectedOrder?.Id == cuenta.Id)
        {
            movilVista = HayPedidoMovil ? "PRODUCTOS" : "CUENTA";
            return;
        }
        // The draft of another account is parked in borradoresPorCuenta and persisted before this
        // account is loaded.
        if (HayPedidoMovil && pedidoMovil!.CuentaId != cuenta.Id)
        {
            borradoresPorCuenta[pedidoMovil.CuentaId] = pedidoMovil; pedidoMovil = null;
            await PersistirPedidoMovil();
        }
        if (HayEdicionMovil) ReiniciarPresentacionCuentaMovil();
        // Taken before the query so that the presentation reset below happens only when the shown
        // account really changes.
        var anterior = selectedOrder?.Id;
        await Run(async () => await ConsultarCuentaSeleccionada(cuenta));
        // The query runs through Run and may fail, so the parked draft is restored only if this
        // account ended up selected.
        if (selectedOrder?.Id == cuenta.Id)
        {
            if (anterior != cuenta.Id) ReiniciarPresentacionCuentaMovil();
            if (borradoresPorCuenta.Remove(cuenta.Id, out var borrador))
            {
                pedidoMovil = borrador;
                await PersistirPedidoMovil();
            }
            movilVista = "CUENTA";
        }
    }

    /// <summary>
    /// Resets to a full cash payment: cash received equals TotalRedondeado, card and transfer are
    /// zero, and automatic cash is on.
    /// </summary>
    private void RestablecerPagoMovil()
    {
        if (busy || movilGuardando || movilEnviando) return;
        cashReceivedAuto = true; cashReceived = TotalRedondeado; payCard = payTransfer = 0;
    }

    /// <summary>
    /// Adds a product to the local draft rather than to the server. The exception is when no
    /// account is selected and takeout or per-person mode is on: then it creates that account on
    /// the server with this product as its first line.
    /// </summary>
    private async Task AgregarBorradorMovil(Guid producto, string nombre, List<ComandaModificadorRequest>? modificadores = null)
    {
        if (busy || movilGuardando || addingProduct || movilEnviando) return;
        // The quantity must be above 0, at most 10000, and have no more than four decimals. For
        // example, 1.25 passes, but 1.23456 rounds to 1.2346, differs, and is rejected.
        if (productQuantity <= 0 || productQuantity > 10000 || decimal.Round(productQuantity, 4) != productQuantity)
        { SetError("Indica una cantidad positiva de hasta cuatro decimales."); return; }
        if (selectedOrder is null)
        {
            if ((takeout || cuentaPersona) && branchId is { } salida)
            {
                try
                {
                    var cantidadInicial = productQuantity;
                    // A per-person account uses the trimmed personaNombre. A takeout account uses
                    // the trimmed takeoutName, or DefaultTakeoutName when it is blank, plus
                    // takeoutChannelId. The type string is PERSONA or PARA_LLEVAR.
                    selectedOrder = await Api.CrearComandaRestaurante(new CrearComandaRequest(
                        salida, null, 1, cuentaPersona ? personaNombre.Trim() : string.IsNullOrWhiteSpace(takeoutName) ? DefaultTakeoutName : takeoutName.Trim(),
                        [new ComandaProductoRequest(producto, cantidadInicial, null, ComensalActual, modificadores)], cuentaPersona ? null : takeoutChannelId,
                        cuentaPersona ? "PERSONA" : "PARA_LLEVAR"));
                    // The new account is added to orders locally so it can be selected without a
                    // reload, and the quantity resets to 1.
                    selectedTable = null; orders.Add(selectedOrder); productQuantity = 1m;
                    SetNotice("Pedido para llevar iniciado. Puedes seguir agregando productos.");
                    await Search();
                }
                catch (Exception ex) { SetError(ex.Message); }
                return;
            }
        }
        if (selectedOrder is null or { Estado: "CERRADA" or "CANCELADA" })
        { SetError("Primero abre una mesa, una cuenta por persona o inicia un pedido para llevar."); return; }
        // A blocked draft has a confirmation to retry, so no lines may be added until that is
        // done.
        if (pedidoMovil?.Bloqueado == true) { SetError("Reintenta la confirmación del pedido anterior antes de agregar más productos."); return; }
        if (HayPedidoMovil && pedidoMovil!.CuentaId != selectedOrder.Id)
        {
            borradoresPorCuenta[pedidoMovil.CuentaId] = pedidoMovil; pedidoMovil = null;
            await PersistirPedidoMovil();
        }
        // The limit is checked before any merge, so a draft with 100 lines refuses even more of an
        // existing line.
        if (pedidoMovil?.Lineas.Count >= 100) { SetError("Confirma este pedido antes de agregar más productos."); return; }
        // A product that is missing from products is ignored without a message.
        var catalogo = products.FirstOrDefault(x => x.Id == producto); if (catalogo is null) return;
        pedidoMovil ??= new PedidoMovilRestaurante { SucursalId = selectedOrder.SucursalId, CuentaId = selectedOrder.Id, Mesa = OrderLocation(selectedOrder) };
        var cantidad = productQuantity;
        movilRevisandoPedido = false;
        // Modifiers are sorted by OpcionId before serializing, so the same set picked in any order
        // gives the same string for the merge test below.
        var modificadoresJson = modificadores is { Count: > 0 } ? JsonSerializer.Serialize(modificadores.OrderBy(x => x.OpcionId)) : null;
        // Merges into the last line with the same product, diner and modifiers. A line with a note
        // never merges, so notes stay attached to their own line.
        var existente = pedidoMovil.Lineas.LastOrDefault(x => x.ProductoId == producto && x.NumeroComensal == ComensalActual && string.IsNullOrWhiteSpace(x.Nota) && x.ModificadoresJson == modificadoresJson);
        if (existente is null) pedidoMovil.Lineas.Add(new LineaPedidoMovil
        {
            ProductoId = producto, Nombre = nombre, Cantidad = cantidad,
            PrecioEstimado = Math.Round(catalogo.Precio * (1m + catalogo.TasaIva), 4, MidpointRounding.AwayFromZero),
            NumeroComensal = ComensalActual, ModificadoresJson = modificadoresJson
        });
        else existente.Cantidad += cantidad;
        productQuantity = 1m; await PersistirPedidoMovil();
        MostrarProductoAgregado(producto, nombre, cantidad, pedidoMovil.Mesa, true);
    }

    /// <summary>
    /// Parses with the invariant culture and applies the same rules as when adding. A value that
    /// fails leaves the line unchanged.
    /// </summary>
    private async Task CambiarCantidadMovil(LineaPedidoMovil linea, string? valor)
    {
        if (pedidoMovil?.Bloqueado == true || movilGuardando) return;
        if (decimal.TryParse(valor, NumberStyles.Number, CultureInfo.InvariantCulture, out var cantidad) && cantidad > 0 && cantidad <= 10000 && decimal.Round(cantidad, 4) == cantidad)
        { linea.Cantidad = cantidad; await PersistirPedidoMovil(); }
        else SetError("La cantidad debe ser positiva y usar hasta cuatro decimales.");
    }

    private async Task QuitarLineaMovil(LineaPedidoMovil linea)
    {
        if (pedidoMovil?.Bloqueado == true || movilGuardando) return;
        // Once the draft no longer counts as a pending order after the removal, it is set to null
        // so an empty draft is not stored.
        pedidoMovil?.Lineas.Remove(linea); if (!HayPedidoMovil) pedidoMovil = null; await PersistirPedidoMovil();
    }

    /// <summary>
    /// Removes the product's last draft line whole, not one unit. With no draft line, it goes to
    /// the cancel form of a line already on the account, looking for quantity 1.
    /// </summary>
    private async Task RestarProductoMovil(Guid producto)
    {
        if (busy || movilGuardando) return;
        var borrador = HayPedidoMovil ? pedidoMovil!.Lineas.Where(x => x.ProductoId == producto).ToArray() : [];
        if (borrador.Length > 0) await QuitarLineaMovil(borrador[^1]);
        else await CancelarCantidadMovil(producto, 1m);
    }

    /// <summary>
    /// The server cancels whole lines and asks for a reason, so this opens the cancel form of the
    /// product's latest line of that quantity, or else its latest line, in the account view.
    /// </summary>
    private Task CancelarCantidadMovil(Guid producto, decimal cantidad)
    {
        var lineas = selectedOrder?.Lineas.Where(x => x.ProductoId == producto).ToList() ?? [];
        // For example, with lines of quantities 2, 1 and 3 and a requested quantity of 1, the
        // middle line is chosen. With no line of that quantity, the last one is chosen.
        if ((lineas.LastOrDefault(x => x.Cantidad == cantidad) ?? lineas.LastOrDefault()) is not { } linea) return Task.CompletedTask;
        StartCancelItem(linea);
        movilVista = "CUENTA";
        return Task.CompletedTask;
    }

    private async Task NotaMovil(LineaPedidoMovil linea, string? nota)
    {
        if (pedidoMovil?.Bloqueado == true || movilGuardando) return;
        linea.Nota = nota?.Trim(); await PersistirPedidoMovil();
    }

    public Task DescartarBorradorMovil() => DescartarPedidoMovil();
    private async Task DescartarPedidoMovil()
    {
        if (movilGuardando || busy || addingProduct) return;
        // The discard confirmation flag is cleared too, so a later discard asks again.
        pedidoMovil = null; movilDescartarConfirmado = false;
        await PersistirPedidoMovil(); await NotificarEstadoMovil();
    }

    /// <summary>
    /// Confirms the draft on the server and returns true on success or when there is nothing to
    /// send. The draft's account must be the one that is open.
    /// </summary>
    public async Task<bool> GuardarBorradorMovil()
    {
        if (!MovilRestaurante || OperacionMovilOcupada || pedidoMovil is null) return false;
        var cuentaId = pedidoMovil.CuentaId;
        if (selectedOrder?.Id != cuentaId)
        {
            SetError("Abre la cuenta del pedido antes de guardarlo.");
            movilVista = "MESAS"; movilSheet = true; return false;
        }

        // The confirming mark is undone by RestaurarPendiente if the server call fails.
        pedidoMovil.MarcarConfirmando();
        var pedido = pedidoMovil;
        var request = pedido.ToConfirmacion(OrderLocation(selectedOrder!), "", Guid.NewGuid(), normalizarCantidades: true);
        // A null request means nothing needs sending: the pending flag is cleared and the draft
        // stays on the device.
        if (request is null) { pedidoMovil.ConfirmacionPendiente = false; await PersistirPedidoMovil(); SetNotice("El pedido se guardó en este dispositivo."); return true; }

        try
        {
            movilGuardando = true;
            if (selectedOrder?.Id != cuentaId) return false;
            var cuenta = await Api.InsertarProductosComandaVerificados(cuentaId, branchId!.Value, request);
            ActualizarOrdenLocal(cuenta);
            // Another account may have been selected during the call. Only when it wasn't are
            // selectedOrder, the payment and the view updated.
            var aunSeleccionada = selectedOrder?.Id == cuenta.Id;
            if (aunSeleccionada)
            {
                selectedOrder = cuenta;
                SetDefaultPayment();
            }
            await Search();
            SetNotice("Pedido confirmado. Todavía no se envía a cocina.");
            if (aunSeleccionada) movilVista = "CUENTA";
            // Sets a destination only if none is pending; ContinuarDestinoMovil later uses it.
            movilDestino ??= "/panel";
            // The confirmed draft is done: its lines now live on the account.
            if (pedidoMovil == pedido) pedidoMovil = null;
            _ = PersistirPedidoMovil();
            return true;
        }
        catch (Exception ex)
        {
            pedido.RestaurarPendiente();
            // Leaves review mode when some line has a server id but was not sent to the kitchen,
            // or when the error is the unknown kind.
            if (pedido.Lineas.Any(x => x.Id != Guid.Empty && !x.EnviadaACocina) || pedido.ConfirmacionConError == PedidosMovilRestaurante.ErrorDesconocido)
                movilRevisandoPedido = false;
            SetError(ex.Message);
            _ = PersistirPedidoMovil();
            return false;
        }
        finally
        {
            movilGuardando = false;
            // Runs on success and on failure, after the flag is reset.
            await InvokeAsync(() => { StateHasChanged(); PedidosMovilRestaurante.NotificarAction?.Invoke("guardar", true); });
        }
    }

    /// <summary>
    /// Sends the selected account's pending items to the kitchen. It confirms the draft first,
    /// marks the send as running, reloads the account, and sends only if TienePendientesCocina is
    /// true.
    /// </summary>
    private async Task EnviarPedidoMovil()
    {
        if (busy || movilGuardando || addingProduct || movilEnviando) return;
        // Confirms the draft of the selected account first (the save refuses while a send runs)
        // and stops if that fails.
        var intentoGuardar = HayPedidoMovilCuentaSeleccionada && !await GuardarBorradorMovil();
        movilEnviando = true;
        try
        {
            if (intentoGuardar || selectedOrder is null || branchId is null) return;
            await Run(async () =>
            {
                var actualizada = await Api.GetComandaRestaurante(selectedOrder.Id, branchId.Value);
                selectedOrder = actualizada;
                ActualizarOrdenLocal(selectedOrder);
            });
            // Run records failures in error, so a failed reload stops the send here.
            if (error is not null) return;
            if (TienePendientesCocina)
            {
                await SendKitchen();
            }
            else SetNotice("La cuenta está confirmada. No hay productos pendientes de enviar a cocina.");
            if (error is null) movilVista = "CUENTA";
        }
        finally { movilEnviando = false; await NotificarEstadoMovil(); await InvokeAsync(StateHasChanged); }
    }

    /// <summary>
    /// Navigation guard. During an operation it blocks the move and keeps the target in
    /// movilDestino for ContinuarDestinoMovil; otherwise it persists the draft before leaving.
    /// </summary>
    private async Task AntesDeSalirMovil(LocationChangingContext contexto)
    {
        if (!MovilRestaurante) return;
        if (movilGuardando || busy || addingProduct || movilEnviando)
        {
            contexto.PreventNavigation(); movilDestino = contexto.TargetLocation; SetError("Espera unos segundos: se está guardando la operación en curso.");
            await InvokeAsync(StateHasChanged);
            return;
        }
        await PersistirPedidoMovil();
    }

    private async Task GuardarBorradorMovilSinSalir() => await GuardarBorradorMovil();
    private void CerrarSheetMovil() => movilSheet = false;

    private void UnirDesdeMovil()
    {
        movilSheet = false; movilVista = "CUENTA"; movilMasCuenta = true;
        ActivateJoinMode(); movilScrollUnir = true;
    }

    /// <summary>
    /// The single busy test shared by the phone and tablet actions.
    /// </summary>
    private bool OperacionMovilOcupada => busy || addingProduct || movilGuardando || movilEnviando;

    /// <summary>
    /// Clears the per-account panels, the pending scroll requests and the line actions, so they
    /// don't carry over to another account.
    /// </summary>
    private void ReiniciarPresentacionCuentaMovil()
    {
        movilMostrarCobro = movilMasCuenta = movilRevisandoPedido = false;
        movilScrollPedido = movilScrollCobro = movilScrollMas = movilScrollUnir = false;
        movilAccionesLinea.Clear();
    }

    private Task CobrarDesdeMovil()
    {
        if (OperacionMovilOcupada || selectedOrder is null) return Task.CompletedTask;
        CambiarVistaMovil("CUENTA"); movilMostrarCobro = true; movilScrollCobro = true;
        return InvokeAsync(StateHasChanged);
    }

    private Task AlternarMasCuentaMovil()
    {
        if (OperacionMovilOcupada) return Task.CompletedTask;
        movilMasCuenta = !movilMasCuenta; movilScrollMas = movilMasCuenta;
        return InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Runs after each render. It notifies state, performs at most one scroll, and brings the sheet
    /// dialog in line with movilSheet.
    /// </summary>
    private async Task DespuesDeRenderMovil()
    {
        await NotificarEstadoMovil();
        // Off the phone view the sheet is not on the page; while busy the open sheet stays as it
        // is and is synced on a later render.
        if (!MovilRestaurante) { mobileSheetVisible = false; return; }
        if (busy) return;
        if (movilScrollPedido || movilScrollCobro || movilScrollMas || movilScrollUnir)
        {
            // When several scroll requests are set, the join section wins, then more, then
            // checkout, then the draft.
            var destino = movilScrollUnir ? mobileJoinSection : movilScrollMas ? mobileMoreSection : movilScrollCobro ? mobileCheckoutSection : mobileDraftSection;
            // The flags are cleared before the JavaScript call, so a failing call is not retried
            // on every render.
            movilScrollPedido = movilScrollCobro = movilScrollMas = movilScrollUnir = false;
            try
            {
                await using var módulo = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/SelneVik.Shared/restaurant-product-picker.js");
                await módulo.InvokeVoidAsync("reviewOrder", destino);
            }
            catch (JSException) { SetNotice("La sección está disponible debajo de la cuenta."); }
        }
        if (MovilRestaurante && movilSheet != mobileSheetVisible && !busy)
        {
            try
            {
                await using var módulo = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/SelneVik.Shared/cash-confirmation.js");
                await módulo.InvokeVoidAsync(movilSheet ? "open" : "close", mobileSheetDialog);
                // mobileSheetVisible changes only after the call succeeds, so a failed open or
                // close is tried again on the next render.
                mobileSheetVisible = movilSheet;
            }
            catch (Exception ex) { SetError("No se pudo abrir el panel de la mesa. " + ex.Message); }
        }
    }

    private async Task ImprimirDesdeSheetMovil()
    {
        // Runs the render sync at once so the sheet closes before printing starts.
        movilSheet = false; await DespuesDeRenderMovil(); await PrintAccount();
    }
    protected override void OnParametersSet()
    {
        // On the first call modoAnterior is null, so only the mode is recorded. After that, a
        // change of mode clears the sheet and the pending destination, and entering phone mode
        // shows the base view.
        if (modoAnterior is { } anterior && anterior != MovilRestaurante)
        {
            movilSheet = false; movilDestino = null;
            if (MovilRestaurante) movilVista = VistaBaseMovil;
        }
        modoAnterior = MovilRestaurante;
    }

    private void ContinuarDestinoMovil()
    {
        if (busy || movilGuardando || movilEnviando || movilDestino is null) return;
        // The destination is cleared before navigating, so it is used once.
        var destino = movilDestino; movilDestino = null;
        Navigation.NavigateTo(destino);
    }

    private void MostrarProductoAgregado(Guid producto, string nombre, decimal cantidad, string? mesa, bool borrador)
    {
        if (disposed) return;
        LimpiarAvisoProducto();
        // The sequence number grows on each notice, so two notices for the same product are still
        // distinct.
        avisoProducto = new AvisoProductoAgregado(
            producto, nombre, cantidad, mesa, borrador, ++productoAvisoSecuencia);
        // Each notice gets its own timer; LimpiarAvisoProducto has already cancelled the previous
        // one.
        var timer = new CancellationTokenSource();
        productoAvisoTimer = timer;
        _ = OcultarProductoAgregado(timer);
        RefreshNotices();
    }

    private async Task OcultarProductoAgregado(CancellationTokenSource timer)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(2), timer.Token);
            await InvokeAsync(() =>
            {
                // The reference check stops an older timer from hiding a newer notice.
                if (!disposed && ReferenceEquals(productoAvisoTimer, timer))
                {
                    avisoProducto = null;
                    StateHasChanged();
                }
            });
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException) { }
        finally
        {
            // Clears the field only if it still holds this timer, so a newer timer is kept.
            if (ReferenceEquals(productoAvisoTimer, timer)) productoAvisoTimer = null;
            timer.Dispose();
        }
    }

    private void LimpiarAvisoProducto()
    {
        CancelNoticeTimer(ref productoAvisoTimer);
        avisoProducto = null;
    }

    /// <summary>
    /// New products can only be added to an account with a MesaId, in a chosen branch, with no
    /// operation running and no blocked draft.
    /// </summary>
    private bool PuedeCrearProductoNuevo
        => selectedOrder?.MesaId is not null
           && branchId is not null
           && !OperacionMovilOcupada
           && pedidoMovil?.Bloqueado != true;

    private void AbrirProductoNuevo()
    {
        if (!PuedeCrearProductoNuevo) return;
        nombreProductoNuevo = "";
        precioProductoNuevo = null;
        errorProductoNuevo = null;
        solicitudProductoNuevo = null;
        mostrarProductoNuevo = true;
    }

    private void CerrarProductoNuevo() => mostrarProductoNuevo = false;

    private async Task GuardarProductoNuevo()
    {
        if (!PuedeCrearProductoNuevo
            || selectedOrder is not { } cuenta
            || branchId is not { } sucursal)
            return;

        // Both name and price are required; `is not > 0m` rejects null as well as zero and
        // negative prices.
        var nombre = nombreProductoNuevo.Trim();
        if (nombre.Length is 0 || precioProductoNuevo is not > 0m)
        {
            errorProductoNuevo = "Escribe el nombre y el precio del producto.";
            return;
        }

        var comensal = ComensalActual;
        // The same request, with the same Guid, is reused while the name, price and diner are
        // unchanged, so a retry after a failure sends the same id. Any change creates a new
        // request.
        if (solicitudProductoNuevo is null
            || solicitudProductoNuevo.Nombre != nombre
            || solicitudProductoNuevo.Precio != precioProductoNuevo
            || solicitudProductoNuevo.NumeroComensal != comensal)
        {
            solicitudProductoNuevo = new NuevoProductoComandaRequest(
                Guid.NewGuid(),
                nombre,
                precioProductoNuevo.Value,
                comensal,
                true);
        }

        addingProduct = true;
        errorProductoNuevo = null;
        try
        {
            var actualizada = await Api.AgregarProductoNuevoComanda(
                cuenta.Id, sucursal, solicitudProductoNuevo);
            ActualizarOrdenLocal(actualizada);
            if (selectedOrder?.Id == actualizada.Id)
            {
                selectedOrder = actualizada;
                SetDefaultPayment();
            }
            mostrarProductoNuevo = false;
            SetNotice(nombre + " se registró y se agregó a " + actualizada.Mesa + ".");
            await Search();
        }
        catch (Exception ex) { errorProductoNuevo = ex.Message; }
        finally { addingProduct = false; }
    }
}
