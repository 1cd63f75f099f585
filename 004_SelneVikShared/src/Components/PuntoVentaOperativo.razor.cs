/*
 * Runs the cashier screen of a point-of-sale component in both desktop and mobile layouts. It
 * covers quick mobile charging and back or leave guards, catalog filters and today's promotions,
 * adding whole quantities to the cart, cancelling the sale, suggested cash amounts and
 * split-payment amounts, a scale connectivity probe, cash withdrawals from the open register, and
 * F2/F12 shortcuts through a JS module. Most actions share the cart list, the _busy flag and
 * Local.CobroPendiente, and return early while a charge is in progress. After each render,
 * DespuesDeRenderSimpleAsync probes the scale once, registers or removes the shortcuts for the
 * current layout, and fits or releases the cart height.
 */
using System.Net.Http;
using SelneVik;
using SelneVik.Contracts;
using SelneVik.Shared;
using SelneVik.Shared.Clients;
using SelneVik.Shared.Dto;
using SelneVik.Shared.Printing;
using SelneVik.Shared.Scales;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using QRCoder;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace SelneVik.Shared.Components;

public partial class PuntoVentaOperativo : ComponentBase, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Mobile layout flag: true while the account or checkout view is shown instead of the catalog.
    /// RetrocederMovilPos clears it before letting back navigation leave the page.
    /// </summary>
    private bool _vistaMovilCuenta;
    private bool _cobroMovilEnCurso;
    /// <summary>
    /// Holds the value _cobroAccesible had before mobile mode forced it to true. OnParametersSet
    /// restores it and resets this field to null once MovilPos turns off.
    /// </summary>
    private bool? _cobroAntesDeMovil;

    private const string FiltroPopulares = "POPULARES";
    private const string FiltroTodos = "TODOS";
    private const string FiltroBascula = "BASCULA";
    private const string FiltroPromocion = "PROMOCION";

    private LineaCarrito? _productoPeso;
    private LecturaBascula? _lecturaPeso;
    private bool _leyendoPeso;
    private string? _errorPeso;
    private bool _pesoAlta;
    private decimal _pesoManual;
    private CajaInfo? _cajaActiva;
    private Guid? _cajaFisicaId;
    private Guid? _sucursalFisicaId;
    private ElementReference _scanInput;
    private ElementReference _carritoRef;
    private bool _manejaCredito;
    private Guid? _clienteCreditoId;
    private ContactoCompleto? _nuevoClienteCredito;
    private bool _mostrarCredito;
    private bool _ocupadoCredito;
    private string? _errorCredito;
    private string? _terminalPointId;
    private bool _mercadoPagoTerminalActivo;
    private bool _mercadoPagoCheckoutActivo;
    private Guid? _cuentaEnEsperaActivaId;
    private bool _mostrarModalEspera;
    private Ticket? _ticket;
    private string? _error;
    private decimal _descuentoCuenta;
    private bool _cortesiaCuenta;
    private bool _solicitudRemota;
    private bool _ajusteLibre;
    private bool _ajusteLibreAplicado;
    private bool _ajusteLibreAntesModal;
    private string? _supervisorAutorizador;
    private Guid? _autorizacionAjusteId;
    private bool _autorizandoAjuste;
    private bool _mostrarModalAjuste;
    private decimal _descuentoCuentaAntesModal;
    private bool _cortesiaAntesModal;
    private Guid? _autorizacionAntesModal;
    private string? _supervisorAntesModal;
    private string? _errorPedidosQr;
    private PedidoQrRecogerDto? _pedidoQrActivo;
    private bool _cargandoPedidosQr;
    private bool _busy;
    private bool _turnoLocalVencido;
    private bool _desplazarCarrito;
    private CancellationTokenSource? _busquedaCodigoCts;
    private int _cantidadVersion;
    private Guid _ultimaVentaId;
    private bool _enviandoTicket;
    private string? _avisoTicket;
    private string? _productoAgregado;
    private CancellationTokenSource? _productoAgregadoCts;
    private bool _enfocar;
    private LineaCarrito? _productoCortesia;
    private ConfirmacionCaja _confirmacionCaja = default!;
    private bool _cargarServiciosIniciales;
    private IJSObjectReference? _posModule;
    private bool _disposed;

    [Parameter] public bool MovilPos { get; set; }
    /// <summary>
    /// True while busy, while a quick mobile charge runs, or while the local store reports a
    /// pending charge. Mobile buttons, view switches, back navigation and EstadoInterfaz all check
    /// it.
    /// </summary>
    private bool CobroMovilOcupado => _busy || _cobroMovilEnCurso || Local.CobroPendiente;
    /// <summary>
    /// Combined payments and online checkout need more input than one tap, so a quick charge opens
    /// the account view instead of charging.
    /// </summary>
    private bool CobroMovilAdicional => _modoPago == "COMBINADO" || _formaPagoOnline == "CHECKOUT";

    private void SeleccionarPagoMovil(string forma)
    {
        // Only the three single-method forms are accepted here, so a value such as "COMBINADO" is
        // ignored.
        if (CobroMovilOcupado || forma is not ("EFECTIVO" or "TARJETA" or "TRANSFERENCIA")) return;
        SeleccionarModoPago(forma);
    }

    private async Task CobrarMovilRapido()
    {
        if (CobroMovilOcupado || _carrito.Count == 0) return;
        if (CobroMovilAdicional)
        {
            VistaMovil(true);
            return;
        }
        // The flag is rendered before CobrarAsync starts, so the buttons show as busy. The finally
        // block clears it even when charging throws.
        _cobroMovilEnCurso = true;
        try { await InvokeAsync(StateHasChanged); await CobrarAsync(); }
        finally { _cobroMovilEnCurso = false; }
    }

    protected override void OnParametersSet()
    {
        if (MovilPos)
        {
            // The ??= keeps the first saved value, so repeated parameter sets in mobile mode never
            // replace it with the forced true.
            _cobroAntesDeMovil ??= _cobroAccesible;
            _cobroAccesible = true;
            return;
        }
        if (_cobroAntesDeMovil is { } estado)
        {
            _cobroAccesible = estado;
            _cobroAntesDeMovil = null;
        }
    }

    /// <summary>
    /// Tells the host whether a charge is busy, whether the cart has items, and whether the
    /// adjustment, hold, credit, courtesy or weight dialog is open. The last value is always false.
    /// </summary>
    public EstadoInterfazRestaurante EstadoInterfaz => new(
        CobroMovilOcupado, _carrito.Count > 0,
        _mostrarModalAjuste || _mostrarModalEspera || _mostrarCredito || _productoCortesia != null || _productoPeso != null,
        false);

    private void VistaMovil(bool cuenta)
    {
        if (CobroMovilOcupado) return;
        _vistaMovilCuenta = cuenta;
    }

    /// <summary>
    /// A return of true means the back action was handled here, and false lets the host navigate.
    /// For example, in mobile mode with the account view open and nothing charging, it closes the
    /// view and returns true; from the catalog view it returns false.
    /// </summary>
    public bool RetrocederMovilPos()
    {
        if (!MovilPos) return false;
        if (CobroMovilOcupado) return true;
        if (!_vistaMovilCuenta) return false;
        _vistaMovilCuenta = false;
        _ = InvokeAsync(StateHasChanged);
        return true;
    }

    private Task ValidarSalidaMovil(LocationChangingContext contexto)
    {
        // Navigation is only guarded in mobile mode, and only while the cart has items or an
        // operation is running.
        if (!MovilPos || (_carrito.Count == 0 && !_busy)) return Task.CompletedTask;
        // A navigation out of the app (the Mercado Pago checkout) passes untouched.
        var absoluta = PointNavigation.ToAbsoluteUri(contexto.TargetLocation).AbsoluteUri;
        if (!absoluta.StartsWith(PointNavigation.BaseUri, StringComparison.OrdinalIgnoreCase)) return Task.CompletedTask;
        var destino = PointNavigation.ToBaseRelativePath(absoluta);
        // While busy, in-app routes under mercado-pago/ are still allowed. Every other in-app
        // destination is cancelled, and the message explains why.
        if (_busy && destino.StartsWith("mercado-pago/", StringComparison.OrdinalIgnoreCase)) return Task.CompletedTask;
        contexto.PreventNavigation();
        _error = _busy
            ? "Espera a que termine la operación."
            : "Guarda la cuenta o termina la venta antes de salir. Tus productos se conservan.";
        return InvokeAsync(StateHasChanged);
    }

    private bool HayPesables => _catalogo.Any(p => p.Pesable);
    private bool HayPromociones => _promosCatalogo.Count > 0;

    private bool CoincideFiltro(BuscarProducto p) => _filtroCatalogo switch
    {
        FiltroBascula => p.Pesable,
        FiltroPromocion => _promosCatalogo.ContainsKey(p.Id),
        _ => true,
    };

    /// <summary>
    /// Maximum number of catalog items listed without search text: 24 for the popular filter and
    /// 200 for any other filter.
    /// </summary>
    private int LimiteSinBusqueda => _filtroCatalogo == FiltroPopulares ? 24 : 200;

    /// <summary>
    /// Any non-blank search text overrides the filter title.
    /// </summary>
    private string TituloCatalogo => !string.IsNullOrWhiteSpace(_scanText) ? "Resultados" : _filtroCatalogo switch {
        FiltroTodos => "Todos los productos", FiltroBascula => "Productos de báscula", FiltroPromocion => "Con promoción o mayoreo", _ => "Más vendidos" };

    private void SeleccionarFiltro(string filtro)
    {
        _filtroCatalogo = filtro;
        // The search text is cleared so the chosen filter applies to the whole catalog.
        _scanText = "";
        Filtrar();
        _enfocar = true;
    }

    /// <summary>
    /// Rebuilds the map from product id to promotion for today's date. The date is taken in the
    /// snapshot's time zone, and the map stays empty when there is no snapshot.
    /// </summary>
    private void ActualizarPromosCatalogo()
    {
        _promosCatalogo = new Dictionary<Guid, PromocionDto>();
        if (Local.Snapshot is not { } snapshot) return;
        DateTime fechaHora;
        // An unknown or invalid time zone id falls back to the machine's local time.
        try { fechaHora = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById(snapshot.ZonaHoraria)); }
        catch { fechaHora = DateTime.Now; }
        var fecha = DateOnly.FromDateTime(fechaHora);
        // DayOfWeek counts from Sunday = 0, so Sunday is bit 1, Wednesday is 1 << 3 = 8 and
        // Saturday is 64. A promotion applies only if its mask contains this bit.
        int bitDia = 1 << (int)fechaHora.DayOfWeek;
        // Promotions are ordered by descending priority, and TryAdd keeps the first entry. A
        // product in several promotions therefore maps to the highest-priority one. Promotions
        // tied to a branch apply only to the snapshot's branch.
        foreach (var promo in snapshot.Promociones.Where(x => x.Activa && x.Desde <= fecha && x.Hasta >= fecha
                                                          && (x.DiasSemanaMask & bitDia) != 0
                                                          && (x.SucursalId == null || x.SucursalId == snapshot.SucursalId)).OrderByDescending(x => x.Prioridad))
            foreach (var item in promo.Productos.Where(x => x.ProductoId != Guid.Empty)) _promosCatalogo.TryAdd(item.ProductoId, promo);
    }

    private PromocionDto? PromoProducto(Guid id) => _promosCatalogo.GetValueOrDefault(id);

    /// <summary>
    /// Only VOLUMEN and RANGO promotions count. The product's quantity is returned only when it is
    /// a whole number above 1: 3 gives 3, while 2.5, 1 or an unlisted product (0) give null.
    /// </summary>
    private decimal? CantidadMayoreo(PromocionDto? promo, Guid productoId)
    {
        if (promo is null || promo.Tipo is not ("VOLUMEN" or "RANGO")) return null;
        var cantidad = promo.Productos.FirstOrDefault(x => x.ProductoId == productoId)?.Cantidad ?? 0;
        return cantidad > 1 && cantidad == decimal.Truncate(cantidad) ? cantidad : null;
    }

    private void AgregarCantidad(BuscarProducto p, decimal cantidad)
    {
        CancelarAutoAgregar();
        // Refused while the weight dialog or a QR order is active, for weighable products, and for
        // non-positive quantities.
        if (_productoPeso != null || _pedidoQrActivo != null || p.Pesable || cantidad <= 0) return;
        var existente = _carrito.FirstOrDefault(i => i.ProductoId == p.Id);
        var disponible = DisponibleCarrito(p.Id);
        // The stock check includes what is already in the cart. For example, with 4 in the cart, 3
        // more requested and 6 available, 7 > 6 produces the error and the cart stays unchanged.
        if ((existente?.Cantidad ?? 0) + cantidad > disponible)
        {
            _error = $"Existencia insuficiente para {p.Nombre}. Disponible: {disponible:0.####}.";
            return;
        }
        _error = null;
        // The cart contents change here, so any adjustment authorization granted for the previous
        // contents is invalidated first.
        InvalidarAutorizacionAjuste();
        // An existing line grows and moves to index 0, and a new line is inserted at index 0, so
        // the most recently touched product is listed first.
        if (existente != null) { existente.Cantidad += cantidad; _carrito.Remove(existente); _carrito.Insert(0, existente); }
        else _carrito.Insert(0, new LineaCarrito(p.Id, p.Nombre, p.Precio, p.TasaIva) { Cantidad = cantidad, ManejaSeries = p.ManejaSeries });
        _cantidadVersion++;
        MostrarProductoAgregado($"{cantidad:0.##} × {p.Nombre}");
        _desplazarCarrito = true;
        Limpiar();
    }

    private static string Iniciales(string nombre)
    {
        // Takes the first character of up to two words that start with a letter or digit, in upper
        // case. For example, "pan dulce grande" gives "PD". A name with no such word gives the
        // bullet.
        var textos = nombre.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(x => char.IsLetterOrDigit(x[0])).Take(2).Select(x => char.ToUpperInvariant(x[0]));
        var resultado = string.Concat(textos);
        return resultado.Length == 0 ? "•" : resultado;
    }

    private string EtiquetaExistencia(BuscarProducto p, decimal restante)
        => restante <= 0 ? "Sin existencia" : p.Pesable ? $"{restante:0.###} {p.UnidadMedida.ToLowerInvariant()}" : restante < 5 ? $"Quedan {restante:0.##}" : $"{restante:0.##} disp.";

    /// <summary>
    /// Units other than kilograms and grams map to an empty string.
    /// </summary>
    private static string UnidadCorta(string unidad) => unidad.Trim().ToLowerInvariant() switch {
        "kilogramo" or "kilogramos" or "kg" => "kg", "gramo" or "gramos" or "g" => "g", _ => "" };

    private string DetalleLinea(LineaCarrito it)
    {
        // The shown price includes VAT: a unit price of 100 with TasaIva 0.16 gives 116 before
        // formatting.
        var precio = Fmt(it.PrecioUnitario * (1 + it.TasaIva));
        if (EsPesable(it.ProductoId))
        {
            // If the product is missing from the catalog, the unit defaults to kg.
            var unidad = UnidadCorta(_catalogo.FirstOrDefault(p => p.Id == it.ProductoId)?.UnidadMedida ?? "kg");
            return $"{it.Cantidad:0.###} {unidad} × ${precio}/{unidad}";
        }
        return "$" + precio + " c/u";
    }

    /// <summary>
    /// Takes the first catalog product whose internal code is ENVASE, ignoring case.
    /// </summary>
    private BuscarProducto? ProductoEnvase =>
        _catalogo.FirstOrDefault(p => p.CodigoInterno.Equals("ENVASE", StringComparison.OrdinalIgnoreCase));

    private async Task CobrarEnvase()
    {
        if (ProductoEnvase is not { } env)
        {
            _error = "Para cobrar envases, crea en Productos un artículo con código interno ENVASE y su precio, y actualiza el catálogo de caja.";
            return;
        }
        await Agregar(env.Id, env.Nombre, env.Precio, env.TasaIva);
    }

    private async Task CancelarVentaActualAsync()
    {
        if (_busy || _carrito.Count == 0) return;
        var enEspera = _cuentasEnEspera.FirstOrDefault(x => x.Id == _cuentaEnEsperaActivaId);
        var detalles = new List<(string Etiqueta, string Valor)> {
            ("Productos", _carrito.Sum(x => x.Cantidad).ToString("0.##")), ("Total", "$" + Fmt(Total)) };
        if (enEspera != null) detalles.Add(("Cuenta en espera", enEspera.Referencia + " (también se eliminará)"));
        if (_pedidoQrActivo != null) detalles.Add(("Pedido QR", _pedidoQrActivo.Codigo + " (queda pendiente para cobrarlo después)"));
        // The confirmation lists the item count and total, plus the held account and QR order when
        // present. Declining leaves everything as it was.
        if (!await _confirmacionCaja.Ask("¿Cancelar la venta actual? Se quitarán todos los productos de la cuenta.", "Sí, cancelar venta", detalles.ToArray())) return;
        try
        {
            // The held account is deleted first. If that throws, the catch sets _error and the
            // cart is not cleared.
            if (enEspera != null) await EliminarCuentaActivaEnEspera();
            _carrito.Clear();
            QuitarAjusteCuenta();
            ReiniciarPagos();
            // The QR order is only detached from this sale; the confirmation says it stays
            // pending.
            _pedidoQrActivo = null;
            _cuentaEnEsperaActivaId = null;
            _error = null;
            if (MovilPos) _vistaMovilCuenta = false;
            Limpiar();
        }
        catch (Exception e) { _error = ExMsg(e); }
    }

    /// <summary>
    /// Rounds the total up to a multiple of each bill, keeps only values strictly above the total
    /// without duplicates, sorts them and returns at most five. For example, 137 gives 140, 150,
    /// 200, 500 and 1000. Exactly 100 gives 200, 500 and 1000, and zero or less gives none.
    /// </summary>
    private static IEnumerable<decimal> BilletesRapidos(decimal total)
    {
        if (total <= 0) return [];
        var valores = new List<decimal>();
        decimal[] billetes = [10, 20, 50, 100, 200, 500, 1000];
        foreach (var billete in billetes)
        {
            var sugerencia = Math.Ceiling(total / billete) * billete;
            if (sugerencia > total && !valores.Contains(sugerencia)) valores.Add(sugerencia);
        }
        return valores.Order().Take(5);
    }

    /// <summary>
    /// Writes into the first payment, so _pagos must hold at least one entry.
    /// </summary>
    private void FijarRecibido(decimal monto) { _pagos[0].Recibido = monto; }

    /// <summary>
    /// Set once the cash line (index 0) amount is typed in combined mode. After that,
    /// CambiarRecibidoCombinado no longer fills the cash amount from the received money.
    /// </summary>
    private bool _importeEfectivoCapturado;

    private void CapturarImporteCombinado(int index, string valor)
    {
        if (index == 0) _importeEfectivoCapturado = true;
        CambiarImportePago(index, valor);
    }

    private void CambiarRecibidoCombinado(PagoCapturado pago, int index, string valor)
    {
        // If the cash line is not in the manually edited set, the typed flag is reset so auto-fill
        // can resume.
        if (!_mediosPagoEditadosManualmente.Contains(0)) _importeEfectivoCapturado = false;
        var recibido = Math.Max(0m, ParseMonto(valor));
        pago.Recibido = recibido;
        // Auto-fill applies only to the cash line in combined mode, when its amount was not typed
        // and the received amount is positive.
        if (index != 0 || _modoPago != "COMBINADO" || _importeEfectivoCapturado || recibido <= 0) return;
        var cubierto = _formaPagoOnline == "CHECKOUT" ? _pagoOnline.Monto : 0m;
        var capturado = _mediosPagoEditadosManualmente.Where(i => i != 0).Sum(i => _pagos[i].Monto);
        // Cash covers what is left after checkout and the other manually edited lines, capped by
        // what was received. For example, total 500, card typed at 200 and 400 received gives
        // min(400, 300) = 300.
        var automatico = Math.Min(recibido, Math.Max(0m, Total - cubierto - capturado));
        CambiarImportePago(0, automatico.ToString(CultureInfo.InvariantCulture));
    }

    private string? _estadoBascula;
    private bool _basculaRevisada;
    /// <summary>
    /// A null state or ERROR falls through to the no-response label.
    /// </summary>
    private string EtiquetaBascula => _estadoBascula switch
    {
        "OK" => "Báscula conectada",
        "TECLADO" => "Báscula por teclado",
        "SIN_CONFIGURAR" => "Báscula sin configurar",
        "PROBANDO" => "Revisando báscula…",
        _ => "Báscula sin respuesta",
    };

    private async Task RevisarBasculaAsync()
    {
        // Skipped while a probe is already running or a product is being weighed.
        if (_estadoBascula == "PROBANDO" || _productoPeso != null || _leyendoPeso) return;
        try
        {
            var cfg = await Bascula.Configuracion();
            if (!cfg.Habilitada)
            {
                // The state becomes null when no catalog product is weighable, so no scale status
                // is shown.
                _estadoBascula = HayPesables ? "SIN_CONFIGURAR" : null;
                _detalleBascula = "Configura la báscula en Dispositivos → Báscula. Mientras tanto puedes capturar el peso manualmente.";
                return;
            }
            // Only TCP scales are probed over the network; any other transport is reported as
            // keyboard capture.
            if (cfg.Transporte != "TCP")
            {
                _estadoBascula = HayPesables ? "TECLADO" : null;
                _detalleBascula = "La lectura se captura desde la báscula en modo teclado al pesar cada producto.";
                return;
            }
            _estadoBascula = "PROBANDO";
            _detalleBascula = $"{cfg.Host}:{cfg.Puerto}";
            // PROBANDO is rendered before the network read, which may take a while.
            await InvokeAsync(StateHasChanged);
            try { await Bascula.Leer(); _estadoBascula = "OK"; }
            catch (InvalidOperationException ex) when (!ex.Message.Contains("conectar", StringComparison.OrdinalIgnoreCase)
                && !ex.Message.Contains("no respondió", StringComparison.OrdinalIgnoreCase)
                && !ex.Message.Contains("cerró la conexión", StringComparison.OrdinalIgnoreCase))
            { _estadoBascula = "OK"; }
        }
        catch (Exception ex) { _estadoBascula = "ERROR"; _detalleBascula = ex.Message; }
        finally { if (!_disposed) await InvokeAsync(StateHasChanged); }
    }

    // --- Retiro de efectivo de caja ---
    private bool _mostrarRetiro;
    /// <summary>
    /// _retiroEsperado is the expected cash in the register. While it is null, the withdrawal has
    /// no upper limit.
    /// </summary>
    private bool _ocupadoRetiro;
    private decimal _retiroMonto;
    private decimal? _retiroEsperado;
    private string? _errorRetiro;
    private string? _avisoCaja;
    private CancellationTokenSource? _avisoCajaCts;

    private async Task AbrirRetiroAsync()
    {
        if (_cajaActiva is null || !PuedeGestionarCaja || _busy) return;
        _retiroMonto = 0; _retiroMotivo = ""; _retiroNota = ""; _errorRetiro = null; _retiroEsperado = null;
        _mostrarRetiro = true;
        // The dialog opens before the summary is fetched. In local operation mode, or when the
        // fetch fails, no expected amount is set and no limit applies.
        if (Api.OperacionLocalActiva) return;
        try
        {
            // Efectivo esperado de referencia para acotar el retiro en pantalla.
            var resumen = await Api.ResumenCaja(_cajaActiva.Id);
            _retiroEsperado = resumen.EfectivoEsperado;
        }
        catch { _retiroEsperado = null; }
    }

    /// <summary>
    /// The dialog cannot be closed while a withdrawal request is in flight.
    /// </summary>
    private void CerrarRetiro() { if (!_ocupadoRetiro) _mostrarRetiro = false; }

    private async Task ConfirmarRetiroAsync()
    {
        if (_ocupadoRetiro || _cajaActiva is not { } caja) return;
        if (_retiroMonto <= 0) { _errorRetiro = "Indica un monto mayor a cero."; return; }
        if (string.IsNullOrWhiteSpace(_retiroMotivo)) { _errorRetiro = "Selecciona el motivo del retiro."; return; }
        // Checks run in order: positive amount, then a reason, then the expected-cash limit. For
        // example, with 800 expected, a withdrawal of 1000 is refused.
        if (_retiroEsperado is { } esperado && _retiroMonto > esperado)
        { _errorRetiro = "El retiro excede el efectivo esperado en caja ($" + Fmt(esperado) + ")."; return; }
        var nota = string.IsNullOrWhiteSpace(_retiroNota) ? _retiroMotivo! : _retiroMotivo + " · " + _retiroNota.Trim();
        if (!await _confirmacionCaja.Ask("¿Confirmar retiro de efectivo?", "Confirmar retiro",
            ("Caja", caja.Nombre), ("Importe", "$" + Fmt(_retiroMonto)), ("Motivo", nota))) return;
        _ocupadoRetiro = true; _errorRetiro = null;
        try
        {
            await Api.MovimientoCaja(caja.Id, "RETIRO", _retiroMonto, nota);
            // The dialog closes and the notice appears only after the request succeeds. On failure
            // the dialog stays open with the error.
            _mostrarRetiro = false;
            MostrarAvisoCaja("Retiro de $" + Fmt(_retiroMonto) + " registrado");
        }
        catch (Exception ex) { _errorRetiro = ExMsg(ex); }
        finally { _ocupadoRetiro = false; }
    }

    private void MostrarAvisoCaja(string texto)
    {
        // Each new notice cancels the previous timer. After 3 seconds the text is cleared only if
        // this source is still the current one, so an older timer cannot erase a newer notice.
        _avisoCajaCts?.Cancel();
        var cts = _avisoCajaCts = new CancellationTokenSource();
        _avisoCaja = texto;
        _ = Task.Delay(TimeSpan.FromSeconds(3), cts.Token).ContinueWith(t =>
        {
            if (t.IsCanceled || _disposed) return;
            _ = InvokeAsync(() =>
            {
                if (ReferenceEquals(_avisoCajaCts, cts)) { _avisoCaja = null; StateHasChanged(); }
            });
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Unlike EstadoInterfaz, this also counts the withdrawal dialog.
    /// </summary>
    private bool HayVentanaAbierta => _mostrarModalAjuste || _mostrarModalEspera || _mostrarCredito || _mostrarRetiro || _productoCortesia != null || _productoPeso != null;
    /// <summary>
    /// Non-null once registration was attempted, which prevents registering twice. It is disposed
    /// when shortcuts are removed.
    /// </summary>
    private DotNetObjectReference<PuntoVentaOperativo>? _atajosRef;

    private async Task RegistrarAtajosAsync()
    {
        if (MovilPos || _atajosRef != null || _posModule == null) return;
        // The reference is assigned before the JS call, so a JSException leaves it set and
        // registration is not retried on later renders.
        _atajosRef = DotNetObjectReference.Create(this);
        try { await _posModule.InvokeVoidAsync("registerShortcuts", _atajosRef); }
        catch (JSException) { }
    }

    private async Task DesregistrarAtajosAsync()
    {
        if (_atajosRef == null) return;
        try 
        {
            if (_posModule != null)
            {
                await _posModule.InvokeVoidAsync("unregisterShortcuts");
                // Also releases the fitted cart height. The reference is disposed even if the JS
                // calls fail or the circuit has disconnected.
                await _posModule.InvokeVoidAsync("releaseCart");
            }
        }
        catch (JSDisconnectedException) { }
        catch (JSException) { }
        _atajosRef.Dispose();
        _atajosRef = null;
    }

    [JSInvokable]
    public async Task AtajoTeclado(string tecla)
    {
        // JS calls this method, so every guard is rechecked here: disposed, mobile layout, no open
        // register, a ticket on screen, or an open dialog.
        if (_disposed || MovilPos || _cajaActiva == null || _ticket != null || HayVentanaAbierta) return;
        if (tecla == "F2")
        {
            await FocusScan();
            return;
        }
        if (tecla == "F12" && _carrito.Count > 0 && !_busy && !Local.CobroPendiente)
        {
            await CobrarAsync();
            // The call comes from JS rather than a Blazor UI event, so a render is requested
            // explicitly after charging.
            StateHasChanged();
        }
    }

    private ElementReference _cuentaRef;
    private bool _cuentaAjustada;

    private async Task DespuesDeRenderSimpleAsync()
    {
        if (!_basculaRevisada && _cajaActiva != null && _catalogo.Count > 0)
        {
            _basculaRevisada = true;
            // The scale probe runs once, without awaiting, after the register and a non-empty
            // catalog are loaded.
            _ = RevisarBasculaAsync();
        }
        if (_cajaActiva != null && !MovilPos) await RegistrarAtajosAsync();
        else if (MovilPos) await DesregistrarAtajosAsync();
        await AjustarAlturaCuentaAsync();
    }

    private async Task AjustarAlturaCuentaAsync()
    {
        if (_posModule == null) return;
        // The cart height is fitted only in desktop mode with an open register and no ticket.
        // Otherwise it is released once if it had been fitted.
        bool ajustar = !MovilPos && _cajaActiva != null && _ticket == null;
        try
        {
            if (ajustar)
            {
                await _posModule.InvokeVoidAsync("fitCart", _cuentaRef);
                _cuentaAjustada = true;
            }
            else if (_cuentaAjustada)
            {
                await _posModule.InvokeVoidAsync("releaseCart");
                _cuentaAjustada = false;
            }
        }
        catch (JSException) { }
    }
}
