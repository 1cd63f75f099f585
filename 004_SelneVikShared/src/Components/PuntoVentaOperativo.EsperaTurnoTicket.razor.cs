/*
 * Runs the point-of-sale screen's register workflow: held accounts, shift renewal, opening and
 * switching registers, QR pickup orders, ticket printing and teardown. Most actions return early
 * while `_busy` is set, set it themselves, and clear it in `finally`. Failures pass through
 * `ExMsg` into `_error`, or into `_errorPedidosQr` for QR work. The local operation service
 * supplies the authorized catalog snapshot and the local sales list. Most actions need that
 * snapshot, and they call `CargarCatalogo` after `Local.Preparar` refreshes it. Held accounts and
 * QR orders are copied into the shared `_carrito` and `_pagos` fields, which the rest of the sale
 * flow reads.
 */
using System.Net.Http.Json;
using SelneVik.Contracts;
using SelneVik.Shared.Dto;
using SelneVik.Shared.Printing;
using SelneVik.Shared.Scales;
using SelneVik.Contracts.Offline;
using SelneVik.Shared.Clients;
using SelneVik.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Linq;
using System.Text.Json;

namespace SelneVik.Shared.Components;

public partial class PuntoVentaOperativo
{
    [Inject] private IBasculaPos Bascula { get; set; } = default!;
    [Inject] private NavigationManager PointNavigation { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IImpresionPos Impresion { get; set; } = default!;
    [Inject] private IOperacionPuntoVenta Local { get; set; } = default!;
    [Inject] private PosApiClient Api { get; set; } = default!;
    private string _filtroCatalogo = "POPULARES";
    private Dictionary<Guid, PromocionDto> _promosCatalogo = new();
    private string _detalleBascula = "";
    private string _retiroMotivo = "";
    private string _retiroNota = "";
    /// <summary>
    /// Fixed reasons offered for a cash withdrawal.
    /// </summary>
    private static readonly string[] MotivosRetiro = ["Pago a proveedor", "Depósito al banco", "Gasto menor", "Otro"];
    /// <summary>
    /// Preset withdrawal amounts offered as quick choices.
    /// </summary>
    private static readonly decimal[] MontosRetiro = [200, 500, 1000, 2000];
    private ConfiguracionBascula _configPeso = new();
    private string _unidadPeso = "kg";
    private string _tramaPeso = "";
    private List<CajaInfo> _cajas = new();
    private readonly List<LineaCarrito> _carrito = new();
    private string _scanText = "";
    private List<BuscarProducto> _resultados = new();
    /// <summary>
    /// The three payment entries have a fixed order: index 0 is cash, 1 is card and 2 is transfer.
    /// Restoring a held account writes amounts by this position, stores the received cash only on
    /// index 0, and uses index 1 as the amount for a POINT terminal charge.
    /// </summary>
    private readonly List<PagoCapturado> _pagos = new()
    {
        new(){ Forma="EFECTIVO" }, new(){ Forma="TARJETA" }, new(){ Forma="TRANSFERENCIA" }
    };
    /// <summary>
    /// Default credit due date, 30 days after the day the component is created.
    /// </summary>
    private DateTime _vencimientoCredito = DateTime.Today.AddDays(30);
    private List<ContactoCompleto> _clientesCredito = new();
    private string _buscarCredito = "";
    private string _modoPago = "EFECTIVO";
    /// <summary>
    /// Indexes into `_pagos` whose amount was typed by hand. Restoring a held account keeps only
    /// the values 0 to 2, which match the three entries.
    /// </summary>
    private readonly HashSet<int> _mediosPagoEditadosManualmente = [];
    private string _formaPagoOnline = "";
    private readonly PagoCapturado _pagoOnline = new();
    private List<CuentaEsperaLocal> _cuentasEnEspera = new();
    private string _referenciaCuentaEspera = "";
    private bool _cobroAccesible = true;
    /// <summary>
    /// Default opening cash fund. `AbrirAsync` rejects a negative value before it opens a closed
    /// register.
    /// </summary>
    private decimal _fondo = 500;
    private string _motivoAjuste = "", _correoSupervisor = "", _passwordSupervisor = "", _codigoTurno = "", _motivoAntesModal = "";
    private List<PedidoQrRecogerDto> _pedidosQr = new();
    /// <summary>
    /// A fresh GUID string is generated when the component instance is created.
    /// </summary>
    private string _claveIdempotencia = Guid.NewGuid().ToString();
    private string? _emailTicket = "";
    private readonly HashSet<string> _imagenesFallidas = [];
    private List<BuscarProducto> _catalogo = new();
    private Dictionary<Guid, decimal> _populares = new();
    /// <summary>
    /// Code lookup ignores case, so "abc1" and "ABC1" resolve to the same product id.
    /// </summary>
    private Dictionary<string, Guid> _codigos = new(StringComparer.OrdinalIgnoreCase);
    private partial record LineaCarrito(Guid ProductoId, string Nombre, decimal PrecioUnitario, decimal TasaIva)
    {
        /// <summary>
        /// A new cart line starts at one unit.
        /// </summary>
        public decimal Cantidad { get; set; } = 1;
        public decimal CantidadCortesia { get; set; }
    }


    /// <summary>
    /// Restores a held account only on the register and catalog snapshot it was saved with. Every
    /// product is checked against the snapshot before anything changes, so a missing product leaves
    /// the current sale and the held account as they were.
    /// </summary>
    private async Task RetomarCuentaEnEspera(CuentaEsperaLocal cuenta)
    {
        if (_busy || _cajaActiva is null || Local.Snapshot is null) return;
        if (cuenta.CajaId != _cajaActiva.Id || cuenta.SnapshotId != Local.Snapshot.Id)
        { _error = "Esta cuenta pertenece a otro turno o catálogo. Abre la caja original para retomarla."; return; }
        _busy = true;
        try
        {
            if (cuenta.Items.Any(item => Local.Snapshot.Productos.All(x => x.Id != item.ProductoId)))
                throw new InvalidOperationException("Un producto de la cuenta ya no está disponible. Conservamos la cuenta guardada para revisión.");

            // The sale now on screen is held first, so it is not lost when the cart is cleared
            // below.
            await GuardarVentaActualEnEspera();
            _carrito.Clear();
            foreach (var item in cuenta.Items)
            {
                if (Local.Snapshot.Productos.All(x => x.Id != item.ProductoId))
                    throw new InvalidOperationException($"El producto {item.Nombre} ya no está en el catálogo de este turno.");
                _carrito.Add(new(item.ProductoId, item.Nombre, item.PrecioUnitario, item.TasaIva)
                { Cantidad = item.Cantidad, CantidadCortesia = item.CantidadCortesia });
            }
            _descuentoCuenta = cuenta.DescuentoCuenta;
            _cortesiaCuenta = cuenta.CortesiaCuenta;
            _motivoAjuste = cuenta.MotivoAjuste ?? "";
            // Discount and courtesy amounts come back without any earlier authorization id or
            // supervisor.
            _autorizacionAjusteId = null;
            _supervisorAutorizador = null;
            // An unknown stored mode falls back to cash.
            _modoPago = cuenta.ModoPago is "EFECTIVO" or "TARJETA" or "TRANSFERENCIA" or "COMBINADO" ? cuenta.ModoPago : "EFECTIVO";
            for (var i = 0; i < _pagos.Count; i++)
            {
                // Amounts map by position, and a shorter list leaves zeros. For example, stored
                // amounts [100, 50] give cash 100, card 50 and transfer 0.
                _pagos[i].Monto = i < cuenta.ImportesPago.Count ? cuenta.ImportesPago[i] : 0m;
                _pagos[i].Recibido = i == 0 ? cuenta.EfectivoRecibido : 0m;
            }
            _mediosPagoEditadosManualmente.Clear();
            foreach (var i in cuenta.MediosEditadosManualmente.Where(i => i is >= 0 and < 3)) _mediosPagoEditadosManualmente.Add(i);
            // CHECKOUT is kept as stored. Otherwise POINT is chosen only when the card amount is
            // positive and a terminal is set. For example, amounts [0, 120] with a terminal give
            // POINT and an online amount of 120.
            _formaPagoOnline = cuenta.PagoOnline == "CHECKOUT" ? "CHECKOUT" :
                cuenta.ImportesPago.ElementAtOrDefault(1) > 0 && _terminalPointId is not null ? "POINT" : "";
            _pagoOnline.Forma = _formaPagoOnline;
            _pagoOnline.Monto = _formaPagoOnline == "CHECKOUT" ? cuenta.ImporteOnline : _formaPagoOnline == "POINT" ? _pagos[1].Monto : 0;
            _cuentaEnEsperaActivaId = cuenta.Id;
            _referenciaCuentaEspera = cuenta.Referencia;
            _pedidoQrActivo = null;
            _error = null;
            _desplazarCarrito = true;
            if (MovilPos) _vistaMovilCuenta = true;
        }
        catch (Exception ex) { _error = ExMsg(ex); }
        finally { _busy = false; }
    }

    /// <summary>
    /// The confirmation shows the summed item quantities formatted as "0.##", so quantities 2.5 and
    /// 1 appear as "3.5".
    /// </summary>
    private async Task EliminarCuentaEnEsperaAsync(CuentaEsperaLocal cuenta)
    {
        if (_busy) return;
        if (!await _confirmacionCaja.Ask($"¿Eliminar la cuenta en espera “{cuenta.Referencia}”?", "Eliminar cuenta",
            ("Productos", cuenta.Items.Sum(x => x.Cantidad).ToString("0.##")))) return;
        _busy = true;
        try
        {
            await Local.EliminarCuentaEnEspera(cuenta.Id);
            // Clearing the active id stops later code from deleting or updating an account that no
            // longer exists.
            if (_cuentaEnEsperaActivaId == cuenta.Id) _cuentaEnEsperaActivaId = null;
            ActualizarCuentasEnEspera();
        }
        catch (Exception ex) { _error = ExMsg(ex); }
        finally { _busy = false; }
    }

    /// <summary>
    /// There is no busy guard and no catch here, so a failed delete propagates to the caller.
    /// </summary>
    private async Task EliminarCuentaActivaEnEspera()
    {
        if (_cuentaEnEsperaActivaId is not Guid id) return;
        await Local.EliminarCuentaEnEspera(id);
        _cuentaEnEsperaActivaId = null;
        ActualizarCuentasEnEspera();
    }

    /// <summary>
    /// Renewal is refused during local-only operation. It syncs first, and any local sale not in
    /// the SINCRONIZADA state stops it.
    /// </summary>
    private async Task RenovarTurnoAsync()
    {
        if (_busy || _cajaActiva is null || Api.OperacionLocalActiva) return;
        _busy = true; _error = null;
        try
        {
            await Local.Sincronizar(false);
            if (Local.Ventas.Any(v => v.Estado != "SINCRONIZADA"))
                throw new InvalidOperationException("Hay ventas locales pendientes o que requieren revisión. Sincronízalas antes de renovar el turno.");

            // Price and quantity per product are captured before `Preparar` replaces the snapshot,
            // so they can be compared with it afterwards.
            var carritoAntes = _carrito.ToDictionary(x => x.ProductoId, x => (x.PrecioUnitario, x.Cantidad));
            await Local.Preparar(_cajaActiva.Id);
            var snapshot = Local.Snapshot ?? throw new InvalidOperationException("No se pudo cargar la autorización renovada.");
            var carritoModificado = carritoAntes.Any(x =>
            {
                var p = snapshot.Productos.SingleOrDefault(p => p.Id == x.Key);
                // A line counts as changed if its product vanished, its price differs, or stock is
                // below the cart quantity. For example, 3 units at 20 against a new price of 22
                // raise the warning, but the renewal still stands.
                return p is null || p.Precio != x.Value.PrecioUnitario || p.Existencia < x.Value.Cantidad;
            });
            _turnoLocalVencido = false;
            CargarCatalogo();
            if (carritoModificado) _error = "Turno renovado. Cambió el precio o la existencia de un producto del carrito; revísalo antes de cobrar.";
        }
        catch (Exception ex) { _error = ExMsg(ex); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Has no busy guard. On success the shown ticket is cleared, and on failure it is kept.
    /// </summary>
    private async Task CancelarUltima()
    {
        try { await Api.Cancelar(_ultimaVentaId, "Cancelación desde POS"); _ticket = null; }
        catch (Exception ex) { _error = ExMsg(ex); }
    }

    private async Task AbrirAsync(CajaInfo c)
    {
        if (_busy) return;
        _busy = true; _error = null;
        try
        {
            // The API open call happens only for a register that is not already ABIERTA. An
            // already open one goes straight to local preparation.
            if (c.Estatus != "ABIERTA")
            {
                if (_fondo < 0) { _error = "El fondo inicial no puede ser negativo."; return; }
                if (!await _confirmacionCaja.Ask("¿Abrir esta caja?", "Confirmar apertura",
                    ("Caja", c.Nombre), ("Clave", c.Clave ?? "Sin clave"), ("Fondo inicial", "$" + Fmt(_fondo)))) return;
                await Api.AbrirCaja(c.Id, _fondo);
            }
            // Local preparation is skipped while the API reports the register as pending.
            if (!Api.CajaPendiente) await Local.Preparar(c.Id);
            // Stores the register and branch in the printing configuration, which `CambiarCaja`
            // later reads to limit the register list.
            var cfg = await Impresion.ObtenerConfiguracion(); cfg.SucursalCajaId = c.SucursalId; cfg.CajaFisicaId = c.Id; await Impresion.GuardarConfiguracion(cfg);
            _cajaFisicaId = c.Id; _sucursalFisicaId = c.SucursalId;
            var cajas = await Api.GetCajas(c.SucursalId);
            // The register is reloaded from the API to pick up its state after opening. `First`
            // throws if the register is missing, and the message lands in `_error`.
            _cajaActiva = cajas.First(x => x.Id == c.Id);
            await CargarTerminalPointAsync();
            CargarCatalogo();
            ActualizarCuentasEnEspera();
            await CargarPedidosQr();
        }
        catch (Exception ex) { _error = ExMsg(ex); }
        finally { _busy = false; }
    }

    private async Task ActualizarLocal()
    {
        _busy = true; _error = null;
        try
        {
            // The catalog refresh is refused while the cart has items.
            if (_carrito.Count > 0) throw new InvalidOperationException("Termina la venta antes de actualizar el catálogo.");
            // Intentamos precargar primero las imágenes de los productos visibles. El catálogo completo debe
            // actualizarse aunque alguna imagen no se pueda localizar o descargar.
            try { await Local.ActualizarImagenes(); CargarCatalogo(); }
            catch { /* La actualización del catálogo no debe depender de la disponibilidad de las imágenes. */ }
            // The full preparation runs even when the image step above failed.
            await Local.Preparar(_cajaActiva!.Id);
            CargarCatalogo();
        }
        catch (Exception ex) { _error = ExMsg(ex); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Failures go to `_errorPedidosQr` rather than `_error`, and a success clears any earlier QR
    /// error.
    /// </summary>
    private async Task CargarPedidosQr()
    {
        if (_cajaActiva is null) return;
        try
        {
            _pedidosQr = await Api.GetPedidosQrRecoger(_cajaActiva.SucursalId);
            _errorPedidosQr = null;
        }
        catch (Exception ex) { _errorPedidosQr = ExMsg(ex); }
    }

    private async Task ConfirmarPedidoQr(PedidoQrRecogerDto order)
    {
        _busy = true; _errorPedidosQr = null;
        // After confirming arrival, the list is reloaded so the order shows its new state.
        try { await Api.ConfirmarLlegadaPedidoQr(order.SucursalId, order.Id); await CargarPedidosQr(); }
        catch (Exception ex) { _errorPedidosQr = ExMsg(ex); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Every line is checked against the catalog and the available quantity before the cart is
    /// cleared, so a shortage leaves the cart untouched.
    /// </summary>
    private void CargarPedidoQrEnCaja(PedidoQrRecogerDto order)
    {
        if (_carrito.Count > 0) { _error = "Termina o limpia la venta actual antes de cargar un pedido QR."; return; }
        if (Local.Snapshot is null) { _error = "Prepara la caja con internet antes de cobrar un pedido QR."; return; }
        foreach (var line in order.Productos)
        {
            var producto = _catalogo.FirstOrDefault(x => x.Id == line.ProductoId);
            if (producto is null || DisponibleCarrito(line.ProductoId) < line.Cantidad)
            { _error = $"No hay existencia suficiente para {line.Producto}. Disponible: {DisponibleCarrito(line.ProductoId)}."; return; }
        }
        _carrito.Clear();
        // El snapshot comercial del pedido no debe heredar una autorización manual previa.
        QuitarAjusteCuenta();
        foreach (var line in order.Productos)
            _carrito.Add(new(line.ProductoId, _catalogo.Single(x => x.Id == line.ProductoId).Nombre, line.PrecioUnitario, line.TasaIva)
            { Cantidad = line.Cantidad });
        _pedidoQrActivo = order; _error = null;
        // Payments are reset so amounts from an earlier sale do not carry over to the order.
        ReiniciarPagos();
        _desplazarCarrito = true;
        if (MovilPos) _vistaMovilCuenta = true;
    }

    private async Task CambiarCaja()
    {
        _busy = true; _error = null;
        try
        {
            if (_carrito.Count > 0) throw new InvalidOperationException("Termina la venta antes de cambiar de caja.");
            var cfg = await Impresion.ObtenerConfiguracion();
            _cajaFisicaId = cfg.CajaFisicaId; _sucursalFisicaId = cfg.SucursalCajaId;
            var all = await Api.GetCajas(_sucursalFisicaId);
            _cajas = all.Where(c => c.Activa).ToList();
            // When the printing configuration names a physical register, only that active register
            // is offered.
            if (_cajaFisicaId is { } cajaConfigurada)
                _cajas = _cajas.Where(c => c.Id == cajaConfigurada).ToList();
            // Clearing the active register returns the screen to register selection.
            _cajaActiva = null;
        }
        catch (Exception ex) { _error = ExMsg(ex); }
        finally { _busy = false; }
    }
    /// <summary>
    /// Swaps a local "L-" ticket for the centrally confirmed one first, when it exists. The error
    /// text here is the raw message, not `ExMsg`.
    /// </summary>
    private async Task Imprimir()
    { _error = null; try { RecuperarTicketConfirmado(); if (_ticket is not null) await Impresion.ImprimirTicket(_ticket); } catch (Exception ex) { _error = ex.Message; } }

    /// <summary>
    /// Loads the terminal and the QR orders in parallel. Errors that reach this catch go to
    /// `_errorPedidosQr`, and both writing it and re-rendering are skipped once the component is
    /// disposed.
    /// </summary>
    private async Task CargarServiciosIniciales()
    {
        try
        {
            // El terminal y los avisos de operación no forman parte de la operación crítica
            // de caja ni deben retrasar la apertura de la vista del POS.
            await Task.WhenAll(CargarTerminalPointAsync(), CargarPedidosQr());
        }
        catch (Exception ex)
        {
            if (!_disposed) _errorPedidosQr = ExMsg(ex);
        }
        finally
        {
            if (!_disposed) await InvokeAsync(StateHasChanged);
        }
    }

    private async Task FocusScan()
    {
        // Focus is skipped on the mobile layout, and focus failures are ignored.
        if (MovilPos) return;
        try { await _scanInput.FocusAsync(); } catch { }
    }
    /// <summary>
    /// Licensing errors show only their message. Any other `ApiError` is prefixed with its code as
    /// "CODE: message". Non-API exceptions show their plain message.
    /// </summary>
    private static string ExMsg(Exception ex) => ex is ApiError { Code: "MODULO_NO_CONTRATADO" or "LICENCIA_VENCIDA" } ? ex.Message : ex is ApiError a ? $"{a.Code}: {ex.Message}" : ex.Message;

    // Si la red respondió mientras estaba abierto un diálogo de error, retomamos la confirmación
    // que ya registró el Service Worker y mostramos el folio en vez de un error equivocado.
    private void RecuperarTicketConfirmado()
    {
        // Only locally issued folios, which start with "L-", are replaced. The match is a local
        // sale with the same `VentaId` whose central ticket is present.
        if (_ticket is null || !_ticket.Folio.StartsWith("L-")) return;
        var ticket = Local.Ventas.FirstOrDefault(x => x.Ticket.VentaId == _ticket.VentaId)?.Central;
        if (ticket is null) return;
        _ticket = ticket;
        _ultimaVentaId = ticket.VentaId;
    }

    /// <summary>
    /// `Dispose` runs first, so `_disposed` is already set while the JavaScript cleanup is awaited.
    /// Disconnect and JS errors during cleanup are ignored.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Dispose();
        try
        {
            await DesregistrarAtajosAsync();
            if (_posModule is not null)
            {
                await _posModule.InvokeVoidAsync("configureQuickCheckout", false);
                await _posModule.DisposeAsync();
            }
        }
        catch (JSDisconnectedException) { }
        catch (JSException) { }
    }

    /// <summary>
    /// Runs on the renderer's context. `_disposed` is checked again inside the callback because
    /// disposal can happen between scheduling and execution.
    /// </summary>
    private void ActualizarTicketConfirmado()
    {
        if (_disposed) return;
        _ = InvokeAsync(() =>
        {
            if (_disposed) return;
            RecuperarTicketConfirmado();
            StateHasChanged();
        });
    }
    /// <summary>
    /// Sync errors are swallowed, so a background failure never surfaces on screen.
    /// </summary>
    private async Task SincronizarTicketEnSegundoPlano()
    { try { await Local.Sincronizar(false); } catch { } }

    /// <summary>
    /// Marks the component disposed and detaches `ActualizarTicketConfirmado` from `Local.Cambio`,
    /// so no later change notification re-renders it. It also cancels the pending auto-add and the
    /// added-product and register-notice tokens.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        Local.Cambio -= ActualizarTicketConfirmado;
        CancelarAutoAgregar();
        _productoAgregadoCts?.Cancel();
        _productoAgregadoCts?.Dispose();
        _avisoCajaCts?.Cancel();
    }
}
