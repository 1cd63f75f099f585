/*
 * Runs the cart side of a point-of-sale screen. Startup picks the active register, either from the
 * local snapshot or from the API's list of active registers. It then builds an in-memory catalog
 * and a barcode index from the snapshot. Scan text filters that catalog, and an exact code adds
 * its product after a short pause or on Enter/Tab, within the stock left after the other cart
 * lines. Every change to quantities, courtesies or the account discount drops the current
 * adjustment approval, and the adjustment dialog saves the prior values so cancelling restores
 * them.
 */
using System.Net.Http;
using System.Globalization;
using SelneVik.Shared.Dto;
using SelneVik.Shared.Clients;
using SelneVik.Shared.Printing;
using SelneVik.Shared;
using SelneVik.Contracts.Offline;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace SelneVik.Shared.Components;

public partial class PuntoVentaOperativo : ComponentBase, IDisposable, IAsyncDisposable
{
    protected override async Task OnInitializedAsync()
    {
        // The handler is attached before the first await, so changes raised while startup is still
        // loading reach ActualizarTicketConfirmado.
        Local.Cambio += ActualizarTicketConfirmado;
        try
        {
            var config = await Impresion.ObtenerConfiguracion();
            // The credit setting is only requested from the server outside local operation, so
            // _manejaCredito keeps its current value offline.
            if (!Api.OperacionLocalActiva)
                _manejaCredito = (await Api.GetConfiguracionCredito()).ManejaCredito;
            _cajaFisicaId = config.CajaFisicaId;
            _sucursalFisicaId = config.SucursalCajaId;
            // The snapshot register is used only if it is not closed locally and it matches the
            // configured register, or no register is configured yet. Otherwise the code falls
            // through to the server list of registers.
            if (Local.Snapshot is { } laptopSnapshot
                && !laptopSnapshot.CajaCerradaLocal
                && (!_cajaFisicaId.HasValue || _cajaFisicaId == laptopSnapshot.CajaId))
            {
                _cajaActiva = new CajaInfo
                {
                    Id = laptopSnapshot.CajaId,
                    SucursalId = laptopSnapshot.SucursalId,
                    Nombre = laptopSnapshot.Caja,
                    Estatus = "ABIERTA"
                };
                // The shift counts as expired once Hasta has passed, or when Desde is more than
                // five minutes ahead. For example, with the time now at 10:00, a Desde of 10:04 is
                // accepted and a Desde of 10:06 is not.
                _turnoLocalVencido = laptopSnapshot.Hasta <= DateTime.UtcNow ||
                    laptopSnapshot.Desde > DateTime.UtcNow.AddMinutes(5);
                // On a device with no register configured, the snapshot register is saved to the
                // printing configuration, so later starts match it directly.
                if (!_cajaFisicaId.HasValue)
                {
                    config.CajaFisicaId = laptopSnapshot.CajaId;
                    config.SucursalCajaId = laptopSnapshot.SucursalId;
                    await Impresion.GuardarConfiguracion(config);
                    _cajaFisicaId = laptopSnapshot.CajaId;
                    _sucursalFisicaId = laptopSnapshot.SucursalId;
                }
                CargarCatalogo();
                ActualizarCuentasEnEspera();
                // This flag is read in OnAfterRenderAsync, which loads the services once a render
                // happens with an active register.
                _cargarServiciosIniciales = true;
                return;
            }
            _cajas = (await Api.GetCajas(_sucursalFisicaId)).Where(x => x.Activa).ToList();
            // With a configured register, the list keeps only that register, and it ends up empty
            // if that register is not active.
            if (_cajaFisicaId is { } cajaConfigurada)
                _cajas = _cajas.Where(c => c.Id == cajaConfigurada).ToList();
        }
        catch (Exception ex) { _error = ExMsg(ex); }
    }

    async Task RecuperarCobroWeb()
    {
        // The _busy guard stops a second click from starting another recovery while one is
        // running.
        if (_busy) return;
        _busy = true;
        try
        {
            _ticket = await Local.RecuperarCobroPendiente();
            _carrito.Clear();
            // A new idempotency key is generated so the next submission is not matched with the
            // previous sale.
            _claveIdempotencia = Guid.NewGuid().ToString();
            await EliminarCuentaActivaEnEspera();
        }
        catch (Exception ex)
        {
            _error = ExMsg(ex);
        }
        finally
        {
            _busy = false;
        }
    }

    void CargarCatalogo()
    {
        // Without a snapshot, the catalog and results are emptied, and on web the active register
        // is dropped as well.
        if (Local.Snapshot is not { } snapshot)
        {
            _catalogo.Clear();
            _resultados.Clear();
            if (Local.EsWeb)
                _cajaActiva = null;
            return;
        }
        var ventas = Local.Ventas;
        // Popularity is the total quantity per product over the last 30 days, skipping sales in
        // CONFLICTO. For example, two sales with 2 and 3 units of a product give it 5.
        _populares = ventas.Where(v => v.Estado != "CONFLICTO" && v.Venta.Fecha >= DateTime.UtcNow.AddDays(-30))
            .SelectMany(v => v.Venta.Items).GroupBy(i => i.ProductoId)
            .ToDictionary(g => g.Key, g => g.Sum(i => i.Cantidad));
        var disponibles = Local.Disponibilidades();
        _catalogo = snapshot.Productos.Select(p => new BuscarProducto
        {
            ColorCategoria = p.ColorCategoria,
            Id = p.Id, Nombre = p.Nombre, CodigoInterno = p.CodigoInterno, ImagenUrl = p.ImagenUrl,
            Precio = p.Precio, TasaIva = p.TasaIva, FavoritoPos = p.FavoritoPos, Pesable = p.Pesable,
            ManejaSeries = p.ManejaSeries, UnidadMedida = p.UnidadMedida, ExistenciaActual = disponibles.GetValueOrDefault(p.Id)
        }).ToList();
        // Each barcode and internal code maps to its product id, and blank codes are skipped.
        // TryAdd keeps the first product when two products share a code.
        _codigos.Clear();
        foreach (var producto in snapshot.Productos)
            foreach (var codigo in producto.CodigosBarras.Append(producto.CodigoInterno).Where(c => !string.IsNullOrWhiteSpace(c)))
                _codigos.TryAdd(codigo, producto.Id);
        ActualizarPromosCatalogo();
        Filtrar(); _enfocar = true;
    }

    /// <summary>
    /// With empty text, only items in stock that pass CoincideFiltro are shown, up to
    /// LimiteSinBusqueda. With text, a product matches by exact code or by a substring of its name
    /// or internal code, up to 100. Results are ordered by exact match, then by stock of at least
    /// one unit, then by favorite, then by popularity, and finally by name.
    /// </summary>
    void Filtrar()
    {
        var q = _scanText.Trim();
        var exacto = _codigos.GetValueOrDefault(q);
        _resultados = _catalogo.Where(p => q.Length == 0
                ? p.ExistenciaActual > 0 && CoincideFiltro(p)
                : p.Id == exacto || p.Nombre.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                  p.CodigoInterno.Contains(q, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(p => p.Id == exacto).ThenByDescending(p => p.ExistenciaActual >= 1)
            .ThenByDescending(p => p.FavoritoPos)
            .ThenByDescending(p => _populares.GetValueOrDefault(p.Id)).ThenBy(p => p.Nombre)
            .Take(q.Length == 0 ? LimiteSinBusqueda : 100).ToList();
    }

    async Task BusquedaActualizada()
    {
        Filtrar();
        // Any earlier pending auto-add is cancelled first, so only the latest text can add a
        // product.
        CancelarAutoAgregar();
        var codigo = _scanText.Trim();
        if (codigo.Length == 0 || !_codigos.TryGetValue(codigo, out var productoId))
            return;
        var debounce = new CancellationTokenSource();
        _busquedaCodigoCts = debounce;
        try
        {
            // Esperar la finalización natural del lector: el retardo se reinicia con
            // cada cambio y el producto sólo se agrega si el código no ha cambiado.
            await Task.Delay(220, debounce.Token);
            // After the wait, the text must still map to the same product; otherwise nothing is
            // added.
            if (_scanText.Trim() != codigo || !_codigos.TryGetValue(codigo, out var actual) ||
                actual != productoId)
                return;
            var p = _catalogo.FirstOrDefault(x => x.Id == productoId);
            if (p is not null)
                await Agregar(p.Id, p.Nombre, p.Precio, p.TasaIva);
        }
        catch (OperationCanceledException) { }
        finally
        {
            // The field is cleared only if it still holds this search's source, so a newer search
            // keeps its own.
            if (ReferenceEquals(_busquedaCodigoCts, debounce))
                _busquedaCodigoCts = null;
            debounce.Dispose();
        }
    }

    void CancelarAutoAgregar()
    {
        // The source is only cancelled here. The BusquedaActualizada call that created it disposes
        // it in its finally block.
        _busquedaCodigoCts?.Cancel();
        _busquedaCodigoCts = null;
    }

    void Limpiar()
    {
        _scanText = ""; Filtrar(); _enfocar = true;
    }

    async Task OnScanKey(KeyboardEventArgs e)
    {
        if (e.Key == "Escape") { Limpiar(); return; }
        // Only Enter and Tab add a product, and blank text is ignored.
        if (e.Key is not ("Enter" or "Tab") || string.IsNullOrWhiteSpace(_scanText)) return;
        Filtrar();
        var exacto = _codigos.GetValueOrDefault(_scanText.Trim());
        // Tab adds only when the text is a known code, while Enter also accepts a single remaining
        // result.
        if (e.Key == "Tab" && exacto == Guid.Empty) return;
        CancelarAutoAgregar();
        // A product found by exact code is preferred; otherwise exactly one filtered result is
        // required.
        var p = _catalogo.FirstOrDefault(x => x.Id == exacto) ?? (_resultados.Count == 1 ? _resultados[0] : null);
        if (p is not null) await Agregar(p.Id, p.Nombre, p.Precio, p.TasaIva);
    }
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_cargarServiciosIniciales && _cajaActiva is not null)
        {
            _cargarServiciosIniciales = false;
            CargarServiciosIniciales();
        }
        // The JS module is imported on the first render and reused afterwards.
        _posModule ??= await JS.InvokeAsync<IJSObjectReference>("import", "./_content/SelneVik.Shared/pos-operativo.js?v=20261208-2");
        // Quick checkout is enabled only on non-mobile screens where payment is accessible, a
        // register is active and no ticket is showing.
        await _posModule.InvokeVoidAsync("configureQuickCheckout", !MovilPos && _cobroAccesible && _cajaActiva is not null && _ticket is null);
        if (_enfocar && _cajaActiva is not null && _ticket is null)
        {
            _enfocar = false;
            if (!MovilPos)
                await FocusScan();
        }
        if (_desplazarCarrito)
        {
            _desplazarCarrito = false;
            await _posModule.InvokeVoidAsync("scrollCartToTop", _carritoRef);
        }
        // The image refresh starts only if a register is already active on the first render, and
        // it is not awaited.
        if (firstRender && _cajaActiva is not null)
            _ = ActualizarImagenesAlIniciar();
        await DespuesDeRenderSimpleAsync();
    }

    async Task ActualizarImagenesAlIniciar()
    {
        // Images are not refreshed during local operation. After a refresh, the catalog is rebuilt
        // on the component's context through InvokeAsync.
        if (Api.OperacionLocalActiva) return;
        try { await Local.ActualizarImagenes(); await InvokeAsync(() => { CargarCatalogo(); StateHasChanged(); }); }
        catch { /* La imagen se actualizará en un próximo arranque. */ }
    }

    /// <summary>
    /// Gives the stock available for a product while counting every other cart line but leaving out
    /// that product's own line. Callers then compare their own quantity against it, and an unknown
    /// id yields 0.
    /// </summary>
    decimal DisponibleCarrito(Guid id) => Local.Disponibilidades(_carrito
        .Where(x => x.ProductoId != id).Select(x => (x.ProductoId, x.Cantidad))).GetValueOrDefault(id);

    async Task Agregar(Guid id, string nombre, decimal precio, decimal iva)
    {
        CancelarAutoAgregar();
        // Adding is ignored while the weight dialog holds a product.
        if (_productoPeso is not null) return;
        var existente = _carrito.FirstOrDefault(i => i.ProductoId == id);
        var disponible = DisponibleCarrito(id);
        // Adds at most one unit, limited to the stock still free. For example, with 2.5 available
        // and 2 in the cart it adds 0.5, and with 3 already in the cart it adds 0 and reports the
        // shortage.
        var nueva = Math.Min(1, Math.Max(0, disponible - (existente?.Cantidad ?? 0)));
        if (nueva <= 0)
        {
            _error = $"Existencia insuficiente para {nombre}. Disponible: {disponible}.";
            return;
        }
        // Weighed products pass the stock check but open the weight dialog instead of adding a
        // fixed quantity.
        if (EsPesable(id))
        {
            await AbrirPeso(new(id, nombre, precio, iva), true);
            return;
        }
        _error = null;
        InvalidarAutorizacionAjuste();
        if (existente is not null)
        {
            // An existing line grows and moves to the top, so the latest product is shown first.
            existente.Cantidad += nueva;
            _carrito.Remove(existente);
            _carrito.Insert(0, existente);
        }
        else
            _carrito.Insert(0, new(id, nombre, precio, iva)
            {
                Cantidad = nueva,
                ManejaSeries = _catalogo.FirstOrDefault(x => x.Id == id)?.ManejaSeries == true
            });
        MostrarProductoAgregado(nombre);
        _desplazarCarrito = true;
        Limpiar();
    }

    void MostrarProductoAgregado(string nombre)
    {
        // The previous notice timer is cancelled so that it cannot hide the new name early.
        _productoAgregadoCts?.Cancel();
        _productoAgregadoCts?.Dispose();
        var cts = new CancellationTokenSource();
        _productoAgregadoCts = cts;
        _productoAgregado = nombre;
        _ = OcultarProductoAgregadoAsync(cts);
    }

    async Task OcultarProductoAgregadoAsync(CancellationTokenSource cts)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(1.8), cts.Token);
            // The name is cleared only if no newer notice has replaced this token.
            if (ReferenceEquals(_productoAgregadoCts, cts))
            {
                _productoAgregado = null;
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            if (ReferenceEquals(_productoAgregadoCts, cts)) _productoAgregadoCts = null;
            cts.Dispose();
        }
    }

    void CambiarCantidad(LineaCarrito it, ChangeEventArgs e)
    {
        // The version is bumped on every attempt, valid or not.
        _cantidadVersion++;
        var disponible = DisponibleCarrito(it.ProductoId);
        decimal q;
        // A comma is accepted as the decimal point, signs are rejected, and values above zero are
        // allowed up to the stock with at most four decimals. For example, "1,25" becomes 1.25,
        // while "1.23456" is rejected.
        if (!decimal.TryParse(e.Value?.ToString()?.Trim().Replace(',', '.'), NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out q) ||
            q <= 0 || q > disponible || decimal.Round(q, 4) != q)
        {
            _error = $"Cantidad inválida para {it.Nombre}. Disponible: {disponible}.";
            return;
        }

        it.Cantidad = q;
        // A courtesy quantity larger than the new quantity is reset to zero rather than trimmed.
        if (it.CantidadCortesia > q)
            it.CantidadCortesia = 0;
        InvalidarAutorizacionAjuste();
        _error = null;
    }

    /// <summary>
    /// Goes through CambiarCantidad so that steps get the same checks. For example, 2 with a step
    /// of -1 becomes 1, while 1 with a step of -1 gives 0 and is rejected.
    /// </summary>
    void AjustarCantidad(LineaCarrito linea, int paso)
        => CambiarCantidad(linea, new() { Value = (linea.Cantidad + paso).ToString(CultureInfo.InvariantCulture) });

    /// <summary>
    /// Whole quantities step by 1 and fractional ones by 0.0001, matching the four-decimal limit.
    /// </summary>
    static string StepForQuantity(decimal cantidad)
        => cantidad == decimal.Truncate(cantidad) ? "1" : "0.0001";
    void QuitarLinea(LineaCarrito item)
    {
        _carrito.Remove(item);
        InvalidarAutorizacionAjuste();
    }

    void AbrirCortesiaProducto(LineaCarrito item)
    {
        // Per-product courtesies and an account-wide courtesy or discount cannot be combined.
        if (_cortesiaCuenta || _descuentoCuenta > 0)
        {
            _error = "Quita primero el ajuste general de la cuenta para regalar productos específicos.";
            return;
        }
        _productoCortesia = item;
    }

    void GuardarCortesiaProducto((decimal CantidadCortesia, string Motivo) valor)
    {
        // The save is ignored if the line was removed from the cart while the dialog was open.
        if (_productoCortesia is null || !_carrito.Contains(_productoCortesia)) return;
        _productoCortesia.CantidadCortesia = valor.CantidadCortesia;
        _motivoAjuste = valor.Motivo;
        InvalidarAutorizacionAjuste();
        _productoCortesia = null;
        // ReiniciarPagos runs because the cart total has changed.
        ReiniciarPagos();
    }

    void CambiarDescuentoCuenta(ChangeEventArgs e)
    {
        InvalidarAutorizacionAjuste();
        _cortesiaCuenta = false;
        // The amount is clamped to the range from 0 to DescuentoMaximoCuenta, and typing an amount
        // leaves courtesy mode.
        _descuentoCuenta = Math.Clamp(ParseMonto(e.Value?.ToString()), 0, DescuentoMaximoCuenta);
    }
    void SeleccionarDescuentoCuenta()
    {
        if (TieneCortesiasProducto)
        {
            _error = "Quita primero las cortesías por producto.";
            return;
        }
        InvalidarAutorizacionAjuste();
        _cortesiaCuenta = false;
        _descuentoCuenta = 0;
    }
    void SeleccionarCortesiaCuenta()
    {
        if (TieneCortesiasProducto)
        {
            _error = "Quita primero las cortesías por producto.";
            return;
        }
        InvalidarAutorizacionAjuste();
        _cortesiaCuenta = true;
        // An account-wide courtesy is stored as the maximum discount together with the courtesy
        // flag.
        _descuentoCuenta = DescuentoMaximoCuenta;
    }
    void CambiarMotivoAjuste() => InvalidarAutorizacionAjuste();
    /// <summary>
    /// Any change to the cart or the adjustment drops the approval, so an earlier approval does not
    /// carry over to different amounts.
    /// </summary>
    void InvalidarAutorizacionAjuste()
    {
        _autorizacionAjusteId = null;
        _supervisorAutorizador = null;
        _passwordSupervisor = "";
        _ajusteLibreAplicado = false;
    }

    async Task AbrirAjusteCuenta()
    {
        // These values are saved so that closing the dialog without confirming restores them.
        _descuentoCuentaAntesModal = _descuentoCuenta;
        _cortesiaAntesModal = _cortesiaCuenta;
        _motivoAntesModal = _motivoAjuste;
        _autorizacionAntesModal = _autorizacionAjusteId;
        _supervisorAntesModal = _supervisorAutorizador;
        _ajusteLibreAntesModal = _ajusteLibreAplicado;
        try
        {
            // In local operation the local flag decides. Online, the server policy decides, and a
            // failed request falls back to free mode only when the local flag allows it. Otherwise
            // the error is shown and the dialog stays closed.
            _ajusteLibre = Api.OperacionLocalActiva
                ? Api.AjustesSinAprobacionLocal
                : (await Api.GetPoliticaAprobaciones()).Modo.Equals("LIBRE", StringComparison.OrdinalIgnoreCase);
        }
        catch (HttpRequestException) when (Api.AjustesSinAprobacionLocal)
        {
            _ajusteLibre = true;
        }
        catch (Exception ex)
        {
            _error = ExMsg(ex);
            return;
        }
        _solicitudRemota = false;
        _error = null;
        _mostrarModalAjuste = true;
    }

    void CerrarModalAjuste(bool confirmar = false)
    {
        // Cancelling restores the saved values, and the supervisor password is cleared either way.
        if (!confirmar)
        {
            _descuentoCuenta = _descuentoCuentaAntesModal;
            _cortesiaCuenta = _cortesiaAntesModal;
            _motivoAjuste = _motivoAntesModal;
            _autorizacionAjusteId = _autorizacionAntesModal;
            _supervisorAutorizador = _supervisorAntesModal;
            _ajusteLibreAplicado = _ajusteLibreAntesModal;
        }
        _mostrarModalAjuste = false;
        _passwordSupervisor = "";
        _error = null;
    }

    void QuitarAjusteCuenta()
    {
        InvalidarAutorizacionAjuste();
        _cortesiaCuenta = false;
        _descuentoCuenta = 0;
        _motivoAjuste = "";
        _mostrarModalAjuste = false;
        _error = null;
    }

    void AplicarAjusteLibre()
    {
        // Free mode still needs a motive and a positive applied discount.
        if (!_ajusteLibre || DescuentoCuentaAplicado <= 0 || string.IsNullOrWhiteSpace(_motivoAjuste))
        {
            _error = "Captura el motivo y un importe para aplicar el ajuste.";
            return;
        }
        _ajusteLibreAplicado = true;
        CerrarModalAjuste(true);
    }

    /// <summary>
    /// Builds one item per cart line with its share of the account discount. Cortesia is set by an
    /// account-wide courtesy or by any courtesy quantity on the line, and the motive is sent only
    /// when a discount applies.
    /// </summary>
    List<CarritoItem> CrearItemsAjuste() => _carrito.Select(i => new CarritoItem
    {
        ProductoId = i.ProductoId, Cantidad = i.Cantidad, PrecioUnitario = i.PrecioUnitario,
        Descuento = DescuentoCuentaLinea(i),
        Cortesia = _cortesiaCuenta || i.CantidadCortesia > 0,
        MotivoAjuste = DescuentoCuentaAplicado > 0 ? _motivoAjuste.Trim() : null,
        NumeroSerie = i.NumeroSerie
    }).ToList();
}
