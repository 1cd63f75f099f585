/*
 * Handles the payment and adjustment side of the selected restaurant bill. It keeps the cash, card
 * and transfer amounts in step with ImporteACobrar. It stages a discount or courtesy in draft
 * fields (descuentoBorrador, cortesiaBorrador, motivoBorrador), which are copied into the applied
 * fields (descuentoCuenta, cortesiaCuenta, motivoAjuste) only after an approval request succeeds
 * or a free adjustment is applied. RestaurarAjusteSeleccionado reloads the active adjustment from
 * the API when the bill changes, unless a draft or free adjustment for that same bill is on
 * screen. The rest is injected services, UI state and option tables.
 */
using System.Net.Http.Json;
using System.Text.Json;
using SelneVik.Shared;
using SelneVik.Shared.Clients;
using SelneVik.Shared.Dto;
using SelneVik.Contracts;
using SelneVik.Shared.Printing;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.JSInterop;
using System.Collections.Concurrent;

namespace SelneVik.Shared.Components;

public partial class RestauranteOperativo : ComponentBase, IDisposable
{
    /// <summary>
    /// Switches to cash once per bill: cuentaModoPagoRestaurante remembers which bill was set up,
    /// so later calls for the same bill keep the chosen mode. Combined mode is left as typed, card
    /// and transfer are reapplied, and cash mode zeroes card and transfer and, while automatic,
    /// sets cash to the full amount.
    /// </summary>
    private void SetDefaultPayment()
    {
        // A null selection against a stored id also counts as a new bill and triggers the reset.
        if (cuentaModoPagoRestaurante != selectedOrder?.Id)
        {
            cuentaModoPagoRestaurante = selectedOrder?.Id;
            SeleccionarPagoRestaurante("EFECTIVO");
            return;
        }

        if (modoPagoRestaurante == "COMBINADO") return;
        if (modoPagoRestaurante is "TARJETA" or "TRANSFERENCIA")
        {
            SeleccionarPagoRestaurante(modoPagoRestaurante);
            return;
        }
        if (cashReceivedAuto) cashReceived = ImporteACobrar;
        payCard = payTransfer = 0m;
    }

    /// <summary>
    /// Runs after the applied discount changes. Card and transfer modes are reapplied as a whole.
    /// </summary>
    private void SincronizarPagoConAjuste()
    {
        if (modoPagoRestaurante is "TARJETA" or "TRANSFERENCIA")
        {
            SeleccionarPagoRestaurante(modoPagoRestaurante);
            return;
        }

        // A zero amount, as after a full courtesy, clears every payment field and hands cash back
        // to automatic.
        if (ImporteACobrar == 0m) { cashReceived = payCard = payTransfer = 0m; cashReceivedAuto = true; return; }
        // A manual cash amount is only trimmed when the payments overshoot. Example: amount 80,
        // card 30, transfer 0, cash 100, with PaymentTotal above 80, leaves cash at max(0, 80 - 30
        // - 0) = 50.
        if (cashReceivedAuto)
            cashReceived = ImporteACobrar;
        else if (PaymentTotal > ImporteACobrar)
            cashReceived = Math.Max(0m, ImporteACobrar - payCard - payTransfer);
    }

    /// <summary>
    /// Typing cash turns off automatic cash, so later syncs stop overwriting it. In combined mode
    /// card takes the remainder.
    /// </summary>
    private void CashReceivedChanged()
    {
        cashReceivedAuto = false;
        if (modoPagoRestaurante != "COMBINADO") return;

        // Cash is clamped to 0..amount before the subtraction. Example: amount 250, cash 100,
        // transfer 50 gives card 100. With cash 300, cash counts as 250 and card is max(0, 250 -
        // 250 - 50) = 0.
        var efectivo = Math.Min(Math.Max(0m, cashReceived), ImporteACobrar);
        payCard = Math.Round(Math.Max(0m, ImporteACobrar - efectivo - Math.Max(0m, payTransfer)), 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Any change to the applied discount drops the earlier authorization id and resets the status
    /// to Pendiente, so an approval never carries over to a different amount.
    /// </summary>
    private void AjustarPagoPorDescuento()
    {
        autorizacionAjusteId = null;
        estadoAprobacion = "Pendiente";
        if (selectedOrder != null)
        {
            // Keeps the discount within 0..Total. Example: Total 120 and discount 150 become 120.
            descuentoCuenta = Math.Clamp(descuentoCuenta, 0m, selectedOrder.Total);
            SincronizarPagoConAjuste();
        }
    }

    private void CortesiaChanged()
    {
        // Turning courtesy on makes the discount the full total. Turning it off leaves the
        // discount as it was.
        if (cortesiaCuenta && selectedOrder != null) descuentoCuenta = selectedOrder.Total;
        AjustarPagoPorDescuento();
    }
    /// <summary>
    /// Reseeds the draft from the applied values in amount mode and clears the shift code and
    /// error. Callers run it after each transition so the editor restarts from what is applied.
    /// </summary>
    private void PrepararBorradorAjuste()
    {
        descuentoPorcentaje = false;
        descuentoBorrador = descuentoCuenta;
        cortesiaBorrador = cortesiaCuenta;
        motivoBorrador = motivoAjuste;
        codigoTurnoAjuste = "";
        errorAjuste = null;
    }
    /// <summary>
    /// Converts the draft between amount and percentage, keeping the amount it represents. Example:
    /// Total 200 and amount 30 become 15.00. Switching back stores the amount
    /// DescuentoBorradorImporte gave under percentage mode. The 0.01 floor avoids dividing by zero
    /// on a zero total.
    /// </summary>
    private void CambiarTipoDescuento(bool porcentaje)
    {
        if (descuentoPorcentaje == porcentaje || selectedOrder == null) return;
        var actual = DescuentoBorradorImporte;
        descuentoPorcentaje = porcentaje;
        descuentoBorrador = porcentaje
            ? Math.Round(actual * 100m / Math.Max(0.01m, selectedOrder.Total), 2, MidpointRounding.AwayFromZero)
            : actual;
    }

    private void AlternarBorradorAjuste()
    {
        editandoBorradorAjuste = !editandoBorradorAjuste;
        // Ties the open draft to this bill, so RestaurarAjusteSeleccionado keeps it only while the
        // same bill stays selected.
        cuentaBorradorAjusteId = editandoBorradorAjuste ? selectedOrder?.Id : null;
        PrepararBorradorAjuste();
    }
    private void SeleccionarDescuento()
    {
        errorAjuste = null;
        // A discount on the whole bill cannot coexist with courtesies on individual products.
        if (TieneCortesiasProducto) { errorAjuste = "Quita primero las cortesías por producto."; return; }
        // Leaving courtesy zeroes the draft so the full total is not kept as a plain discount.
        if (cortesiaBorrador) descuentoBorrador = 0m;
        cortesiaBorrador = false;
    }
    private void SeleccionarCortesia()
    {
        errorAjuste = null;
        if (TieneCortesiasProducto) { errorAjuste = "Quita primero las cortesías por producto."; return; }
        cortesiaBorrador = true;
        // The courtesy draft covers the full total, or 0 when no bill is selected.
        descuentoBorrador = selectedOrder?.Total ?? 0m;
    }
    private async Task CancelarAjuste()
    {
        editandoBorradorAjuste = false;
        PrepararBorradorAjuste();
        // Closes the adjustment panel by removing the open attribute from the element with id
        // adjustment-disclosure.
        await JS.InvokeVoidAsync("eval", "document.getElementById('adjustment-disclosure')?.removeAttribute('open')");
    }

    private async Task QuitarAjuste()
    {
        // Product courtesies are cleared first by saving an empty list with an empty reason.
        if (TieneCortesiasProducto && selectedOrder != null && branchId.HasValue)
        {
            await Run(async () =>
            {
                selectedOrder = await Api.GuardarCortesiasProductos(selectedOrder.Id, branchId.Value, new(new(), ""));
                ActualizarOrdenLocal(selectedOrder);
            });
            // If the bill still reports product courtesies afterwards, the local adjustment is
            // left untouched.
            if (TieneCortesiasProducto) return;
        }
        editandoBorradorAjuste = false; descuentoCuenta = 0m; cortesiaCuenta = false; motivoAjuste = "";
        errorAjuste = null; ajusteLibreCuentaId = null;
        // Resyncs the payment to the undiscounted amount, then reseeds the draft from the now
        // empty applied values.
        AjustarPagoPorDescuento(); PrepararBorradorAjuste();
        await JS.InvokeVoidAsync("eval", "document.getElementById('adjustment-disclosure')?.removeAttribute('open')");
    }
    /// <summary>
    /// Resets the adjustment locally without touching payment amounts or calling the API.
    /// </summary>
    private void LimpiarAjusteLocal()
    {
        productoCortesia = null;
        descuentoCuenta = 0m; cortesiaCuenta = false; motivoAjuste = ""; autorizacionAjusteId = null; estadoAprobacion = "Pendiente"; ajusteLibreCuentaId = null;
        PrepararBorradorAjuste();
    }
    private async Task RestaurarAjusteSeleccionado()
    {
        // Un borrador visible (abierto por "Editar") o uno libre (Aplicar) de esta cuenta se conserva en pantalla.
        if (editandoBorradorAjuste && selectedOrder?.Id == cuentaBorradorAjusteId) return;
        // Any other draft is dropped once the selection moves away from its bill.
        editandoBorradorAjuste = false;
        // A free adjustment applied to this bill stays while adjustments do not require approval.
        if (AjustesSinAprobacion && selectedOrder?.Id == ajusteLibreCuentaId) return;
        LimpiarAjusteLocal();
        if (selectedOrder == null) return;
        // The bill's courtesy reason is shown when courtesies sit on products.
        if (TieneCortesiasProducto) motivoAjuste = selectedOrder.MotivoCortesias ?? "";
        PrepararBorradorAjuste();
        // A null result means the bill has no active adjustment, so the local state stays cleared.
        var ajuste = await Api.AjusteActivoRestaurante(selectedOrder.Id);
        if (ajuste == null) return;
        autorizacionAjusteId = ajuste.Id;
        cortesiaCuenta = ajuste.CortesiaTotal && !TieneCortesiasProducto;
        // With product courtesies the whole-bill discount stays 0 because the reduction sits on
        // the lines. A total courtesy takes the full total, and any other amount is capped at the
        // total.
        descuentoCuenta = TieneCortesiasProducto ? 0m : ajuste.CortesiaTotal ? selectedOrder.Total : Math.Min(ajuste.Importe, selectedOrder.Total);
        motivoAjuste = ajuste.Motivo;
        // Only an APROBADA state produces text starting with "Aprobado", which EsAjusteAprobado
        // checks.
        estadoAprobacion = ajuste.Estado == "APROBADA" ? "Aprobado por " + (ajuste.Supervisor ?? "Supervisor") : "Pendiente de aprobación";
        SincronizarPagoConAjuste();
        PrepararBorradorAjuste();
    }
    private async Task SolicitarAprobacionAjuste(bool enSitio)
    {
        errorAjuste = null;
        // Needs a bill, a cash box and a non-blank reason. On-site authorization also needs a
        // six-character trimmed shift code.
        if (selectedOrder == null || !cashboxId.HasValue || string.IsNullOrWhiteSpace(motivoBorrador)) { errorAjuste = "Selecciona una caja y captura el motivo."; return; }
        if (enSitio && codigoTurnoAjuste.Trim().Length != 6) { errorAjuste = "Captura el código de seis dígitos del turno."; return; }
        // A draft that reaches the bill total is sent as a courtesy even if it was entered as a
        // discount.
        cortesiaBorrador = !TieneCortesiasProducto && DescuentoBorradorImporte >= selectedOrder.Total;
        autorizandoAjuste = true; error = null;
        try
        {
            // For a courtesy the amount to spread is the gross sum of the lines, otherwise the
            // draft amount.
            var restante = cortesiaBorrador ? selectedOrder.Lineas.Sum(x => x.Cantidad * x.PrecioUnitario) : DescuentoBorradorImporte;
            // Spreads the amount over the lines in order, each taking up to its gross Cantidad ×
            // PrecioUnitario. Example: lines of 50 and 80 with a discount of 70 get 50 and 20.
            var items = TieneCortesiasProducto ? ItemsCortesiasProducto() : selectedOrder.Lineas.Select(x =>
            {
                var descuento = Math.Min(x.Cantidad * x.PrecioUnitario, restante);
                restante -= descuento;
                return new AjusteVentaLinea { ProductoId = x.ProductoId, Cantidad = x.Cantidad, PrecioUnitario = x.PrecioUnitario, Descuento = descuento, Cortesia = cortesiaBorrador, MotivoAjuste = motivoBorrador.Trim() };
            }).ToList();
            if (cortesiaBorrador && !TieneCortesiasProducto && items.Count > 0)
            {
                var faltante = Math.Round(selectedOrder.Total - items.Sum(x => x.Descuento), 2, MidpointRounding.AwayFromZero);
                if (faltante != 0m)
                {
                    var ultimo = items[^1];
                    ultimo.Descuento = Math.Round(ultimo.Descuento + faltante, 2, MidpointRounding.AwayFromZero);
                }
            }
            AutorizarAjusteVentaResultado autorizacion;
            // On site, the shift code authorizes directly. Otherwise a request goes out tagged
            // RESTAURANT with the bill id as reference.
            if (enSitio)
                autorizacion = await Api.AutorizarAjusteVenta(new()
                {
                    CajaId = cashboxId.Value,
                    Importe = items.Sum(x => x.Descuento),
                    CortesiaTotal = cortesiaBorrador || TieneCortesiasProducto,
                    Motivo = motivoBorrador.Trim(),
                    CodigoTurno = codigoTurnoAjuste.Trim(),
                    Items = items
                });
            else
                autorizacion = await Api.SolicitarAjusteVenta(new()
                {
                    CajaId = cashboxId.Value,
                    Importe = items.Sum(x => x.Descuento),
                    CortesiaTotal = cortesiaBorrador || TieneCortesiasProducto,
                    Motivo = motivoBorrador.Trim(),
                    Origen = "RESTAURANT",
                    ReferenciaId = selectedOrder.Id,
                    Items = items
                });
            // The draft becomes the applied adjustment only after the call returns, and the
            // payment follows it.
            descuentoCuenta = DescuentoBorradorImporte; cortesiaCuenta = cortesiaBorrador; motivoAjuste = motivoBorrador.Trim();
            SincronizarPagoConAjuste();
            autorizacionAjusteId = autorizacion.AutorizacionId;
            // A Supervisor value of "Código del turno" marks an immediate approval. Anything else
            // waits as pending.
            estadoAprobacion = autorizacion.Supervisor == "Código del turno" ? "Aprobado por código del turno" : "Pendiente de aprobación";
            notice = autorizacion.Supervisor == "Código del turno" ? "Cortesía autorizada en sitio." : "Solicitud enviada al centro de aprobaciones.";
            codigoTurnoAjuste = "";
        }
        catch (Exception ex)
        {
            // On failure the applied adjustment is unchanged and no authorization id is kept.
            errorAjuste = ex.Message;
            autorizacionAjusteId = null;
        }
        finally { autorizandoAjuste = false; }
    }
    /// <summary>
    /// Applies the draft directly when approval is not required. The "Aprobado automáticamente"
    /// status makes EsAjusteAprobado true.
    /// </summary>
    private void AplicarAjusteLibre()
    {
        if (!AjustesSinAprobacion || string.IsNullOrWhiteSpace(motivoBorrador)) { errorAjuste = "Captura el motivo de la cortesía."; return; }
        errorAjuste = null;
        cortesiaBorrador = !TieneCortesiasProducto && selectedOrder != null && DescuentoBorradorImporte >= selectedOrder.Total;
        descuentoCuenta = DescuentoBorradorImporte; cortesiaCuenta = cortesiaBorrador; motivoAjuste = motivoBorrador.Trim();
        SincronizarPagoConAjuste(); autorizacionAjusteId = null; estadoAprobacion = "Aprobado automáticamente";
        // Recording the bill id lets RestaurarAjusteSeleccionado keep this adjustment when the
        // bill is reselected.
        ajusteLibreCuentaId = selectedOrder?.Id; editandoBorradorAjuste = false; SetNotice("Cortesía aplicada. La cuenta está lista para cobrar.");
        // Not awaited, so closing the panel does not delay the method.
        _ = JS.InvokeVoidAsync("eval", "document.getElementById('adjustment-disclosure')?.removeAttribute('open')");
    }

    /// <summary>
    /// Builds the location label from TipoAtencion. PERSONA shows the note itself, DELIVERY and
    /// MOSTRADOR append " · note" when one exists, and other types use Mesa or fall back to "Para
    /// llevar". Example: DELIVERY with note "A3" gives "Delivery · A3".
    /// </summary>
    private static string OrderLocation(ComandaDto order) =>
        order.TipoAtencion == "PERSONA" ? string.IsNullOrWhiteSpace(order.Nota) ? "Cuenta por persona" : order.Nota :
        order.TipoAtencion == "DELIVERY" ? $"Delivery{(string.IsNullOrWhiteSpace(order.Nota) ? "" : " · " + order.Nota)}" :
        order.TipoAtencion == "MOSTRADOR" ? $"Mostrador{(string.IsNullOrWhiteSpace(order.Nota) ? "" : " · " + order.Nota)}" :
        order.Mesa ?? $"Para llevar{(string.IsNullOrWhiteSpace(order.Nota) ? "" : " · " + order.Nota)}";
    /// <summary>
    /// N2 formatting follows the current culture's separators.
    /// </summary>
    private static string Money(decimal value) => value.ToString("N2");
    /// <summary>
    /// Status is read from the text of estadoAprobacion: a leading "Aprobado" means approved, text
    /// containing "rechaz" means rejected, and anything else is pending. The three properties below
    /// test approved first.
    /// </summary>
    private bool EsAjusteAprobado => estadoAprobacion.StartsWith("Aprobado", StringComparison.OrdinalIgnoreCase);
    private bool EstadoAjusteRechazado => estadoAprobacion.Contains("rechaz", StringComparison.OrdinalIgnoreCase);
    private string ClaseEstadoAprobacion => EsAjusteAprobado ? "approved" :
        EstadoAjusteRechazado ? "rejected" :
        "pending";
    private string TextoEstadoAprobacion => EsAjusteAprobado ? estadoAprobacion :
        EstadoAjusteRechazado ? "Solicitud rechazada" :
        "Solicitud enviada · pendiente de aprobación";
    private string TextoAyudaAprobacion => EsAjusteAprobado ? "El descuento ya está autorizado y puede cobrarse." :
        EstadoAjusteRechazado ? "Captura un nuevo ajuste o solicita autorización nuevamente." :
        "El estado se actualizará automáticamente cuando el supervisor responda.";

    /// <summary>
    /// Supplied by dependency injection before the component is used.
    /// </summary>
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IImpresionPos Impresion { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private PosApiClient Api { get; set; } = default!;

    private bool clasicoRedisenado = true;
    private string movilVista = "MESAS";
    private string movilBuscaMesa = "";
    private string movilEstado = "TODAS";
    private readonly HashSet<Guid> imagenesMovilesFallidas = new();
    private readonly HashSet<Guid> movilAccionesLinea = new();
    private readonly Dictionary<Guid, PedidoMovilRestaurante> borradoresPorCuenta = new();
    private string nombreProductoNuevo = "";
    private string tabletPanelActual = "Mesas";
    private string modificadorProductoNombre = "";
    private readonly Dictionary<Guid, decimal> modificadorSeleccion = new();
    private bool seguimientoCocina = true;
    private List<Sucursal> branches = new();
    private List<AreaRestauranteDto> areas = new();
    private List<MesaRestauranteDto> tables = new();
    private List<ComandaDto> pedidosMesaQr = new();
    private List<ComandaDto> orders = new();
    private List<CocinaLineaDto> kitchen = new();
    private List<CocinaLineaDto> readyForDelivery = new();
    private List<CajaInfo> cashboxes = new();
    private List<BuscarProducto> products = new();
    private List<ZonaCocinaDto> kitchenZones = new();
    private readonly HashSet<Guid> printPending = new();
    private readonly HashSet<Guid> printInFlight = new();
    private string tab = "MESAS";
    private string query = "";
    private string takeoutName = "";
    private string selectedKitchenZone = "";
    private string personaNombre = "";
    private List<CatalogoDetalle> takeoutChannels = new();
    private string cancelReason = "";
    private string cancelShiftCode = "";
    private int covers = 1;
    private int splitPeople = 2;
    private decimal productQuantity = 1m;
    /// <summary>
    /// True while cash simply follows the amount to charge. CashReceivedChanged clears it, and a
    /// zero amount restores it.
    /// </summary>
    private bool cashReceivedAuto = true;
    private string splitMode = "";
    private string motivoAjuste = "";
    private string codigoTurnoAjuste = "";
    private string estadoAprobacion = "Pendiente";
    private string modoAtencion = "MESAS";
    private string vistaPrincipalConfig = "MESAS";
    private bool paraLlevarHabilitado = true;
    private bool deliveryHabilitado = true;
    private readonly Dictionary<Guid, decimal[]> consumptionAssignments = new();
    private readonly HashSet<Guid> productosSinExistencia = new();
    private readonly HashSet<Guid> joinTableIds = new();
    private readonly Dictionary<string, string> metodosComensal = new();
    private readonly Dictionary<string, decimal> recibidoComensal = new();
    /// <summary>
    /// Each semaphore admits one holder at a time, so operations behind the same gate run one after
    /// another.
    /// </summary>
    private readonly CancellationTokenSource liveRefresh = new();
    private readonly SemaphoreSlim loadGate = new(1, 1);
    private readonly SemaphoreSlim realtimeGate = new(1, 1);
    private Task pendingProductSearch = Task.CompletedTask;
    private List<CategoriaVendible> productCategories = new();
    private string productMode = "FAVORITOS";
    private int productPage = 1;
    private List<ComandaLineaDto> lineasPendientesImpresionCocina = new();
    private readonly Dictionary<Guid, (ComandaDto Cuenta, List<ComandaLineaDto> Lineas, bool Agrupada)> gruposCocinaPendientes = new();
    private readonly HashSet<Guid> precuentasSolicitadas = new();
    private string kdsTipo = "TODAS";
    private string kdsEstado = "ACTIVAS";
    private string kdsBusqueda = "";
    private string kdsOrden = "ESPERA";
    private string kdsLectura = "";
    /// <summary>
    /// Holds one of the codes listed first in OpcionesPagoRestaurante.
    /// </summary>
    private string modoPagoRestaurante = "EFECTIVO";
    private string motivoBorrador = "";

    /// <summary>
    /// Code and label pairs for the kitchen display type filter.
    /// </summary>
    private static readonly (string, string)[] TiposKds =
    {
        ("TODAS", "Todas"),
        ("MESA", "Mesas"),
        ("PERSONA", "Personas"),
        ("PARA_LLEVAR", "Para llevar"),
        ("DELIVERY", "Delivery")
    };

    /// <summary>
    /// Each entry starts with the payment code stored in modoPagoRestaurante, followed by its
    /// display label.
    /// </summary>
    private static readonly (string, string, string)[] OpcionesPagoRestaurante =
    {
        ("EFECTIVO", "Efectivo", "efectivo"),
        ("TARJETA", "Tarjeta", "cobrar"),
        ("TRANSFERENCIA", "Transferencia", "transferencia"),
        ("COMBINADO", "Combinar", "agregar")
    };
}
