/*
 * Drives the payment, tax and notice side of the restaurant operating screen. Computed properties
 * derive the amount to charge, applied payments, change, taxes and the account total after any
 * discount or courtesy from the selected order and the draft payment fields, and `PuedeCobrar`
 * with `MensajeCobro` turn them into a go/no-go check and a matching message. `OnInitializedAsync`
 * loads branches, ticket profile, approval policy and printing settings, then loads the branch and
 * starts live updates. Notices and errors share one pattern: each has its own timer that clears
 * the text unless a newer message has replaced it, and every render request is skipped once the
 * component is disposed.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SelneVik.Contracts;
using SelneVik.Shared.Clients;
using SelneVik.Shared.Dto;
using SelneVik.Shared.Printing;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace SelneVik.Shared.Components;

public partial class RestauranteOperativo : ComponentBase, IDisposable
{
    /// <summary>
    /// Cash only covers what card and transfer leave open, with negatives treated as zero: to
    /// charge 100, card 30, cash received 100 gives 70 applied.
    /// </summary>
    private decimal CashApplied => Math.Min(Math.Max(0m, cashReceived), Math.Max(0m, ImporteACobrar - Math.Max(0m, payCard) - Math.Max(0m, payTransfer)));
    private decimal PaymentTotal => Math.Round(CashApplied + payCard + payTransfer, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// With the figures above, the 30 of cash beyond the 70 applied is returned as change.
    /// </summary>
    private decimal ChangeDue => Math.Round(Math.Max(0m, cashReceived - CashApplied), 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Returns zero for an unknown, paused or out-of-stock product; otherwise stock, floored at
    /// zero, less the quantity already in the pending mobile order, again floored at zero.
    /// </summary>
    private decimal DisponibleProductoRestaurante(Guid id)
    {
        var p = products.FirstOrDefault(x => x.Id == id);
        if (p == null || p.VentaPausadaRestaurante || productosSinExistencia.Contains(id)) return 0m;
        var disponible = Math.Max(0m, p.ExistenciaActual);
        if (pedidoMovil != null)
            disponible -= pedidoMovil.Lineas.Where(x => x.ProductoId == id).Sum(x => x.Cantidad);
        return Math.Max(0m, disponible);
    }
    private bool CanAddProducts => selectedOrder != null || selectedTable != null || takeout || cuentaPersona;
    private bool TienePendientesCocina => selectedOrder is not null &&
        selectedOrder.Lineas.Any(x => x.Estado == "PENDIENTE" && x.ZonaCocinaId.HasValue);
    private bool TienePendientesSinZona => selectedOrder is not null &&
        selectedOrder.Lineas.Any(x => x.Estado == "PENDIENTE" && !x.ZonaCocinaId.HasValue);
    private bool PuedeEnviarACocina => !busy && TienePendientesCocina;
    /// <summary>
    /// Lines sent to a kitchen zone while kitchen tracking is off show a fixed label, pending lines
    /// without a zone are served directly, and any other state is shown with underscores turned
    /// into spaces.
    /// </summary>
    private string EstadoLinea(ComandaLineaDto line) =>
        !seguimientoCocina && line.ZonaCocinaId.HasValue && line.Estado is "ENVIADO" or "EN_PREPARACION" or "LISTO"
            ? "Enviado a cocina · sin confirmaciones"
            : line.Estado == "PENDIENTE" && !line.ZonaCocinaId.HasValue
                ? "Sin envío a cocina · servicio directo"
                : line.Estado.Replace('_', ' ');

    private decimal TotalRedondeado => TotalConAjuste();
    /// <summary>
    /// The optional arguments let a caller price a proposed discount or courtesy before it is
    /// applied; when omitted, the account's current values are used.
    /// </summary>
    private decimal TotalConAjuste(decimal? descuentoPropuesto = null, bool? cortesiaPropuesta = null)
    {
        if (selectedOrder is null) return 0;
        // Per-product courtesies take precedence and ignore the proposed values: 2 units at 50
        // with one courtesy unit and a rate of 0.16 gives 100 − 50 + 8 = 58.
        if (TieneCortesiasProducto)
        {
            var bruto = 0m; var cortesias = 0m; var impuesto = 0m;
            foreach (var grupo in selectedOrder.Lineas.GroupBy(x => x.ProductoId))
            {
                var importe = grupo.Sum(x => x.Cantidad * x.PrecioUnitario);
                // The courtesy is capped at the group's amount, so it can never make a product's
                // net negative.
                var cortesia = Math.Min(importe, grupo.Sum(x => Math.Round(CantidadCortesia(x) * x.PrecioUnitario, 2)));
                bruto += Math.Round(importe, 2); cortesias += Math.Round(cortesia, 2);
                impuesto += Math.Round((importe - cortesia) * grupo.First().TasaIva, 2);
            }
            return Math.Round(bruto - cortesias + impuesto, 2);
        }
        var igual = cortesiaPropuesta ?? cortesiaCuenta;
        var descuentoPosterior = descuentoPropuesto ?? descuentoCuenta;
        // Without a whole-account courtesy, the discount is taken off the stored total, floored at
        // zero: 250 less 30 gives 220, 250 less 300 gives 0.
        if (!igual && descuentoPosterior <= 0) return selectedOrder.Total;
        if (!igual) return Math.Round(Math.Max(0m, selectedOrder.Total - descuentoPosterior), 2, MidpointRounding.AwayFromZero);
        var brutoSel = igual ? selectedOrder.Lineas.Sum(x => x.Cantidad * x.PrecioUnitario) : Math.Max(0m, descuentoPosterior);
        decimal neto = 0m, totalRedondeado = 0m;
        // In the whole-account courtesy case the budget equals the gross sum, so each line is
        // covered in full and its net adds up to zero.
        foreach (var line in selectedOrder.Lineas)
        {
            var importe = line.Cantidad * line.PrecioUnitario;
            var cortesiaLinea = Math.Min(importe, brutoSel);
            brutoSel -= cortesiaLinea;
            neto += Math.Round(importe, 2) - Math.Round(cortesiaLinea, 2)
                + Math.Round((importe - cortesiaLinea) * line.TasaIva, 2);
            totalRedondeado += Math.Round(importe, 2) + Math.Round(importe * line.TasaIva, 2);
        }
        // Adding the gap between the stored total and the line-by-line recomputed total keeps any
        // rounding difference the order carries; the result is floored at zero.
        return Math.Round(Math.Max(0m, neto + (selectedOrder.Total - totalRedondeado)), 2, MidpointRounding.AwayFromZero);
    }
    /// <summary>
    /// The part of the stored total not explained by the line amounts.
    /// </summary>
    private decimal AjusteRedondeo => selectedOrder == null ? 0 : selectedOrder.Total - selectedOrder.Lineas.Sum(x => x.Importe);
    /// <summary>
    /// Sums, for one VAT rate, the tax of each product group on the selected order; local and
    /// remote mode run the same per-product calculation.
    /// </summary>
    private decimal ImpuestoConsolidado(decimal tasa)
    {
        if (Api?.RestauranteEnModoLocal == true)
        {
            var local = selectedOrder;
            return local == null ? 0m : local.Lineas
                .Where(x => x.TasaIva == tasa)
                .GroupBy(x => x.ProductoId)
                .Sum(GroupImpuestoProrrateado);
        }
        var remota = selectedOrder;
        return remota == null ? 0m : remota.Lineas
            .Where(x => x.TasaIva == tasa)
            .GroupBy(x => x.ProductoId)
            .Sum(GroupImpuestoProrrateado);
    }
    /// <summary>
    /// Lines carry their amount with tax, on the server as locally, so a product's tax is its amount less the base
    /// taken back out of it: 116.00 at a rate of 0.16 gives 16.00.
    /// </summary>
    private static decimal GroupImpuestoProrrateado(IGrouping<Guid, ComandaLineaDto> grupo)
    {
        // The base is rounded away from zero to two decimals and the tax absorbs the remainder:
        // 100 at 0.16 gives a base of 86.21 and a tax of 13.79.
        var importe = grupo.Sum(x => x.Importe);
        return importe - Math.Round(importe / (1m + grupo.First().TasaIva), 2, MidpointRounding.AwayFromZero);
    }
    private decimal TotalImpuestoConsolidado
    {
        get
        {
            var local = selectedOrder;
            // Each distinct rate is summed once, so lines sharing a rate are not counted twice.
            return local == null ? 0m : local.Lineas.Select(x => x.TasaIva).Distinct().Sum(ImpuestoConsolidado);
        }
    }
    /// <summary>
    /// In percentage mode the draft is a share of the stored total, e.g. 10% of 345.50 gives 34.55;
    /// otherwise it is taken as an amount.
    /// </summary>
    private decimal DescuentoBorradorImporte => selectedOrder is null ? 0m : descuentoPorcentaje ? Math.Round(selectedOrder.Total * descuentoBorrador / 100, 2, MidpointRounding.AwayFromZero) : descuentoBorrador;
    /// <summary>
    /// True while the draft differs from the applied adjustment in any way, which blocks charging
    /// until it is applied or dropped.
    /// </summary>
    private bool AjusteBorradorPendiente => cortesiaBorrador != cortesiaCuenta || DescuentoBorradorImporte != descuentoCuenta || motivoBorrador != motivoAjuste;

    /// <summary>
    /// When charging per diner the payment split is not required to match the full amount; any
    /// discount or courtesy needs a reason, and an open consumption split must be fully assigned.
    /// </summary>
    private bool PuedeCobrar =>
        !busy
        && !AjusteBorradorPendiente
        && !(MovilRestaurante && (HayPedidoMovilCuentaSeleccionada || CocinaBloqueaCobroMovil))
        && selectedOrder is { Lineas.Count: > 0 }
        && cashboxId.HasValue
        && cashboxes.Any(x => x.Id == cashboxId && x.Estatus == "ABIERTA")
        && (cobroPorComensal
        || Math.Abs(PaymentTotal - ImporteACobrar) <= 0.01m)
        && cashReceived >= 0
        && payCard >= 0
        && payTransfer >= 0
        && (!(cortesiaCuenta || descuentoCuenta > 0 || TieneCortesiasProducto)
        || !string.IsNullOrWhiteSpace(motivoAjuste))
        && (!(splitPanelOpen && splitMode == "CONSUMO") || ConsumptionComplete);
    /// <summary>
    /// Checks run in a fixed order and the first failing one supplies the message, so mobile-order
    /// and account problems are reported before cashbox and payment ones.
    /// </summary>
    private string MensajeCobro =>
        MovilRestaurante && HayPedidoMovilCuentaSeleccionada ? "Confirma y envía el pedido nuevo antes de cobrar." :
        MovilRestaurante && CocinaBloqueaCobroMovil ? MensajeCocinaMovil :
        selectedOrder is null ? "Selecciona una cuenta para cobrar." :
        selectedOrder.Lineas.Count == 0 ? "Agrega productos a la cuenta antes de cobrar." :
        AjusteBorradorPendiente ? "Aplica el ajuste o cierra el panel sin aplicarlo antes de cobrar." :
        splitPanelOpen && splitMode == "CONSUMO" && !ConsumptionComplete ? "Completa la asignación del consumo por persona antes de cobrar." :
        cashboxId is null ? "Selecciona una caja abierta." : !cashboxes.Any(x => x.Id == cashboxId && x.Estatus == "ABIERTA") ? "La caja seleccionada no está abierta. Actualiza o elige otra caja." :
        (cortesiaCuenta || descuentoCuenta > 0 || TieneCortesiasProducto) && string.IsNullOrWhiteSpace(motivoAjuste) ? "Captura el motivo del descuento o la cortesía." :
        cashReceived < 0 || payCard < 0 || payTransfer < 0 ? "Los importes de pago no pueden ser negativos." :
        (payCard + payTransfer > TotalRedondeado) ? "Tarjeta y transferencia no pueden superar el total de la cuenta." :
        $"Falta ajustar el pago: aplicado $ {Money(PaymentTotal)} de $ {Money(TotalRedondeado)}.";
    private bool ConsumptionComplete => selectedOrder != null && selectedOrder.Lineas.All(LineFullyAssigned);

    /// <summary>
    /// Each line counts only its shortfall, floored at zero, so an over-assigned line cannot offset
    /// another: quantity 3 with allocations 1 and 1 leaves 1, with 2 and 2 leaves 0.
    /// </summary>
    private decimal UnassignedQuantity => selectedOrder?.Lineas.Sum(line => Math.Max(0, line.Cantidad - AllocationFor(line.Id).Sum())) ?? 0;
    /// <summary>
    /// Adds ConsumptionShare for each person index from 0 up to splitPeople − 1; zero people gives
    /// 0.
    /// </summary>
    private decimal ConsumptionShareTotal => Enumerable.Range(0, splitPeople).Sum(ConsumptionShare);
    /// <summary>
    /// The selected branch's ticket message wins, then the company profile's, then a fixed default.
    /// </summary>
    private string MensajeTicketRestaurante =>
        !string.IsNullOrWhiteSpace(branches.FirstOrDefault(x => branchId.HasValue && x.Id == branchId)?.MensajeTicket)
            ? branches.First(x => branchId.HasValue && x.Id == branchId).MensajeTicket!
            : string.IsNullOrWhiteSpace(perfilTicket?.MensajeTicket) ? "¡Gracias por su visita!" : perfilTicket!.MensajeTicket!;
    protected override async Task OnInitializedAsync()
    {
        // The handler is attached before any awaited call, so navigation during loading is still
        // seen.
        Navigation.LocationChanged += UbicacionCambiada;
        try
        {
            if (!Api.RestauranteEnModoLocal)
            {
                try
                {
                    var conexion = await Api.MercadoPagoConnection(false);
                    // Checkout counts as active only when the connection is enabled, checkout is
                    // on, no reconnection is needed and a seller id is present; a failed query
                    // leaves it off.
                    mercadoPagoCheckoutActivo = conexion.Habilitado && conexion.CheckoutActivo && !conexion.RequiereReconexion
                        && !string.IsNullOrWhiteSpace(conexion.VendedorId);
                }
                catch
                {
                    mercadoPagoCheckoutActivo = false;
                }
            }

            var all = await Api.GetSucursales();
            branches = all.Where(x => x.Activa).ToList();
            try { perfilTicket = await Api.PerfilEmpresa(); } catch { perfilTicket = null; }
            if (!Api.RestauranteEnModoLocal)
            {
                // Adjustments skip approval only when the policy mode is LIBRE, compared without
                // regard to case; a failed request keeps approvals required.
                try { ajustesSinAprobacion = (await Api.GetPoliticaAprobaciones()).Modo.Equals("LIBRE", StringComparison.OrdinalIgnoreCase); }
                catch { ajustesSinAprobacion = false; }
            }
            // Branch choice is layered and the last match wins: first active branch, then the
            // printing configuration's cashbox branch, then the preferred initial branch, each
            // only if it is among the active branches.
            branchId = branches.FirstOrDefault()?.Id;
            ConfiguracionImpresionPos config;
            try
            {
                config = await Impresion.ObtenerConfiguracion();
            }
            catch (InvalidOperationException) { config = new ConfiguracionImpresionPos(); }
            if (config.SucursalCajaId.HasValue && branches.Any(s => s.Id == config.SucursalCajaId))
                branchId = config.SucursalCajaId;
            var preferida = SucursalInicialPreferida;
            if (preferida.HasValue && branches.Any(x => x.Id == preferida.Value))
                branchId = preferida.Value;
            // Nothing is loaded when there is no active branch.
            if (branchId != null) await Load();
            if (!Api.RestauranteEnModoLocal)
            {
                try { takeoutChannels = await Api.GetCatalogoDetalle("canales-pedido"); }
                catch { takeoutChannels = []; }
            }
            // The mobile order is restored after the branch load, then live updates connect and
            // periodic reconciliation runs in the background until liveRefresh is cancelled.
            await RestaurarPedidoMovil();
            await EnsureRealtimeConnected();
            _ = ReconciliacionPeriodicaAsync(liveRefresh.Token);
        }
        catch (Exception ex)
        {
            // Any other failure during startup is shown as an error instead of escaping the
            // component.
            SetError(ex.Message);
        }
    }

    /// <summary>
    /// Matches the connectivity message with or without the accent, ignoring case.
    /// </summary>
    private static bool EsAvisoConectividad(string? message) =>
        !string.IsNullOrWhiteSpace(message) &&
        (message.Contains("requiere conexión", StringComparison.OrdinalIgnoreCase)
         || message.Contains("requiere conexion", StringComparison.OrdinalIgnoreCase));

    private async Task ShowNotice(string message) => SetNotice(message);

    /// <summary>
    /// The field is cleared before cancelling so the pending clear task no longer matches it; a
    /// source its task has already disposed is ignored.
    /// </summary>
    private static void CancelNoticeTimer(ref CancellationTokenSource? timer)
    {
        var current = timer;
        timer = null;
        try { current?.Cancel(); } catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// A new notice replaces the previous one and its timer, and clears itself after 1.8 seconds
    /// unless replaced first.
    /// </summary>
    private void SetNotice(string message)
    {
        if (disposed) return;
        DismissNotice();
        var timer = new CancellationTokenSource();
        noticeTimer = timer;
        notice = message;
        _ = ClearNoticeAfterDelay(timer);
        _ = RefreshNotices();
    }

    /// <summary>
    /// Rendering is marshalled through InvokeAsync, and failures raised because the component was
    /// disposed meanwhile are swallowed.
    /// </summary>
    private async Task RefreshNotices()
    {
        if (disposed) return;
        try { await InvokeAsync(() => { if (!disposed) StateHasChanged(); }); }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) when (disposed) { }
    }

    private async Task ClearNoticeAfterDelay(CancellationTokenSource timer)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(1.8), timer.Token);
            await InvokeAsync(() =>
            {
                // The check against the current timer keeps a late delay from wiping a newer
                // notice.
                if (!disposed && noticeTimer == timer)
                {
                    notice = null;
                    StateHasChanged();
                }
            });
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
        finally
        {
            // Each task disposes its own source, and clears the field only if no newer timer took
            // its place.
            if (noticeTimer == timer) noticeTimer = null;
            timer.Dispose();
        }
    }

    private void DismissNotice()
    {
        CancelNoticeTimer(ref noticeTimer);
        notice = null;
    }

    private void DismissError()
    {
        CancelNoticeTimer(ref errorTimer);
        error = null;
    }

    /// <summary>
    /// Errors clear the product notice first and stay for 8 seconds, longer than notices.
    /// </summary>
    private void SetError(string message)
    {
        if (disposed) return;
        LimpiarAvisoProducto();
        DismissError();
        var timer = new CancellationTokenSource();
        errorTimer = timer;
        error = message;
        _ = ClearErrorAfterDelay(timer);
        _ = RefreshNotices();
    }

    private async Task ClearErrorAfterDelay(CancellationTokenSource timer)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(8), timer.Token);
            await InvokeAsync(() =>
            {
                if (!disposed && errorTimer == timer)
                {
                    error = null;
                    StateHasChanged();
                }
            });
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
        finally
        {
            if (errorTimer == timer) errorTimer = null;
            timer.Dispose();
        }
    }

    private async Task MarkAllReady()
    {
        if (busy || !KitchenVisible.Any())
        {
            return;
        }

        showMarkAllConfirm = false;
        error = null;

        try
        {
            busy = true;
            StateHasChanged();

            // The list is copied before the loop because the reload afterwards rebuilds the
            // kitchen view; calls run one at a time, and a failure stops the rest while earlier
            // items stay marked ready.
            var tickets = KitchenVisible.ToList();
            foreach (var ticket in tickets)
            {
                await Api.MarcarProductoListo(
                    ticket.ComandaId,
                    branchId!.Value,
                    ticket.DetalleId);
            }

            await ShowNotice($"{tickets.Count} productos marcados como listos.");
            await Load(false);
        }
        catch (Exception ex)
        {
            SetError(ex.Message);
        }
        finally
        {
            busy = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Treats an error as an inventory shortage when its message names stock, inventory or
    /// ingredients, or when its Data carries the INVENTARIO_INSUFICIENTE code; a missing code
    /// simply does not match.
    /// </summary>
    private static bool EsFaltaInventario(Exception ex)
    {
        return ex.Message.Contains("existencias", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("inventario", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("ingredientes", StringComparison.OrdinalIgnoreCase)
            || (ex.Data["Codigo"] as string) == "INVENTARIO_INSUFICIENTE";
    }

    private async Task MarkAllDelivered()
    {
        if (busy || readyForDelivery.Count == 0) return;
        showDeliverAllConfirm = false;
        error = null;
        try
        {
            try
            {
                busy = true;
                var tickets = readyForDelivery.ToList();
                foreach (var ticket in tickets)
                    await Api.MarcarProductoEntregado(ticket.ComandaId, branchId!.Value, ticket.DetalleId);

                SetNotice($"{tickets.Count} productos confirmados como entregados.");
                await Load(false);
            }
            catch (Exception ex)
            {
                // A connectivity failure becomes a notice saying local operation continues, not an
                // error.
                if (EsAvisoConectividad(ex.Message))
                    SetNotice("Esta acción requiere conexión. La operación local continúa y se reintentará cuando la conexión esté disponible.");
                else
                    SetError(ex.Message);
            }
        }
        finally
        {
            busy = false;
            // The busy flag is reset on every path and the screen refreshed through the renderer.
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task CambiarSucursal()
    {
        // In tablet mode the open account, table, split, local adjustment and covers are reset,
        // since they belong to the old branch.
        if (TabletRestaurante)
        {
            selectedOrder = null;
            selectedTable = null;
            tabletCuentaAbierta = false;
            ResetSplit();
            LimpiarAjusteLocal();
            covers = 1;
        }
        // The product catalog state is reset for every change so the new branch loads its own
        // categories and favourites; live updates are reconnected after the reload.
        productCategoriesLoaded = false;
        productCategoryId = null;
        productMode = "FAVORITOS";
        productSearchVersion++;
        productSearching = false;
        products = [];
        productTotal = 0;
        await Load();
        await EnsureRealtimeConnected();
    }

}
