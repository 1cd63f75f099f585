/*
 * Runs the restaurant operations screen's background preparation of local mode, its switch into
 * local mode, and the printing of one kitchen line. It also handles courtesies on single products,
 * QR orders from the diner portal, and assigning products to diners at a table. Its methods share
 * component state such as selectedOrder, branchId, orders and pedidosMesaQr. Most server changes
 * are wrapped in Run and followed by Load, so the screen redraws from fresh data.
 */
using SelneVik.Contracts;
using SelneVik.Shared.Dto;
using SelneVik.Shared.Printing;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace SelneVik.Shared.Components;

public partial class RestauranteOperativo
{
    /// <summary>
    /// Returns at once if a preparation is already running, local operation is active, a cashbox or
    /// restaurant change is pending, or local mode is not permitted.
    /// </summary>
    private async Task ActualizarRespaldoLocalAutomatico()
    {
        if (preparacionAutomaticaEnCurso || Api.OperacionLocalActiva || Api.CajaPendiente ||
            Api.RestaurantePendiente || !Api.PermiteLocal)
            return;

        // Uses the selected cashbox, or else the first one with status "ABIERTA"; with neither,
        // nothing is prepared.
        var cashboxId = this.cashboxId ?? cashboxes
            .FirstOrDefault(x => x.Estatus == "ABIERTA")?.Id;
        if (cashboxId is not Guid cajaId)
            return;

        // The flag is set before the first await, so a second call made while this one runs
        // returns at the guard above.
        preparacionAutomaticaEnCurso = true;
        try
        {
            await Api.PrepararRestauranteLocal(cajaId);
            // The timestamp only moves when preparation succeeds; a failure leaves the previous
            // value.
            ultimaPreparacionLocalUtc = DateTime.UtcNow;
        }
        catch
        {
            // No sustituye la señal principal de autonomía ni cambia el restaurante.
        }
        finally
        {
            // Reset in finally so that a thrown preparation does not block every later attempt.
            preparacionAutomaticaEnCurso = false;
        }
    }
    /// <summary>
    /// Switches into local mode and turns off both Mercado Pago flags. It then reloads branches,
    /// clears the selected order, table and tablet account, and reloads everything; any exception
    /// becomes an on-screen error.
    /// </summary>
    private async Task ContinuarRestauranteLocal()
    {
        try
        {
            Api.ActivarRestauranteLocal();
            mercadoPagoCheckoutActivo = false;
            cobroMercadoPagoOnline = false;
            branches = await Api.GetSucursales();
            // Picks the first branch; an empty list leaves branchId null.
            branchId = branches.FirstOrDefault()?.Id;
            selectedOrder = null;
            selectedTable = null;
            tabletCuentaAbierta = false;
            // Clearing this flag makes Load fetch categories again from the now-local source.
            productCategoriesLoaded = false;
            await Load();
        }
        catch (Exception ex)
        {
            SetError(ex.Message);
        }
    }
    /// <summary>
    /// Prints one line to the kitchen. If ReintentarGrupoCocina reports it handled the line,
    /// nothing else is printed. The printer key is "COCINA:" plus the zone id, or plain "COCINA"
    /// when the line has no zone.
    /// </summary>
    private async Task ImprimirSinSeguimiento(ComandaLineaDto line)
    {
        if (selectedOrder is null)
            return;
        if (ReintentarGrupoCocina(line.Id))
            return;

        // Captures the order so the background task keeps this order even if selectedOrder changes
        // meanwhile.
        var order = selectedOrder;
        var impresoraCocina = line.ZonaCocinaId is Guid zona ? $"COCINA:{zona}" : "COCINA";
        if (Impresion.EsNativa || Impresion.EsDirecta(impresoraCocina))
        {
            // When Add returns false the line is already in flight, so a repeated tap sends
            // nothing.
            if (!printInFlight.Add(line.Id)) return;
            SetNotice("Comanda enviada a la tarea de impresión.");
            // Not awaited: the user gets the notice at once while printing continues in the
            // background.
            _ = Task.Run(() => PrintKitchenBackground([line], order, null));
            return;
        }

        // Otherwise the kitchen line is built here, with the zone name taken from kitchenZones or
        // defaulting to "Cocina".
        await PrintKitchen(new CocinaLineaDto(order.Id, line.Id, order.MesaId, OrderLocation(order),
            line.Producto, line.Cantidad, line.Nota, line.AgregadoEn, line.Estado, line.ZonaCocinaId,
            kitchenZones.FirstOrDefault(x => x.Id == line.ZonaCocinaId)?.Nombre ?? "Cocina")
        {
            NumeroComensal = line.NumeroComensal
        });
    }
    /// <summary>
    /// True only when the order has at least one product courtesy.
    /// </summary>
    private bool TieneCortesiasProducto => selectedOrder?.Cortesias is { Count: > 0 };

    /// <summary>
    /// Courtesy quantity for a line, capped at the line's quantity: a line of 2 with a recorded
    /// courtesy of 3 gives 2, and no courtesy gives 0.
    /// </summary>
    private decimal CantidadCortesia(ComandaLineaDto l) =>
        Math.Min(l.Cantidad, selectedOrder?.Cortesias?.FirstOrDefault(x => x.LineaId == l.Id)?.Cantidad ?? 0);

    private void AbrirCortesiaProducto(ComandaLineaDto l)
    {
        // A product courtesy is refused while a whole-account courtesy or a discount is applied.
        if (cortesiaCuenta || descuentoCuenta > 0)
        {
            SetError("Quita primero el ajuste general para regalar un producto específico.");
            return;
        }
        // Stores the line that GuardarCortesiaProducto later reads.
        productoCortesia = l;
    }

    /// <summary>
    /// Grants a courtesy of the requested quantity. The order, branch and line ids are captured
    /// first, because the loop below replaces selectedOrder.
    /// </summary>
    private async Task GuardarCortesiaProducto((decimal Cantidad, string Motivo) valor)
    {
        if (selectedOrder is null || productoCortesia is null || branchId is null) return;
        var orden = selectedOrder.Id; var sucursal = branchId.Value; var linea = productoCortesia.Id;
        await Run(async () =>
        {
            var cantidad = valor.Cantidad;

            // In this mode, each pass adds a new line for part of the quantity with the same
            // product, price, note and service area and no diner, then marks that added line as
            // courtesy.
            if (ClasicoNuevo && selectedOrder is not null)
            {
                decimal quitar;
                // The loop ends once at most 0.0001 remains, guarding against tiny decimal
                // leftovers.
                while (cantidad > 0.0001m)
                {
                    // The candidate is the first line of the same product with no diner and some
                    // quantity not yet given as courtesy.
                    var sobrante = selectedOrder.Lineas.FirstOrDefault(x =>
                        x.ProductoId == productoCortesia.ProductoId &&
                        !x.NumeroComensal.HasValue &&
                        CantidadCortesia(x) < x.Cantidad);

                    if (sobrante is null) break;

                    // Takes the smaller of what is left to grant and the line's non-courtesy
                    // units; for example, 3 requested on a line of 5 with 1 already free gives 4
                    // available, so quitar is 3.
                    quitar = Math.Min(
                        cantidad,
                        sobrante.Cantidad - CantidadCortesia(sobrante));

                    if (quitar <= 0) break;

                    selectedOrder = await Api.AgregarAComanda(
                        selectedOrder.Id,
                        new CrearComandaLineaRequest(
                            selectedOrder.SucursalId,
                            selectedOrder.MesaId,
                            sobrante.ProductoId,
                            quitar,
                            sobrante.PrecioUnitario,
                            sobrante.Nota,
                            sobrante.AreaServicioId,
                            null));

                    // The most recently added line of the product with no diner and exactly quitar
                    // units is taken as the new one.
                    var separado = selectedOrder.Lineas.LastOrDefault(x =>
                        x.ProductoId == productoCortesia.ProductoId &&
                        !x.NumeroComensal.HasValue &&
                        x.Cantidad == quitar);

                    if (separado is not null)
                      selectedOrder = await Api.CortesiaProducto(selectedOrder.Id, selectedOrder.SucursalId, separado.Id, quitar, motivoAjuste.Trim());

                    cantidad -= quitar;
                    if (cantidad <= 0) break;

                    // Shown on each pass that continues, only when the chosen line has a diner and
                    // ungrouping was not requested.
                    if (productoCortesia.NumeroComensal.HasValue && !desagruparCortesia)
                        SetNotice($"Ya no hay otra cortesía sin comensal asignado para «{productoCortesia.Producto}».");
                }
            }

            // If the loop granted everything, selectedOrder is cleared; otherwise the remainder is
            // granted on the originally chosen line using the captured ids.
            selectedOrder = cantidad <= 0
                ? null
                : await Api.CortesiaProducto(orden, sucursal, linea, cantidad, motivoAjuste.Trim());

            // Ungrouping runs only when the product still appears on more than one line.
            if (selectedOrder is not null && desagruparCortesia && selectedOrder.Lineas.Count(x => x.ProductoId == productoCortesia.ProductoId) > 1)
                selectedOrder = await Api.PatchComanda(selectedOrder.Id, new AjustarComandaRequest(selectedOrder.SucursalId, DesagruparProductoCortesia: productoCortesia.ProductoId));
            // Resets the courtesy dialog state before reloading.
            productoCortesia = null;
            desagruparCortesia = false; motivoAjuste = "";
            await Load();
        });
    }

    /// <summary>
    /// Builds sale-adjustment items from every line; selectedOrder must not be null. The discount
    /// is courtesy units times price, rounded to two decimals with the default banker's rounding:
    /// 1.5 × 12.99 = 19.485 becomes 19.48.
    /// </summary>
    private List<AjusteVentaLinea> ItemsCortesiasProducto() => selectedOrder!.Lineas.Select(x => new AjusteVentaLinea
    {
        ProductoId = x.ProductoId, Cantidad = x.Cantidad, PrecioUnitario = x.PrecioUnitario,
        Descuento = Math.Round(CantidadCortesia(x) * x.PrecioUnitario, 2),
        Cortesia = CantidadCortesia(x) > 0,
        MotivoAjuste = motivoAjuste.Trim()
    }).ToList();

    // Pedidos de QR aceptados desde el portal del comensal: solo esos necesitan
    // ser enterados/entregados; los productos normales llegan directo a cocina.
    private IEnumerable<(ComandaDto Cuenta, ComandaLineaDto Linea)> PendientesQr =>
        pedidosMesaQr.Where(c => c.SucursalId == branchId && c.MesaId is not null && c.Estado != "CANCELADA")
            .SelectMany(c => c.Lineas.Where(l => l.PedidoPortalId is not null &&
                l.Estado is not ("ENTREGADO" or "CANCELADO"))
                .Select(l => (Cuenta: c, Linea: l)))
            .OrderBy(x => x.Linea.MeseroEnteradoEn is not null)
            .ThenBy(x => x.Linea.AgregadoEn);

    /// <summary>
    /// Either acknowledges (entregar false) or delivers one QR line. It is blocked while busy or in
    /// local mode, because the call goes to the server.
    /// </summary>
    private async Task AtenderPedidoQr(ComandaDto cuenta, ComandaLineaDto linea, bool entregar)
    {
        if (!branchId.HasValue || busy || Api.RestauranteEnModoLocal) return;
        await Run(async () =>
        {
            var actualizada = await Api.AtenderLineaQr(cuenta.Id, branchId.Value, linea.Id, entregar);
            ActualizarOrdenLocal(actualizada);
            // The open order is replaced only when it is the same account that was updated.
            if (selectedOrder?.Id == actualizada.Id) selectedOrder = actualizada;
            SetNotice(entregar ? $"Entregado en {cuenta.Mesa}: {linea.Producto}." : $"Enterado: {cuenta.Mesa} · {linea.Producto}.");
            await Load(false);
        });
    }

    // El pedido de la mesa se convierte en la cuenta principal del operativo,
    // sin inventar cantidades ni crear un documento independiente.
    private async Task AbrirCuentaQr(ComandaDto cuenta)
    {
        if (busy || !branchId.HasValue) return;
        await Run(async () =>
        {
            // If a local QR request exists for this table, it is imported locally; otherwise the
            // account is opened on the server.
            var local = Api.ComandaQrSolicitadaLocal(cuenta.SucursalId, cuenta.MesaId);
            var actualizada = local is not null
                ? await Api.ImportarComandaQrLocal(cuenta.SucursalId, cuenta.MesaId)
                : await Api.AbrirCuentaQr((selectedOrder?.Id == cuenta.Id ? selectedOrder.Id : (Guid?)null) ?? cuenta.Id, branchId.Value, cuenta.MesaId);
            // Checked before ActualizarOrdenLocal, so it records whether this account was already
            // the open one.
            var abierta = selectedOrder?.Id == actualizada.Id;
            ActualizarOrdenLocal(actualizada);
            if (abierta) selectedOrder = actualizada;
            // Once opened, the order leaves the pending QR list.
            pedidosMesaQr.RemoveAll(c => c.Id == cuenta.Id);
            SetNotice($"Pedido de {actualizada.Mesa} abierto en cuenta.");
            await Load();
            // When the account was not already open, it is selected in the tablet selector after
            // Load has refreshed orders.
            if (!abierta && orders.FirstOrDefault(x => x.Id == actualizada.Id) is { } abierto)
                tabletSelector = new() { OrderId = abierto.Id, IndependienteId = null };
        });
    }

    // Por impresora de comandas: cada producto pendiente va con su código QR;
    // un productor de cocina/barra lo escanea para marcarlo Listo.
    private async Task AgregarQrOrden(List<LineaImpresionPos> lines, Guid sucursal, Guid comanda, Guid detalle)
    {
        // With kitchen QR disabled, the print lines are left unchanged.
        if (!kitchenQrEnabled) return;
        var qr = await Api.CrearCocinaQr(sucursal, comanda, detalle);
        // The heading and the QR line are added only when the server returns a URL.
        if (qr.Url is not null)
        {
            lines.Add(new("ESCANEA PARA MARCAR LISTO", Centrada: true, Negrita: true));
            lines.Add(new("", QrData: qr.Url));
        }
    }

    /// <summary>
    /// A cancel reason must have at least 3 characters once trimmed.
    /// </summary>
    private bool CancelReasonValid => cancelReason.Trim().Length >= 3;

    /// <summary>
    /// Filters kitchen lines: empty selection shows all, "GENERAL" shows lines without a zone, a
    /// parseable Guid shows that zone, and any other value shows all.
    /// </summary>
    private IEnumerable<CocinaLineaDto> KitchenVisible =>
        string.IsNullOrEmpty(selectedKitchenZone) ? kitchen :
        selectedKitchenZone == "GENERAL" ? kitchen.Where(x => x.ZonaCocinaId is null) :
        Guid.TryParse(selectedKitchenZone, out var zoneId) ? kitchen.Where(x => x.ZonaCocinaId == zoneId) : kitchen;

    /// <summary>
    /// A whole quantity gets step "1" and a fractional one "0.0001", so 2 gives "1" and 1.5 gives
    /// "0.0001".
    /// </summary>
    private static string StepForQuantity(decimal quantity) =>
        quantity == decimal.Truncate(quantity) ? "1" : "0.0001";

    /// <summary>
    /// An explicit setting wins; when it is null, tables are enabled for mode "MESAS" or "MIXTO".
    /// </summary>
    private bool MesasHabilitadas => mesasHabilitadasConfig ?? modoAtencion is "MESAS" or "MIXTO";
    private bool CuentasPersonasHabilitadas => cuentasPersonasHabilitadasConfig ?? modoAtencion is "PERSONAS" or "MIXTO";
    /// <summary>
    /// True only when per-person accounts are enabled and tables are not.
    /// </summary>
    private bool SoloPersonas => !MesasHabilitadas && CuentasPersonasHabilitadas;
    private bool ParaLlevarHabilitado => paraLlevarHabilitado;
    private bool DeliveryHabilitado => deliveryHabilitado;

    /// <summary>
    /// Groups lines by product and price, rounds each group's sum to two decimals, then adds the
    /// groups: two lines of 3 × 0.333 give 1.998, rounded to 2.00.
    /// </summary>
    private decimal SubtotalClasico => selectedOrder is null ? 0 :
        selectedOrder.Lineas.GroupBy(l => new { l.ProductoId, l.PrecioUnitario }).Sum(g => Math.Round(g.Sum(l => l.PrecioUnitario * l.Cantidad), 2));

    private bool VistaAgrupadaComensales =>
        ClasicoNuevo && pedidosPorComensal && selectedOrder?.MesaId is not null && !resumenGeneralComensales;

    /// <summary>
    /// Null means shared. It is only set when ordering by diner on a table account with covers; the
    /// chosen diner applies if the selector belongs to this account, otherwise a tablet defaults to
    /// diner 1.
    /// </summary>
    private int? ComensalActual =>
        pedidosPorComensal && selectedOrder?.MesaId is not null && selectedOrder.Cubiertos > 0
        ? cuentaSelectorComensal == selectedOrder.Id ? numeroComensal : TabletRestaurante ? 1 : null
        : null;

    private void SeleccionarComensalTablet(int? persona)
    {
        // Ignored while a mobile operation is busy, without a table order, or when the number is
        // below 1 or above the covers.
        if (OperacionMovilOcupada || !pedidosPorComensal || selectedOrder is not { MesaId: not null } cuenta ||
            persona is < 1 || persona > cuenta.Cubiertos) return;
        ElegirComensal(cuenta.Id, persona);
    }

    /// <summary>
    /// Blazor sequence numbers are fixed per source position, so every loop pass reuses 14–27. The
    /// outer div is always rendered, even when there is no table account.
    /// </summary>
    private RenderFragment SelectorComensales => builder =>
    {
        builder.OpenElement(0, "div");
        if (pedidosPorComensal && selectedOrder is { MesaId: not null } cuenta)
        {
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "classic-guest-assignment");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "classic-guest-tools");
            builder.OpenElement(5, "span");
            builder.OpenComponent<IconoRestauranteMovil>(6);
            builder.AddComponentParameter(7, "Nombre", "personas");
            builder.CloseComponent();
            builder.AddContent(8, " ");
            builder.AddMarkupContent(9, "<strong>Asignar productos a</strong>");
            builder.CloseElement();
            builder.AddMarkupContent(10, "<small>Para compartir</small>");
            builder.CloseElement();

            builder.OpenElement(11, "nav");
            builder.AddAttribute(12, "class", "restaurant-category-filter guest-assignment-options");
            builder.AddAttribute(13, "aria-label", "Asignar productos a un comensal");
            for (var p = 1; p <= cuenta.Cubiertos; p++)
            {
                // Copied per pass so each click handler and sum captures its own diner number.
                var persona = p;
                // Sums quantities, not prices: the diner's lines on the account plus, when the
                // pending mobile order belongs to this account, its lines for the same diner.
                var importeComensal = cuenta.Lineas.Where(l => l.NumeroComensal == persona).Sum(l => l.Cantidad) +
                    (pedidoMovil?.CuentaId == cuenta.Id
                        ? pedidoMovil.Lineas.Where(l => l.NumeroComensal == persona).Sum(l => l.Cantidad)
                        : 0);
                builder.OpenElement(14, "button");
                builder.AddAttribute(15, "type", "button");
                builder.AddAttribute(16, "class", $"guest-color {(ComensalActual == persona ? "selected" : "")}");
                builder.AddAttribute(17, "style", ColoresComensal.Estilo(persona));
                builder.AddAttribute(18, "aria-pressed", ComensalActual == persona);
                builder.AddAttribute(19, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => ElegirComensal(cuenta.Id, persona)));
                builder.OpenComponent<IconoRestauranteMovil>(20);
                builder.AddComponentParameter(21, "Nombre", "personas");
                builder.CloseComponent();
                builder.AddContent(22, " Persona ");
                builder.AddContent(23, persona);
                builder.AddContent(24, " ");
                builder.OpenElement(25, "small");
                // Shows up to four decimals, dropping trailing zeros.
                builder.AddContent(26, importeComensal.ToString("0.####"));
                builder.CloseElement();
                if (ComensalActual == persona)
                {
                    builder.AddMarkupContent(27, "<span class=\"guest-selected-mark\" aria-hidden=\"true\">✓</span>");
                }
                builder.CloseElement();
            }

            // The shared button is marked selected whenever no diner is current.
            builder.OpenElement(28, "button");
            builder.AddAttribute(29, "type", "button");
            builder.AddAttribute(30, "class", $"guest-color {(ComensalActual is null ? "selected" : "")}");
            builder.AddAttribute(31, "style", ColoresComensal.Estilo());
            builder.AddAttribute(32, "aria-pressed", ComensalActual is null);
            builder.AddAttribute(33, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => ElegirComensal(cuenta.Id, null)));
            builder.AddMarkupContent(34, "Para compartir ");
            if (ComensalActual is null)
            {
                builder.AddMarkupContent(35, "<span class=\"guest-selected-mark\" aria-hidden=\"true\">✓</span>");
            }
            builder.CloseElement();

            builder.OpenElement(36, "button");
            builder.AddAttribute(37, "type", "button");
            builder.AddAttribute(38, "class", "soft-button");
            // Disabled while busy or once the account reaches 100 covers.
            builder.AddAttribute(39, "disabled", busy || cuenta.Cubiertos >= 100);
            builder.AddAttribute(40, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, AgregarComensalSeleccionado));
            builder.OpenComponent<IconoRestauranteMovil>(41);
            builder.AddComponentParameter(42, "Nombre", "agregar");
            builder.CloseComponent();
            builder.AddContent(43, " Agregar comensal");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    private void ElegirComensal(Guid cuenta, int? persona)
    {
        cuentaSelectorComensal = cuenta;
        numeroComensal = persona;
    }
    /// <summary>
    /// Adds a diner on the server, then updates covers and the cached order. It selects the new
    /// diner, whose number equals the new cover count.
    /// </summary>
    private Task AgregarComensalSeleccionado() => Run(async () =>
    {
        if (selectedOrder is null) return;
        var actualizada = await Api.AgregarComensal(selectedOrder.Id, selectedOrder.SucursalId);
        selectedOrder = actualizada; covers = actualizada.Cubiertos;
        var i = orders.FindIndex(o => o.Id == actualizada.Id);
        if (i >= 0) orders[i] = actualizada;
        ElegirComensal(actualizada.Id, actualizada.Cubiertos);
    });
    /// <summary>
    /// A value that is not a number moves the line to shared (null); the line's pending consumption
    /// assignment is then dropped.
    /// </summary>
    private Task MoverComensal(Guid linea, string valor) => Run(async () =>
    {
        if (selectedOrder is null) return;
        selectedOrder = await Api.ReasignarComensal(selectedOrder.Id, selectedOrder.SucursalId, linea,
            int.TryParse(valor, out var p) ? p : null);
        consumptionAssignments.Remove(linea);
    });
    /// <summary>
    /// Dictionary key for a diner, with "compartido" for the shared group.
    /// </summary>
    private static string ClaveComensal(int? numero) => numero?.ToString() ?? "compartido";
    /// <summary>
    /// A negative tip adds nothing to the amount charged.
    /// </summary>
    private decimal ImporteACobrar => TotalRedondeado + Math.Max(0, propinaCobro);
}
