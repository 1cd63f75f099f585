/*
 * Runs the operating screen for a restaurant component and holds its state for the classic
 * desktop, mobile and tablet layouts: the chosen table, the open order, the loaded tables and
 * orders, and many busy, dialog and payment flags. It builds the table's ordering QR image and can
 * ask the server for a new table code. It stores the classic-view choice per company and user
 * through a JS module, and a choice made this session wins over the stored one. It derives the
 * mobile layout's state, draft and view from these fields and reports them to the parent through
 * EventCallbacks only when they change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SelneVik.Contracts;
using SelneVik.Shared.Clients;
using SelneVik.Shared.Dto;
using SelneVik.Shared.Printing;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.JSInterop;
using QRCoder;

namespace SelneVik.Shared.Components;

public partial class RestauranteOperativo : ComponentBase, IDisposable
{
    private bool clasicoMostrarConfirmados;
    private bool mostrarNotasClasico;
    /// <summary>
    /// Holds the URL the cached image in imagenQrCuenta was built from. ImagenQrMesa always sets
    /// the two fields together.
    /// </summary>
    private string? urlQrCuenta;
    private string? imagenQrCuenta;
    /// <summary>
    /// Set once the stored preference has been read or a JSException was raised, so the read is not
    /// repeated on later renders.
    /// </summary>
    private bool clasicoPreferenciaLeida;
    /// <summary>
    /// AbrirCobroClasico sets both flags. DespuesDeRenderClasico clears clasicoScrollCobro after
    /// one scroll.
    /// </summary>
    private bool clasicoCobroAbierto;
    private bool clasicoScrollCobro;
    /// <summary>
    /// Becomes true on the first manual toggle, after which a late read of the stored preference no
    /// longer overrides the choice.
    /// </summary>
    private bool clasicoEleccionEnSesion;

    /// <summary>
    /// Only the most recent image is cached, keyed by the full URL. Switching between tables
    /// regenerates the image each time. A table code "A 1" yields ".../ordenar/A%201". A native
    /// app's address is the server named in its settings (servidor.txt). Returns null when the
    /// table is not loaded or has no code.
    /// </summary>
    private string? ImagenQrMesa(Guid mesaId)
    {
        var codigo = tables.FirstOrDefault(m => m.Id == mesaId)?.CodigoQr;
        if (string.IsNullOrWhiteSpace(codigo)) return null;

        // A native app resolves against the API base address. A browser resolves against the
        // page's base URI.
        var baseAbsoluta = Impresion.EsNativa
            ? Api.ApiBaseAddress.AbsoluteUri
            : Navigation.BaseUri;
        var url = new Uri(new Uri(baseAbsoluta), "ordenar/" + Uri.EscapeDataString(codigo)).AbsoluteUri;
        // The data URI is built again only when the URL changes, so repeated renders of the same
        // table reuse it.
        if (urlQrCuenta != url)
        {
            imagenQrCuenta = ImagenQr.DataUri(url);
            urlQrCuenta = url;
        }
        return imagenQrCuenta;
    }

    /// <summary>
    /// Does nothing when there is no order, the order has no table, or the API is in local mode.
    /// The new code replaces the table record in the local list, so the next ImagenQrMesa call
    /// builds the new URL. If that table is not loaded, the code is dropped.
    /// </summary>
    private Task GenerarQrCuenta() => Run(async () =>
    {
        if (selectedOrder is not { MesaId: { } mesaId } || Api.RestauranteEnModoLocal) return;
        var codigo = await Api.CrearQrMesaRestaurante(selectedOrder.SucursalId, mesaId);
        var indice = tables.FindIndex(m => m.Id == mesaId);
        if (indice >= 0) tables[indice] = tables[indice] with { CodigoQr = codigo };
    });

    /// <summary>
    /// Example: classic layout, kitchen lines still pending, 3 non-pending lines, and confirmed
    /// lines not expanded gives true. With 2 lines it gives false. With no order the count is null
    /// and the comparison is false.
    /// </summary>
    private bool OcultarConsumoClasico =>
        ClasicoNuevo && TienePendientesCocina &&
        selectedOrder?.Lineas.Count(l => !PendienteClasico(l)) > 2 &&
        !clasicoMostrarConfirmados;

    /// <summary>
    /// In the classic layout the lines are split by PendienteClasico into non-pending then pending.
    /// Each line appears once, and Where keeps the original order within each group.
    /// </summary>
    private IEnumerable<ComandaLineaDto> LineasCuentaVisual() => selectedOrder is null
        ? []
        : ClasicoNuevo
            ? selectedOrder.Lineas.Where(l => !PendienteClasico(l)).Concat(selectedOrder.Lineas.Where(PendienteClasico))
            : selectedOrder.Lineas;

    private bool ClasicoNuevo => !MovilRestaurante && !TabletRestaurante;

    /// <summary>
    /// clasicoRedisenado is flipped by AlternarDisenoClasico and by the stored preference read.
    /// </summary>
    private bool ClasicoPaletaReferencia => ClasicoNuevo && !clasicoRedisenado;

    /// <summary>
    /// A missing session leaves the company and user segments empty in the key.
    /// </summary>
    private string ClaveVistaClasica =>
        $"priteria.restaurante.clasico.v3:{Api.Sesion?.EmpresaId}:{Api.Sesion?.UsuarioId}";

    /// <summary>
    /// Ignored while an operation or a product add is running. The flag and the session choice
    /// change before the save, so the UI switches even if the JS save fails, and the JSException is
    /// swallowed.
    /// </summary>
    private async Task AlternarDisenoClasico()
    {
        if (busy || addingProduct) return;
        clasicoEleccionEnSesion = true;
        clasicoRedisenado = !clasicoRedisenado;
        try
        {
            // The module is imported on each call and disposed in the finally block, even when
            // save throws.
            var modulo = await JS.InvokeAsync<IJSObjectReference>("import",
                "./_content/SelneVik.Shared/restaurant-classic-view.js");
            try
            {
                await modulo.InvokeAsync<bool>("save", ClaveVistaClasica,
                    clasicoRedisenado ? "nuevo" : "anterior");
            }
            finally { await modulo.DisposeAsync(); }
        }
        catch (JSException) { }
    }

    private Task SeleccionarMesaClasica(MesaRestauranteDto mesa) => Run(() => SelectTable(mesa));

    /// <summary>
    /// Without an order, or while busy, the checkout stays closed and no scroll is requested.
    /// </summary>
    private void AbrirCobroClasico()
    {
        if (busy || selectedOrder is null) return;
        clasicoCobroAbierto = true;
        clasicoScrollCobro = true;
    }

    private async Task DespuesDeRenderClasico()
    {
        // The stored preference and the checkout scroll apply only to the classic layout.
        if (MovilRestaurante || TabletRestaurante) return;
        if (!clasicoPreferenciaLeida)
        {
            try
            {
                var modulo = await JS.InvokeAsync<IJSObjectReference>("import",
                    "./_content/SelneVik.Shared/restaurant-classic-view.js");
                try
                {
                    var valor = await modulo.InvokeAsync<string?>("read", ClaveVistaClasica);
                    clasicoPreferenciaLeida = true;
                    // Any stored value except "anterior", including null when nothing is stored,
                    // selects the redesigned view.
                    var nuevo = valor != "anterior";
                    // The stored value is applied only when no toggle happened this session and it
                    // differs from the current view. Only then is a re-render queued.
                    if (!clasicoEleccionEnSesion && clasicoRedisenado != nuevo)
                    {
                        clasicoRedisenado = nuevo;
                        await InvokeAsync(StateHasChanged);
                    }
                }
                finally { await modulo.DisposeAsync(); }
            }
            catch (JSException)
            {
                clasicoPreferenciaLeida = true;
            }
        }

        if (clasicoScrollCobro)
        {
            // Cleared before the JS call, so a failed scroll is not retried on every render.
            clasicoScrollCobro = false;
            try
            {
                var modulo = await JS.InvokeAsync<IJSObjectReference>("import",
                    "./_content/SelneVik.Shared/restaurant-product-picker.js");
                try
                {
                    await modulo.InvokeVoidAsync("reviewOrder", mobileCheckoutSection);
                }
                finally { await modulo.DisposeAsync(); }
            }
            catch (JSException) { }
        }
    }

    /// <summary>
    /// A pending line with no kitchen zone is served directly and does not count as pending for the
    /// kitchen.
    /// </summary>
    private static bool PendienteClasico(ComandaLineaDto linea) =>
        linea.Estado == "PENDIENTE" && linea.ZonaCocinaId is not null;

    [Parameter] public bool MovilRestaurante { get; set; }
    [Parameter] public Guid? SucursalInicialPreferida { get; set; }
    private bool movilApiCompatible;
    private bool movilEnviando;

    [Parameter] public string? VistaMovilInicial { get; set; }
    [Parameter] public string? BorradorMovilJson { get; set; }
    [Parameter] public EventCallback<string?> BorradorMovilChanged { get; set; }
    [Parameter] public EventCallback<EstadoInterfazRestaurante> EstadoMovilChanged { get; set; }
    [Parameter] public EventCallback<string> VistaMovilChanged { get; set; }
    private ElementReference mobileSheetDialog;
    private ElementReference mobileDraftSection;
    private ElementReference mobileCheckoutSection;
    private ElementReference mobileMoreSection;
    private ElementReference mobileJoinSection;
    private bool movilScrollMas;
    private bool movilScrollUnir;
    private bool movilRevisandoPedido;
    private bool movilScrollPedido;
    private bool movilScrollCobro;
    private bool movilMostrarCobro;
    private bool movilMasCuenta;
    private string? movilDestino;
    private PedidoMovilRestaurante? pedidoMovil;
    private string? vistaMovilNotificada;
    private EstadoInterfazRestaurante? estadoMovilNotificado;

    /// <summary>
    /// Name of the mobile base view, the table list.
    /// </summary>
    private string VistaBaseMovil => "MESAS";
    private bool? modoAnterior;
    private AvisoProductoAgregado? avisoProducto;
    private CancellationTokenSource? productoAvisoTimer;
    private long productoAvisoSecuencia;
    private bool mostrarProductoNuevo;
    private decimal? precioProductoNuevo;
    private string? errorProductoNuevo;
    private NuevoProductoComandaRequest? solicitudProductoNuevo;
    private bool tabletCuentaAbierta;
    private string? tabletPanelSolicitado;
    private int tabletSolicitudPanel;

    private Guid? movilArea;
    private bool movilSheet;
    private bool movilGuardando;
    private bool movilRestaurado;
    private bool movilDescartarConfirmado;
    private bool mobileSheetVisible;
    private List<ProductoModificadorGrupoDto>? modificadorProducto;
    private Guid modificadorProductoId;

    private bool preparacionAutomaticaEnCurso;
    private DateTime ultimaPreparacionLocalUtc = DateTime.MinValue;

    private ComandaLineaDto? productoCortesia;
    private bool kitchenQrEnabled;
    private bool productCategoriesLoaded;
    private PerfilEmpresa? perfilTicket;
    private Guid? branchId;
    private Guid? cashboxId;
    private MesaRestauranteDto? selectedTable;
    private ComandaDto? selectedOrder;
    private bool trasladoMesaAbierto;
    private Guid? mesaDestinoId;
    private Guid? configuredCashboxId;
    private const string DefaultTakeoutName = "Público";
    private Guid? takeoutChannelId;
    private bool cuentaPersona;
    private bool personaSetupOpen;
    private string? error;
    private string? notice;
    private string? printErrorNotice;
    private bool disposed;
    private Guid? cancelItemId;
    private decimal cashReceived;
    private decimal payCard;
    private decimal payTransfer;
    private decimal descuentoCuenta;
    private bool cortesiaCuenta;
    private bool busy;
    private bool addingProduct;
    private bool takeout;
    private bool splitPanelOpen;
    private bool mercadoPagoCheckoutActivo;
    private bool cobroMercadoPagoOnline;
    private bool autorizandoAjuste;
    private Guid? autorizacionAjusteId;
    private bool pedidosPorComensal;
    private bool? mesasHabilitadasConfig;
    private bool? cuentasPersonasHabilitadasConfig;
    private bool resumenGeneralComensales;
    private Guid? cuentaSelectorComensal;
    private int? numeroComensal;
    private decimal propinaCobro;
    private bool cobroPorComensal;
    private bool joinMode;
    private bool refreshQueued;
    private bool takeoutSetupOpen;
    private bool recargaTiempoRealProgramada;
    private CheckoutLink? checkoutMercadoPago;
    private bool printingAccount;
    private HubConnection? restauranteHub;
    private Guid? subscribedBranchId;
    private bool descuentoPorcentaje;
    private CancellationTokenSource? noticeTimer;
    private CancellationTokenSource? errorTimer;
    private bool showMarkAllConfirm;
    private bool showDeliverAllConfirm;
    private DateTime ultimaReconciliacionQr;
    private bool cuerpoMovilMarcado;
    private Guid? releaseOrderId;
    private Guid? cancelTakeoutOrderId;
    private string? cancelTakeoutReason, cancelTakeoutPin, cancelTakeoutReasonText;
    /// <summary>
    /// Cancelling an order that has lines asks for a reason; an empty one is released without it.
    /// </summary>
    private bool CancelTakeoutReasonRequired => selectedOrder is { Lineas.Count: > 0 };
    private bool desagruparCortesia;
    private SelectorTablet? tabletSelector;
    private bool takeoutSoloDelivery;
    private bool takeoutMostrador;
    private bool movilListaMesas;
    private bool splitDialogOpen;
    private bool showPrintTicketModal;
    private bool printingTicket;
    private Ticket? pendingPrintTicket;
    private bool showSplitDialog;
    private ElementReference splitDialog;
    private Guid? draggedGroupId;
    private string? splitNotice;
    private ElementReference productResults;
    private bool focusProductResult;
    private int productSearchVersion;
    private CancellationTokenSource? productSearchDebounce;
    private CancellationTokenSource? productLoadCancellation;
    private Guid? productCategoryId;
    private bool productSearching;
    private int productTotal;
    private bool mostrarAvisoImpresionCocina;
    private const int KdsMinutosAviso = 10;
    private const int KdsMinutosRetraso = 15;
    private string? kdsAviso;
    private bool kdsAvisoError;
    private bool kdsLeyendo;
    private ElementReference kdsQrRef;
    private bool ajustesSinAprobacion;
    private decimal descuentoBorrador;
    private bool cortesiaBorrador;
    private Guid? ajusteLibreCuentaId;
    private string? errorAjuste;
    private Guid? cuentaModoPagoRestaurante;
    private bool editandoBorradorAjuste;
    private Guid? cuentaBorradorAjusteId;

    /// <summary>
    /// A null draft makes the comparison false.
    /// </summary>
    private bool HayPedidoMovil => pedidoMovil?.Lineas.Count > 0;
    private bool HayPedidoMovilCuentaSeleccionada => HayPedidoMovil && selectedOrder is not null && pedidoMovil!.CuentaId == selectedOrder.Id;
    /// <summary>
    /// Payment counts as captured when cash was typed by hand and differs from the rounded total,
    /// or when any card or transfer amount is non-zero.
    /// </summary>
    private bool HayCapturaPagoMovil => selectedOrder is not null && ((!cashReceivedAuto && cashReceived != TotalRedondeado) || payCard != 0 || payTransfer != 0);
    /// <summary>
    /// True while any unsaved edit is open: a chosen courtesy line, a cancel with a reason, a
    /// non-zero consumption split, a discount or courtesy not yet sent for authorization, or a
    /// payment being captured.
    /// </summary>
    private bool HayEdicionMovil => productoCortesia is not null || (cancelItemId is not null && !string.IsNullOrWhiteSpace(cancelReason)) || consumptionAssignments.Values.Any(x => x.Any(c => c != 0)) || (!autorizacionAjusteId.HasValue && (descuentoCuenta > 0 || cortesiaCuenta)) || HayCapturaPagoMovil;
    /// <summary>
    /// The first field combines four activity flags, so any running operation reports the interface
    /// as busy.
    /// </summary>
    public EstadoInterfazRestaurante EstadoMovilActual => new(busy || addingProduct || movilGuardando || movilEnviando, HayPedidoMovil, HayEdicionMovil, TienePendientesCocina, branchId);
    /// <summary>
    /// Filters by area, by a trimmed case-insensitive name search, and by state. The "OCUPADA"
    /// filter also matches tables whose state is "COCINA".
    /// </summary>
    private IEnumerable<MesaRestauranteDto> MesasMoviles => tables.Where(x => (!movilArea.HasValue || x.AreaId == movilArea) && (string.IsNullOrWhiteSpace(movilBuscaMesa) || x.Nombre.Contains(movilBuscaMesa.Trim(), StringComparison.CurrentCultureIgnoreCase)) && (movilEstado == "TODAS" || EstadoMesaMovil(x) == movilEstado || (movilEstado == "OCUPADA" && EstadoMesaMovil(x) == "COCINA")));
    /// <summary>
    /// Lists open accounts with no table, and none at all while an area is selected. Filter values
    /// other than the four listed, such as "LIBRE", give an empty list. Results are ordered by
    /// opening time.
    /// </summary>
    private IEnumerable<ComandaDto> CuentasSinMesaMovil => orders.Where(x => x.MesaId is null && x.Estado is not "CERRADA" and not "CANCELADA" && !movilArea.HasValue && movilEstado switch
    {
        "TODAS" => true,
        "CUENTA" => x.CuentaSolicitadaEn.HasValue,
        "OCUPADA" => !x.CuentaSolicitadaEn.HasValue,
        "COCINA" => x.Lineas.Any(l => l.Estado is "ENVIADO" or "EN_PREPARACION"),
        _ => false
    } && (string.IsNullOrWhiteSpace(movilBuscaMesa) || OrderLocation(x).Contains(movilBuscaMesa.Trim(), StringComparison.OrdinalIgnoreCase))).OrderBy(x => x.AbiertaEn);
    /// <summary>
    /// Any attention type not listed, including null, is labelled "Para llevar".
    /// </summary>
    private static string TipoCuentaMovil(ComandaDto x) => x.TipoAtencion switch { "PERSONA" => "Por persona", "DELIVERY" when !string.IsNullOrWhiteSpace(x.CanalPedido) => "Delivery · " + x.CanalPedido, "DELIVERY" => "Delivery", "MOSTRADOR" => "Mostrador", _ => "Para llevar" };
    /// <summary>
    /// HashSet.Add returns false when the id is already present, so a second call removes it.
    /// </summary>
    private void AlternarAccionesLinea(Guid id) { if (!movilAccionesLinea.Add(id)) movilAccionesLinea.Remove(id); }
    /// <summary>
    /// With a draft, the first call opens the review and the next one sends. With no draft, it goes
    /// straight to EnviarPedidoMovil.
    /// </summary>
    private Task AccionPedidoMovil() => !HayPedidoMovil || movilRevisandoPedido ? EnviarPedidoMovil() : RevisarPedidoMovil();
    private string EtiquetaLineaMovil(ComandaLineaDto linea) => linea.Estado switch { "PENDIENTE" when linea.ZonaCocinaId is null => "Servicio directo", "PENDIENTE" => "Por enviar", "EN_PREPARACION" when seguimientoCocina => "En cocina", "EN_PREPARACION" => "Enviado a cocina", "ENVIADO" when linea.ZonaCocinaId is not null => "Enviado a cocina", "ENVIADO" => "Recibido", "LISTO" => "Listo para entregar", "ENTREGADO" => "Entregado", _ => EstadoLinea(linea) };
    /// <summary>
    /// With kitchen tracking, any kitchen line not cancelled, ready or delivered blocks payment.
    /// Without tracking, only pending kitchen lines block it. The == true check turns a missing
    /// order into false.
    /// </summary>
    private bool CocinaBloqueaCobroMovil => selectedOrder?.Lineas.Any(x => x.ZonaCocinaId is not null && (seguimientoCocina ? x.Estado is not "CANCELADO" and not "LISTO" and not "ENTREGADO" : x.Estado == "PENDIENTE")) == true;
    /// <summary>
    /// The pending-lines message takes precedence over the still-preparing one.
    /// </summary>
    private string MensajeCocinaMovil => TienePendientesCocina ? "Envía los productos pendientes a cocina antes de cobrar." : "Cocina todavía está preparando productos. Podrás cobrar cuando estén listos.";
    private async Task RevisarPedidoMovil()
    {
        // Review opens only with a non-empty draft and no save, send or other operation running.
        if (!HayPedidoMovil || busy || addingProduct || movilGuardando || movilEnviando) return;
        movilRevisandoPedido = true;
        movilScrollPedido = true;
        await InvokeAsync(StateHasChanged);
    }
    /// <summary>
    /// The JSON has two shapes. With no saved drafts it is the current draft alone, or null when
    /// that is empty. Otherwise it wraps the current draft, or null, with every saved draft that
    /// has lines.
    /// </summary>
    private Task PersistirPedidoMovil()
    {
        var guardados = borradoresPorCuenta.Values
            .Where(x => x.Lineas.Count > 0)
            .ToList();
        var json = (guardados.Count == 0)
            ? HayPedidoMovil ? JsonSerializer.Serialize(pedidoMovil) : null
            : JsonSerializer.Serialize(new BorradoresMovilGuardados(HayPedidoMovil ? pedidoMovil : null, guardados));
        return BorradorMovilChanged.InvokeAsync(json);
    }
    private async Task NotificarEstadoMovil()
    {
        // Each callback fires only when its value differs from the last one reported, so repeated
        // renders do not flood the parent.
        var estado = EstadoMovilActual;
        if (estado != estadoMovilNotificado)
        {
            estadoMovilNotificado = estado;
            await EstadoMovilChanged.InvokeAsync(estado);
        }
        // The view is reported only in the mobile layout.
        if (MovilRestaurante && vistaMovilNotificada != movilVista)
        {
            vistaMovilNotificada = movilVista;
            await VistaMovilChanged.InvokeAsync(movilVista);
        }
    }
    /// <summary>
    /// Matches the table's own account id, an account whose main table is this one, or one that
    /// lists it among joined tables. The first match in orders wins.
    /// </summary>
    private SelneVik.Contracts.ComandaDto? CuentaMesaMovil(MesaRestauranteDto mesa) => orders.FirstOrDefault(x => x.Id == mesa.ComandaId || x.MesaId == mesa.Id || (x.MesaIds?.Contains(mesa.Id) ?? false));
    /// <summary>
    /// Precedence: a requested bill gives "CUENTA" even while the kitchen is working. "LIBRE" needs
    /// no matching account, a table state of "LIBRE" and no account id. Anything else is "OCUPADA".
    /// </summary>
    private string EstadoMesaMovil(MesaRestauranteDto mesa)
    {
        var cuenta = CuentaMesaMovil(mesa);
        if (cuenta?.CuentaSolicitadaEn is not null) return "CUENTA";
        if (cuenta?.Estado == "EN_COCINA") return "COCINA";
        return cuenta is null && mesa.Estado == "LIBRE" && !mesa.ComandaId.HasValue ? "LIBRE" : "OCUPADA";
    }
    private static string TiempoMesaMovil(DateTime? fecha)
    {
        if (!fecha.HasValue) return "";
        // A time without a kind is read as UTC. Local times are converted before subtracting.
        var abierta = (fecha.Value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(fecha.Value, DateTimeKind.Utc) : fecha.Value.ToUniversalTime());
        var transcurrido = DateTime.UtcNow - abierta;
        // A time under one minute ago, or in the future, shows "Recién abierta".
        if (transcurrido.TotalMinutes < 1) return "Recién abierta";
        // Example: 5.9 minutes shows "5 min". 75 minutes gives 1 whole hour and 15 leftover
        // minutes, so it shows "1 h 15 min".
        return transcurrido.TotalHours < 1 ? $"{(int)Math.Max(1, transcurrido.TotalMinutes)} min" : $"{(int)transcurrido.TotalHours} h {transcurrido.Minutes} min";
    }
}
