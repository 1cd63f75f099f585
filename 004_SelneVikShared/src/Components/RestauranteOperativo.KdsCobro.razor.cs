/*
 * Handles the kitchen display and the charge screen of the restaurant component: reading scans to
 * mark kitchen lines ready, building and filtering kitchen cards, marking and cancelling lines,
 * and charging the selected account. Kitchen lines come from the kitchen and readyForDelivery
 * lists and are grouped by ComandaId into cards, which EnEstadoKds, CoincideBusquedaKds and
 * ZonaVisibleKds filter. Actions that change data call Api, usually through Run, which sets busy
 * and turns exceptions into notices or errors, and then reload with Load(false). Charge checks the
 * account, builds the payment list from the selected payment mode or from the per-diner split,
 * checks approval of adjustments, charges, and then clears the account state.
 */
using System.Numerics;
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using SelneVik.Contracts;
using SelneVik.Shared.Dto;
using SelneVik.Shared.Services;
using Microsoft.AspNetCore.Components;

namespace SelneVik.Shared.Components;

public partial class RestauranteOperativo
{
    /// <summary>
    /// Clears the input before processing, so a failed scan is not left in the box. A bare daily
    /// number marks every pending line of that one active order as ready. Any other text, or an
    /// https URL's "orden" parameter, goes to the server as a QR confirmation. kdsLeyendo makes a
    /// second read that arrives while one is running be ignored.
    /// </summary>
    private async Task ProcesarLecturaKds()
    {
        // The `is not { } restaurantBranchId` pattern both rejects a null branchId and binds its
        // value for the API calls below.
        if (kdsLeyendo || string.IsNullOrWhiteSpace(kdsLectura) || branchId is not { } restaurantBranchId) return;
        kdsLeyendo = true; kdsAvisoError = false;
        var lectura = kdsLectura.Trim();
        kdsLectura = "";
        try
        {
            // Accepts a bare order number of up to six digits, optionally preceded by "PRITERIA:"
            // and/or "#" (case-insensitive). For example, "#  42" and "priteria:42" both read as
            // 42.
            var numeroDirecto = System.Text.RegularExpressions.Regex.Match(
                lectura, @"^(?:PRITERIA:)?#?\s*(\d{1,6})$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (numeroDirecto.Success)
            {
                // The regex allows at most six digits, so int.Parse cannot overflow here.
                var numero = int.Parse(numeroDirecto.Groups[1].Value);
                // Both lists are searched because one order can have lines still cooking and lines
                // already waiting for delivery.
                var grupo = kitchen.Concat(readyForDelivery).Where(x => x.NumeroDiario == numero).ToList();
                if (grupo.Count == 0)
                    throw new InvalidOperationException($"No hay una comanda activa con el número {numero}.");
                // When the number matches lines of more than one ComandaId, no order is picked, so
                // no lines of the wrong order get marked.
                if (grupo.Select(x => x.ComandaId).Distinct().Count() > 1)
                    throw new InvalidOperationException(
                        $"Hay varias comandas activas con el número {numero}. Escanea el QR del producto o márcala desde su tarjeta.");
                // Lines already "LISTO" are skipped, so scanning a finished order again makes no
                // API calls.
                var pendientes = grupo.Where(x => x.Estado != "LISTO").ToList();
                if (pendientes.Count == 0) kdsAviso = $"La comanda {numero} ya estaba preparada; sin cambios.";
                else
                {
                    // Calls run one after another; if one throws, lines marked before it stay
                    // ready and the catch shows the error.
                    foreach (var line in pendientes)
                        await Api.MarcarProductoListo(line.ComandaId, restaurantBranchId, line.DetalleId);
                    // grupo has at least one element here, so grupo[0] is safe; with 3 pending
                    // lines the text ends "3 productos listos para entregar."
                    kdsAviso = $"Comanda {numero} · {grupo[0].Mesa}: {pendientes.Count} " +
                               (pendientes.Count == 1 ? "producto listo" : "productos listos") + " para entregar.";
                }
            }
            else
            {
                var texto = lectura;
                // Text that is not an absolute URL is sent as it stands; a URL must be https with
                // exactly this path.
                if (Uri.TryCreate(lectura, UriKind.Absolute, out var uri))
                {
                    if (uri.Scheme != Uri.UriSchemeHttps
                        || uri.AbsolutePath != "/restaurante/cocina-escanear")
                    {
                        throw new InvalidOperationException("El código no corresponde a una orden de cocina.");
                    }
                    // Takes the first "orden=" parameter, drops its six-character prefix and
                    // unescapes it, so "?a=1&orden=X%2FY" gives "X/Y"; without the parameter the
                    // text becomes empty and is rejected below.
                    var parametro = uri.Query.TrimStart('?').Split('&')
                        .FirstOrDefault(p => p.StartsWith("orden=", StringComparison.Ordinal));
                    texto = parametro is null ? "" : Uri.UnescapeDataString(parametro[6..]);
                }
                if (string.IsNullOrWhiteSpace(texto))
                    throw new InvalidOperationException("El código no corresponde a una orden de cocina.");
                // Confirming a QR needs the server, so in local mode only the numeric path works.
                if (Api.RestauranteEnModoLocal)
                    throw new InvalidOperationException("Sin conexión no se puede leer el QR del ticket. "
                        + "Escribe el número de comanda o marca el producto en su tarjeta.");
                var resultado = await Api.ConfirmarCocinaQr(texto);
                kdsAviso = resultado.YaEstabaLista
                    ? $"Ya estaba listo: {resultado.Cantidad:0.##} × {resultado.Producto}."
                    : $"Listo por QR: {resultado.Cantidad:0.##} × {resultado.Producto}.";
            }
            // Failures while reloading also reach the catch and show as a KDS error.
            await Load(false);
        }
        catch (Exception ex)
        {
            kdsAvisoError = true;
            kdsAviso = ex.Message;
        }
        finally
        {
            kdsLeyendo = false;
            StateHasChanged();
            // Task.Yield lets the render started by StateHasChanged run before focus returns to
            // the scan input, so the next scan needs no click.
            try
            {
                await Task.Yield();
                await kdsQrRef.FocusAsync();
            }
            catch
            {
                // El navegador puede perder el foco durante actualizaciones de Blazor.
            }
        }
    }
    /// <summary>
    /// Any code not listed, including "PARA_LLEVAR", shows as "Para llevar".
    /// </summary>
    private static string NombreTipoKds(string tipo) => tipo switch
    {
        "MESA" => "Mesa",
        "PERSONA" => "Persona",
        "DELIVERY" => "Delivery",
        _ => "Para llevar"
    };
    /// <summary>
    /// Choosing the active filter again switches back to "ACTIVAS", which EnEstadoKds treats as
    /// matching every card.
    /// </summary>
    private void AlternarEstadoKds(string estado) => kdsEstado = kdsEstado == estado ? "ACTIVAS" : estado;
    /// <summary>
    /// "RETRASADAS" means still in preparation with at least KdsMinutosRetraso minutes since the
    /// oldest pending line was sent.
    /// </summary>
    private bool EnEstadoKds(ComandaKds x) => kdsEstado switch
    {
        "PREPARACION" => x.Estado == "PREPARACION",
        "LISTAS" => x.Estado == "LISTAS",
        "RETRASADAS" => x.Estado == "PREPARACION" && x.Minutos >= KdsMinutosRetraso,
        _ => true
    };
    private bool CoincideBusquedaKds(ComandaKds x)
    {
        if (string.IsNullOrWhiteSpace(kdsBusqueda)) return true;
        var q = kdsBusqueda.Trim();
        return x.Cuenta.Contains(q, StringComparison.OrdinalIgnoreCase)
            || x.Numero.Contains(q, StringComparison.OrdinalIgnoreCase)
            || x.Lineas.Any(l => l.Producto.Contains(q, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// An empty zone shows all lines, "GENERAL" shows lines without a zone, and any other value
    /// must parse as a Guid and match; a value that does not parse hides every line.
    /// </summary>
    private bool ZonaVisibleKds(CocinaLineaDto x)
    {
        if (string.IsNullOrEmpty(selectedKitchenZone)) return true;
        return selectedKitchenZone == "GENERAL" ? x.ZonaCocinaId is null
            : Guid.TryParse(selectedKitchenZone, out var id) && x.ZonaCocinaId == id;
    }
    /// <summary>
    /// Zone filtering happens before grouping, so a card holds only the lines of the visible zone,
    /// and its state and minutes come from those lines alone.
    /// </summary>
    private List<ComandaKds> ComandasKds()
    {
        // Grouping first keeps ToDictionary from throwing when orders holds the same Id twice.
        var tipos = orders.GroupBy(o => o.Id).ToDictionary(g => g.Key, g => g.First().TipoAtencion);
        return kitchen.Concat(readyForDelivery).Where(ZonaVisibleKds).GroupBy(x => x.ComandaId).Select(g =>
        {
            // false sorts before true, so pending lines come first, oldest sent first; lineas[0]
            // is the oldest pending line, or the oldest line when all are ready.
            var lineas = g.OrderBy(x => x.Estado == "LISTO").ThenBy(x => x.EnviadoEn).ToList();
            var x = lineas[0];
            // The order's type is used when known; otherwise a line with a table counts as "MESA"
            // and one without as takeout, and "MOSTRADOR" is shown as takeout.
            var tipo = tipos.TryGetValue(g.Key, out var t) ? t : x.MesaId is not null ? "MESA" : "PARA_LLEVAR";
            if (tipo == "MOSTRADOR") tipo = "PARA_LLEVAR";
            var listas = lineas.All(y => y.Estado == "LISTO");
            // Minutes count from the oldest pending line, or from the oldest line once all are
            // ready; lines sent at 10:00 (ready) and 10:05 (pending) give 15 at 10:20.
            var momento = listas ? lineas.Min(y => y.EnviadoEn)
                : lineas.Where(y => y.Estado != "LISTO").Min(y => y.EnviadoEn);
            return new ComandaKds(g.Key,
                string.IsNullOrWhiteSpace(x.Mesa) ? "Para llevar" : x.Mesa,
                NumeroComanda.Titulo(x.ComandaId, x.NumeroDiario, x.NumeroLocal),
                tipo, listas ? "LISTAS" : "PREPARACION", MinutosDesde(momento), lineas);
        }).ToList();
    }
    /// <summary>
    /// An Unspecified kind is read as UTC. The result is clamped at 0 so a timestamp in the future
    /// never shows as negative, and the cast truncates, so 4.9 minutes shows as 4.
    /// </summary>
    private static int MinutosDesde(DateTime momento)
    {
        var utc = momento.Kind == DateTimeKind.Local ? momento.ToUniversalTime()
            : DateTime.SpecifyKind(momento, DateTimeKind.Utc);
        return Math.Max(0, (int)(DateTime.UtcNow - utc).TotalMinutes);
    }

    /// <summary>
    /// busy stays true for the whole loop, which blocks other actions; one call per line, marking
    /// it ready or delivered according to listo, and a failure partway leaves the earlier lines
    /// changed and is reported by SetError.
    /// </summary>
    private async Task MarcarGrupoCocina(List<CocinaLineaDto> lineas, bool listo)
    {
        if (busy || lineas.Count == 0 || branchId is not { } restaurantBranchId) return;
        error = null;
        try
        {
            busy = true; StateHasChanged();
            foreach (var line in lineas)
            {
                if (listo)
                    await Api.MarcarProductoListo(line.ComandaId, restaurantBranchId, line.DetalleId);
                else
                    await Api.MarcarProductoEntregado(line.ComandaId, restaurantBranchId, line.DetalleId);
            }
            await ShowNotice(listo
                ? $"Comanda lista: {lineas.Count} productos."
                : $"Entrega confirmada: {lineas.Count} productos.");
            await Load(false);
        }
        catch (Exception ex) { SetError(ex.Message); }
        finally { busy = false; StateHasChanged(); }
    }
    /// <summary>
    /// branchId!.Value throws when no branch is set, and Run shows that as an error; the reload is
    /// not awaited, so the notice appears at once.
    /// </summary>
    private async Task MarkReady(CocinaLineaDto line) => await Run(async () =>
    {
        selectedOrder = await Api.MarcarProductoListo(line.ComandaId, branchId!.Value, line.DetalleId);
        ActualizarOrdenLocal(selectedOrder);
        SetNotice($"{line.Producto} marcado como listo.");
        _ = Load(false);
    });

    private async Task MarkDelivered(CocinaLineaDto line) => await Run(async () =>
    {
        selectedOrder = await Api.MarcarProductoEntregado(line.ComandaId, branchId!.Value, line.DetalleId);
        ActualizarOrdenLocal(selectedOrder);
        SetNotice($"Entrega confirmada: {line.Producto}.");
        _ = Load(false);
    });

    /// <summary>
    /// Only removes the line that StartCancelItem put into edit mode. The order id and trimmed
    /// reason are taken before Run, so the request uses the values from the moment of the click.
    /// </summary>
    private async Task RemoveOrderItem(ComandaLineaDto line)
    {
        if (selectedOrder is null || cancelItemId != line.Id) return;
        var orderId = selectedOrder.Id;
        var reason = cancelReason.Trim();
        await Run(async () =>
        {
            selectedOrder = await Api.QuitarProductoComanda(orderId, branchId!.Value, line.Id,
                reason, cancelShiftCode);
            // While cash received follows the total automatically, it is set to the new, lower
            // total.
            if (cashReceivedAuto) cashReceived = selectedOrder.Total;
            // The edit fields are cleared only after the server accepts the removal; on failure
            // the reason stays for a retry.
            cancelItemId = null; cancelReason = ""; cancelShiftCode = "";
            SetNotice($"Se canceló {line.Producto}. Motivo: {reason}");
            ActualizarOrdenLocal(selectedOrder);
            if (cashReceivedAuto) cashReceived = selectedOrder.Total;
        });
    }

    private void StartCancelItem(ComandaLineaDto line)
    {
        cancelItemId = line.Id;
        cancelReason = "";
        cancelShiftCode = "";
    }

    private void CancelItemEdit()
    {
        cancelItemId = null;
        cancelReason = "";
        cancelShiftCode = "";
    }

    /// <summary>
    /// Checks run before Run and each one stops with an error: unsaved mobile items, the kitchen
    /// blocking a mobile charge, and approval-bound settings while in local mode. After that,
    /// either it goes to the Mercado Pago checkout or it charges directly and resets the account.
    /// </summary>
    private async Task Charge()
    {
        if (selectedOrder is null || cashboxId is null || busy || movilGuardando || movilEnviando) return;
        if (MovilRestaurante && HayPedidoMovilCuentaSeleccionada)
        {
            SetError("Guarda los productos nuevos de esta cuenta antes de cobrar. La cuenta no se ha cerrado.");
            return;
        }
        if (MovilRestaurante && CocinaBloqueaCobroMovil)
        {
            SetError(MensajeCocinaMovil);
            return;
        }
        // Rejected only when all three hold: local mode, at least one of these options is set, and
        // adjustments need approval.
        if (Api.RestauranteEnModoLocal && (cobroMercadoPagoOnline
            || descuentoCuenta > 0m
            || cortesiaCuenta
            || TieneCortesiasProducto)
            && !AjustesSinAprobacion)
        {
            SetError(
                "Los pagos en línea, descuentos y cortesías con aprobación requieren "
                + "conexión para validarse. La cuenta se conserva.");
            return;
        }
        await Run(async () =>
        {
            if (cobroMercadoPagoOnline)
            {
                if (descuentoCuenta > 0m || cortesiaCuenta || TieneCortesiasProducto)
                    throw new InvalidOperationException(
                        "El Checkout Pro de restaurante no admite descuentos o cortesías en esta versión.");
                // Return URLs are built from the app base; the full page load hands control to the
                // checkout without clearing the account here.
                checkoutMercadoPago = await Api.CreateMercadoPagoRestaurantCheckout(
                    selectedOrder.Id, cashboxId.Value, Navigation.BaseUri + "mercado-pago/resultado",
                    Navigation.BaseUri + "mercado-pago/pendiente",
                    Navigation.BaseUri + "mercado-pago/error");
                Navigation.NavigateTo(checkoutMercadoPago.Url, forceLoad: true);
                return;
            }
            // Instantánea de la cuenta que se cobra; su huella viaja con el cobro.
            var cuentaPorCobrar = selectedOrder;
            // The fingerprint is computed from the snapshot before any await, so the request
            // carries the account as it was when charging began.
            var huellaCuenta = SelneVik.Contracts.Offline.HuellaCuentaRestaurante.Calcular(cuentaPorCobrar);
            var payments = new List<CobrarComandaPagoRequest>();
            // One payment per diner with a positive share. For cash, an amount received above the
            // share is recorded so change can be given; otherwise the received amount equals the
            // share.
            if (cobroPorComensal && TotalRedondeado > 0m)
            {
                foreach (var (numero, parte) in ComensalesCobro().Where(x => x.Importe > 0m))
                {
                    var metodo = MetodoComensal(numero);
                    var recibido = metodo == "EFECTIVO" && RecibidoComensal(numero) > parte
                        ? RecibidoComensal(numero) : parte;
                    payments.Add(new CobrarComandaPagoRequest(metodo, parte, recibido,
                        null, numero));
                }
            }
            else
            {
                // Zero amounts are left out; card and transfer record the received amount as equal
                // to the applied one.
                if (CashApplied > 0m)
                    payments.Add(new("EFECTIVO", CashApplied, cashReceived));
                if (payCard > 0m)
                    payments.Add(new("TARJETA", payCard, payCard));
                if (payTransfer > 0m)
                    payments.Add(new("TRANSFERENCIA", payTransfer, payTransfer));
            }
            if (descuentoCuenta > 0m || cortesiaCuenta || TieneCortesiasProducto)
            {
                // In local mode the local setting decides; online, the server policy is read, and
                // only "LIBRE" (any case) skips approval.
                var requiereAprobacion = Api.RestauranteEnModoLocal
                    ? !AjustesSinAprobacion
                    : !(await Api.GetPoliticaAprobaciones()).Modo.Equals("LIBRE", StringComparison.OrdinalIgnoreCase);
                if (requiereAprobacion)
                {
                    if (autorizacionAjusteId is null)
                        throw new InvalidOperationException("Solicita la aprobación del descuento o cortesía antes de cobrar.");
                    // The request's state is read from the server at charge time, and anything
                    // other than "APROBADA" stops the charge with a message for that state.
                    var estado = await Api.EstadoAjusteVenta(autorizacionAjusteId.Value);
                    if (estado.Estado != "APROBADA")
                        throw new InvalidOperationException(estado.Estado == "RECHAZADA"
                            ? "La solicitud fue rechazada."
                            : estado.Estado == "VENCIDA"
                                ? "La solicitud de aprobación venció."
                                : "La solicitud aún está pendiente de aprobación.");
                    estadoAprobacion = "Aprobado por " + estado.Supervisor;
                }
            }
            var ticket = await Api.CobrarComanda(cuentaPorCobrar.Id, branchId!.Value,
                new CobrarComandaRequest(cashboxId.Value, payments, null,
                    descuentoCuenta, cortesiaCuenta, motivoAjuste, autorizacionAjusteId,
                    huellaCuenta, Math.Max(0m, propinaCobro)));
            if (MovilRestaurante)
            {
                movilVista = VistaBaseMovil;
                movilSheet = false;
            }
            // Imprimir antes de limpiar la cuenta: el botón manual conserva el ticket y el modal reutiliza los mismos datos.
            pendingPrintTicket = ticket;
            // The modal is shown only with native printing; otherwise the notice is shown now and
            // the ticket stays in pendingPrintTicket.
            showPrintTicketModal = Impresion.EsNativa;
            if (!showPrintTicketModal)
                SetNotice($"Cuenta cobrada. Ticket {ticket.Folio}, total ${Money(ticket.Total)}.");
            // Every account field is reset so the next account starts empty; the reload is not
            // awaited.
            selectedOrder = null; selectedTable = null; tabletCuentaAbierta = false; takeout = takeoutSoloDelivery = takeoutMostrador = false; takeoutName = "";
            takeoutChannelId = null;
            descuentoCuenta = 0m;
            propinaCobro = 0m;
            cobroPorComensal = false;
            metodosComensal.Clear();
            recibidoComensal.Clear();
            cortesiaCuenta = false;
            motivoAjuste = "";
            autorizacionAjusteId = null;
            estadoAprobacion = "Pendiente";
            ajusteLibreCuentaId = null;
            PrepararBorradorAjuste();
            _ = Load(false);
        });
    }

    private async Task PrintPendingTicket()
    {
        // El ticket forma parte de la operación y nunca detiene el cobro.
        if (pendingPrintTicket is null) return;
        printingTicket = true;
        try
        {
            // WaitAsync stops waiting after 5 seconds. On a timeout or error the modal and the
            // pending ticket stay, so the operator can try again or skip.
            await Impresion.ImprimirTicket(pendingPrintTicket).WaitAsync(TimeSpan.FromSeconds(5));
            SetNotice($"Ticket {pendingPrintTicket.Folio} enviado a imprimir. Verifica el papel.");
            showPrintTicketModal = false;
            pendingPrintTicket = null;
        }
        catch (Exception ex) { SetError("No se pudo imprimir el ticket: " + ex.Message); }
        finally { printingTicket = false; }
    }

    private void SkipPendingTicketPrint()
    {
        if (pendingPrintTicket is not null)
            SetNotice($"Cuenta cobrada. Ticket {pendingPrintTicket.Folio} no impreso.");
        showPrintTicketModal = false;
        pendingPrintTicket = null;
    }

    /// <summary>Ejecuta una acción de UI y aplica la regla offline-first para cualquier excepción.</summary>
    private async Task Run(Func<Task> action)
    {
        // busy and error are set before the notice is dismissed and the action runs, so buttons
        // are blocked while it works.
        busy = true; error = null;
        // Cualquier acción del operador descarta el aviso de deshacer.
        DismissNotice();
        try { await action(); }
        catch (Exception ex)
        {
            // Messages that EsAvisoConectividad recognizes are shown as a notice, not as an error.
            if (EsAvisoConectividad(ex.Message))
            {
                SetNotice("Esta acción requiere conexión. La operación local continúa y se reintentará cuando la " +
                          "conexión esté disponible.");
            }
            else SetError(ex.Message);
        }
        finally
        {
            busy = false;
            // Recargar dentro del finally y con `busy` todavía true colisionaría
            // con la guarda de concurrencia; se difiere al siguiente despacho.
            if (refreshQueued)
            {
                refreshQueued = false;
                // InvokeAsync queues the reload on the renderer's dispatcher, and it is not
                // awaited.
                _ = InvokeAsync(() => Load(false));
            }
        }
    }

    /// <summary>
    /// The same three conditions that Charge checks for discounts and courtesies.
    /// </summary>
    private bool AjusteAplicado => cortesiaCuenta || descuentoCuenta > 0m || TieneCortesiasProducto;

    private bool AjustesSinAprobacion => Api.RestauranteEnModoLocal
        ? Api.AjustesSinAprobacionLocal
        : ajustesSinAprobacion;

    /// <summary>
    /// Rounds to cents away from zero (2.345 becomes 2.35), turns negative amounts into 0, then
    /// spreads the payment again.
    /// </summary>
    private void PonerPropina(decimal monto)
    {
        propinaCobro = Math.Max(0m, Math.Round(monto, 2, MidpointRounding.AwayFromZero));
        PropinaCambiada();
    }

    /// <summary>
    /// Lines are grouped by diner number, with lines without one in a null group. ImporteACobrar is
    /// split in proportion to each group's subtotal, and the last group gets the remainder so the
    /// shares add up exactly. For 100 over three equal subtotals this gives 33.33, 33.33 and 33.34.
    /// With a zero total, every group but the last gets 0.
    /// </summary>
    private List<(int? Numero, decimal Importe)> ComensalesCobro()
    {
        var partes = new List<(int? Numero, decimal Importe)>();
        if (selectedOrder is null) return partes;
        var grupos = selectedOrder.Lineas.GroupBy(x => x.NumeroComensal)
            .Select(g => (Numero: g.Key, Importe: g.Sum(x => x.Importe))).ToList();
        var total = grupos.Sum(g => g.Importe);
        var asignado = 0m;
        for (var i = 0; i < grupos.Count; i++)
        {
            var importe = i == grupos.Count - 1 ? ImporteACobrar - asignado
                : total > 0m ? Math.Round(ImporteACobrar * grupos[i].Importe / total, 2, MidpointRounding.AwayFromZero)
                : 0m;
            asignado += importe;
            partes.Add((grupos[i].Numero, importe));
        }
        return partes;
    }

    private decimal RecibidoComensal(int? numero) =>
        recibidoComensal.GetValueOrDefault(ClaveComensal(numero), 0m);

    private void SetRecibidoComensal(int? numero, object valor)
    {
        // Input that does not parse is stored as 0, and a negative amount is stored as 0.
        var texto = Convert.ToString(valor, CultureInfo.InvariantCulture) ?? "";
        recibidoComensal[ClaveComensal(numero)] =
            decimal.TryParse(texto, NumberStyles.Number, CultureInfo.InvariantCulture, out var monto)
                ? Math.Max(0m, monto)
                : 0m;
    }

    /// <summary>
    /// A diner with no method chosen pays in cash.
    /// </summary>
    private string MetodoComensal(int? numero) =>
        metodosComensal.GetValueOrDefault(ClaveComensal(numero), "EFECTIVO");

    private void SetMetodoComensal(int? numero, string metodo) =>
        metodosComensal[ClaveComensal(numero)] = metodo;

    /// <summary>
    /// After the tip changes, choosing a single-method mode again puts the new ImporteACobrar on
    /// that method; a combined split keeps its amounts.
    /// </summary>
    private void PropinaCambiada()
    {
        if (modoPagoRestaurante is "EFECTIVO" or "TARJETA" or "TRANSFERENCIA")
            SeleccionarPagoRestaurante(modoPagoRestaurante);
    }

    private void SeleccionarPagoRestaurante(string modo)
    {
        // "COMBINADO" only switches the mode and keeps whatever amounts were already entered.
        if (modo == "COMBINADO")
        {
            modoPagoRestaurante = modo;
            return;
        }
        modoPagoRestaurante = modo;
        // Only cash turns on cashReceivedAuto, which lets RemoveOrderItem keep the received cash
        // equal to the account total.
        cashReceivedAuto = modo == "EFECTIVO";
        cashReceived = cashReceivedAuto ? ImporteACobrar : 0m;
        payCard = modo == "TARJETA" ? ImporteACobrar : 0m;
        payTransfer = modo == "TRANSFERENCIA" ? ImporteACobrar : 0m;
    }
}
