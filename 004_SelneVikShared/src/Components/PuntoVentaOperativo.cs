/*
 * Runs the checkout flow of the active cash register: supervisor approval of account discounts or
 * courtesies, charging the cart, emailing the ticket, and parking carts as held accounts. Approval
 * comes either on the spot from supervisor credentials or from a remote request. Both paths store
 * an authorization id and a supervisor value, and CobrarAsync checks these before it charges.
 * CobrarAsync builds the payment list, validates it, then sends the sale to an online checkout, a
 * terminal prepare step, the server or the local store. After a sale or a hold, the cart,
 * adjustment and payments are reset.
 */
using SelneVik.Contracts;
using SelneVik.Contracts.Offline;
using SelneVik.Shared.Clients;
using SelneVik.Shared.Dto;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace SelneVik.Shared.Components;

public partial class PuntoVentaOperativo : ComponentBase, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Gets an immediate approval using supervisor credentials typed at the register. On success
    /// the returned authorization id and supervisor are kept, so CobrarAsync skips its
    /// approval-policy checks. It does nothing while another approval or a charge is running,
    /// without an active register, or when no discount is applied.
    /// </summary>
    private async Task AutorizarAjusteAsync()
    {
        if (_autorizandoAjuste || _busy || _cajaActiva is null || DescuentoCuentaAplicado <= 0m)
            return;

        // Immediate authorization needs the server, so in local-only operation it is refused with
        // a message and no call is attempted.
        if (Api.OperacionLocalActiva)
        {
            _error = "La autorización de descuentos requiere conexión con el servidor.";
            return;
        }

        // Guards against a second approval starting from repeated clicks while the request is
        // awaited.
        _autorizandoAjuste = true;
        _error = null;
        try
        {
            var res = await Api.AutorizarAjusteVenta(new AutorizarAjusteVentaRequest
            {
                CajaId = _cajaActiva.Id,
                Importe = DescuentoCuentaAplicado,
                CortesiaTotal = _cortesiaCuenta || TieneCortesiasProducto,
                Motivo = _motivoAjuste!.Trim(),
                EmailSupervisor = _correoSupervisor,
                PasswordSupervisor = _passwordSupervisor,
                CodigoTurno = _codigoTurno,
                Items = CrearItemsAjuste().Select(x => new AjusteVentaLinea
                {
                    ProductoId = x.ProductoId,
                    Cantidad = x.Cantidad,
                    PrecioUnitario = x.PrecioUnitario,
                    Descuento = x.Descuento,
                    Cortesia = x.Cortesia,
                    MotivoAjuste = x.MotivoAjuste
                }).ToList()
            });
            _autorizacionAjusteId = res.AutorizacionId;
            _supervisorAutorizador = res.Supervisor;
            // The modal is closed only after both the id and the supervisor are stored.
            CerrarModalAjuste(true);
        }
        catch (Exception ex)
        {
            _error = ExMsg(ex);
        }
        finally
        {
            // The password and shift code are cleared after every attempt, successful or failed,
            // so the credentials do not stay in component state.
            _autorizandoAjuste = false;
            _passwordSupervisor = "";
            _codigoTurno = "";
        }
    }

    /// <summary>
    /// Sends an approval request tagged with origin POS, for a supervisor to answer elsewhere.
    /// Unlike the immediate path, it checks neither _busy nor local operation. CobrarAsync polls
    /// the request state later, while the stored supervisor equals the pending marker.
    /// </summary>
    private async Task SolicitarAjusteRemotoAsync()
    {
        if (_autorizandoAjuste || _cajaActiva is null || DescuentoCuentaAplicado <= 0m)
            return;
        _autorizandoAjuste = true;
        _error = null;
        try
        {
            var res = await Api.SolicitarAjusteVenta(new SolicitarAjusteVentaRequest
            {
                CajaId = _cajaActiva.Id,
                Importe = DescuentoCuentaAplicado,
                CortesiaTotal = _cortesiaCuenta || TieneCortesiasProducto,
                Motivo = _motivoAjuste!.Trim(),
                Origen = "POS",
                Items = CrearItemsAjuste().Select(x => new AjusteVentaLinea
                {
                    ProductoId = x.ProductoId,
                    Cantidad = x.Cantidad,
                    PrecioUnitario = x.PrecioUnitario,
                    Descuento = x.Descuento,
                    Cortesia = x.Cortesia,
                    MotivoAjuste = x.MotivoAjuste
                }).ToList()
            });
            _autorizacionAjusteId = res.AutorizacionId;
            _supervisorAutorizador = res.Supervisor;
            // The confirmation text reuses the _error field. Before charging, the register checks
            // the request state again.
            _error = "Solicitud enviada. Puedes cerrar esta ventana; el POS verificará la respuesta antes de cobrar.";
        }
        catch (Exception ex)
        {
            _error = ExMsg(ex);
            // Clearing the id means a failed request leaves nothing to poll. CobrarAsync then
            // falls back to the approval-policy check.
            _autorizacionAjusteId = null;
        }
        finally
        {
            _autorizandoAjuste = false;
        }
    }

    /// <summary>
    /// Returns the server's courtesy policy flag. If the call throws and a local snapshot exists
    /// whose CortesiasRequierenConexion is false or null, it returns false. In any other case the
    /// exception reaches the caller, including when there is no snapshot.
    /// </summary>
    private async Task<bool> CortesiaRequiereCobroOnline()
    {
        try
        {
            return (await Api.GetPoliticaCortesias()).Activa;
        }
        catch when (Local.Snapshot is { CortesiasRequierenConexion: not true })
        {
            return false;
        }
    }

    /// <summary>
    /// Any gate that fails sets a message and returns without charging. The gates run in this
    /// order: an adjustment motive, the approval policy, a pending remote approval, building the
    /// payments, the credit customer, the total balance and cash sufficiency.
    /// </summary>
    private async Task CobrarAsync()
    {
        if (_busy || _cajaActiva is null || _carrito.Count == 0)
            return;
        if (DescuentoCuentaAplicado > 0m && string.IsNullOrWhiteSpace(_motivoAjuste))
        {
            await AbrirAjusteCuenta();
            _error = "Captura el motivo del descuento o la cortesía.";
            return;
        }
        // With no authorization yet, the local setting decides in local operation. Online, a
        // server policy mode of LIBRE (case-insensitive) means no approval is needed. Even then,
        // the cashier must have pressed apply, which _ajusteLibreAplicado tracks.
        if (DescuentoCuentaAplicado > 0m && _autorizacionAjusteId is null)
        {
            bool libre;
            try
            {
                libre = Api.OperacionLocalActiva
                    ? Api.AjustesSinAprobacionLocal
                    : (await Api.GetPoliticaAprobaciones()).Modo.Equals("LIBRE", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                _error = ExMsg(ex);
                return;
            }
            if (!libre)
            {
                await AbrirAjusteCuenta();
                _error = "Solicita la autorización de un supervisor antes de cobrar el ajuste.";
                return;
            }
            if (!_ajusteLibreAplicado)
            {
                await AbrirAjusteCuenta();
                _error = "Pulsa Aplicar ajuste antes de cobrar.";
                return;
            }
        }
        // Remote requests are polled here. Only APROBADA lets the charge go on, and it replaces
        // the placeholder with the approving supervisor, or a generic label when none is returned.
        if (DescuentoCuentaAplicado > 0m && _autorizacionAjusteId is not null && _supervisorAutorizador == "Pendiente de aprobación")
        {
            EstadoAprobacionDto aprobacion;
            try
            {
                aprobacion = await Api.EstadoAjusteVenta(_autorizacionAjusteId.Value);
            }
            catch (Exception ex)
            {
                _error = ExMsg(ex);
                return;
            }
            if (aprobacion.Estado != "APROBADA")
            {
                _error = aprobacion.Estado == "RECHAZADA" ? "El ajuste fue rechazado."
                    : aprobacion.Estado == "VENCIDA" ? "La solicitud venció; solicita otra aprobación."
                    : "La aprobación remota sigue pendiente.";
                return;
            }
            _supervisorAutorizador = aprobacion.Supervisor ?? "Supervisor";
        }
        // A credit sale sends one CREDITO entry of zero, and a zero total sends no payments.
        // Otherwise each payment with a positive computed amount is sent. A card payment becomes
        // POINT when the terminal is selected, and only cash carries a separate received amount.
        var pagos = _modoPago == "CREDITO"
            ? new List<Pago> { new() { Forma = "CREDITO", Monto = 0m, MontoRecibido = 0m } }
            : Total == 0m
                ? new List<Pago>()
            : _pagos.Select((p, i) => new { Pago = p, Monto = MontoPago(p, i) })
                .Where(x => x.Monto > 0m)
                .Select(x => new Shared.Dto.Pago
                {
                    Forma = x.Pago.Forma == "TARJETA" && _formaPagoOnline == "POINT" ? "POINT" : x.Pago.Forma,
                    Monto = x.Monto,
                    MontoRecibido = x.Pago.Forma == "EFECTIVO" ? RecibidoPago(x.Pago, x.Monto) : x.Monto
                })
                .ToList();
        // The checkout amount is added as its own payment when methods are combined, or when no
        // other payment had a positive amount.
        if (_formaPagoOnline == "CHECKOUT" && ImporteCheckout > 0m
            && (_modoPago == "COMBINADO" || pagos.Count == 0))
            pagos.Add(new Shared.Dto.Pago { Forma = _formaPagoOnline, Monto = ImporteCheckout, MontoRecibido = ImporteCheckout });
        if (_modoPago == "CREDITO" && _clienteCreditoId is null)
        {
            _error = "Selecciona el cliente de la venta a crédito.";
            return;
        }
        // Payments must match the total within ten cents after rounding to two decimals. For a
        // total of 100.00 with 60.00 cash, 39.95 on card gives a difference of 0.05 and is
        // accepted, while 39.80 gives 0.20 and is rejected. Credit sales and zero totals skip this
        // check.
        if (Total > 0m && _modoPago != "CREDITO" &&
            (pagos.Any(p => p.Monto <= 0m) ||
             Math.Abs(Math.Round(pagos.Sum(p => p.Monto) - Total, 2, MidpointRounding.AwayFromZero)) > 0.10m))
        {
            _error = "Distribuye el total completo entre las formas de pago. El pendiente debe ser $0.00.";
            return;
        }
        if (pagos.Any(p => p.Forma == "EFECTIVO" && p.MontoRecibido < p.Monto))
        {
            _error = "El efectivo recibido es insuficiente para su importe.";
            return;
        }
        _busy = true;
        _error = null;
        try
        {
            // The idempotency key changes only after a charge completes, so a retry after an error
            // sends the same key.
            var req = new CobrarVentaRequest
            {
                CajaId = _cajaActiva.Id,
                ClaveIdempotencia = _claveIdempotencia,
                Items = CrearItemsAjuste(), AutorizacionAjusteId = _autorizacionAjusteId, Pagos = pagos,
                ClienteId = _clienteCreditoId
            };
            if (_modoPago == "CREDITO")
                req.TotalCreditoConfirmado = Total;
            req.FechaVencimientoCredito = _vencimientoCredito;
            // Checkout replaces the payments with one card payment for the whole total. It creates
            // the external checkout, removes the held account and navigates to the returned URL.
            // The cart is not cleared on this path.
            if (_formaPagoOnline == "CHECKOUT")
            {
                if (_pedidoQrActivo is not null)
                    throw new InvalidOperationException("Checkout Pro para pedidos QR se habilitará desde el portal público.");
                req.Pagos = new List<Shared.Dto.Pago> { new() { Forma = "TARJETA", Monto = Total, MontoRecibido = Total } };
                var checkout = await Api.CreateMercadoPagoSaleCheckout(req, "https://pos.tienda.example/mercado-pago/resultado",
                "https://pos.tienda.example/mercado-pago/pendiente",
                "https://pos.tienda.example/mercado-pago/error");
                await EliminarCuentaActivaEnEspera();
                PointNavigation.NavigateTo(checkout.Url, true);
                return;
            }
            // Terminal payments are removed from the list sent to prepare, leaving any other
            // methods. The POS is reset before it navigates to the page of the prepared sale.
            // _busy is cleared here because this return skips the reset at the end of the method.
            if (_formaPagoOnline == "POINT")
            {
                if (_pedidoQrActivo is not null)
                    throw new InvalidOperationException("Point se inicia desde una venta del POS.");
                req.Pagos = pagos.Where(p => p.Forma != "POINT").ToList();
                var preparada = await Api.PointPrepare(req);
                await EliminarCuentaActivaEnEspera();
                _carrito.Clear();
                QuitarAjusteCuenta();
                ReiniciarPagos();
                _claveIdempotencia = Guid.NewGuid().ToString();
                _busy = false;
                PointNavigation.NavigateTo($"/mercado-pago/{preparada.VentaId}");
                return;
            }
            // QR pickup orders always use the server's QR charge, with a key built from the order
            // id. Web clients always charge locally. Other clients use the server when an
            // authorization exists, or when a courtesy line exists and either a product courtesy
            // or the online-charging policy applies. Since && binds tighter than ||, an
            // authorization alone is enough.
            var ticket = _pedidoQrActivo is null
                ? Local.EsWeb
                    ? await Local.Cobrar(req, _cuentaEnEsperaActivaId)
                    : req.AutorizacionAjusteId is not null
                      || req.Items.Any(x => x.Cortesia)
                         && (TieneCortesiasProducto || await CortesiaRequiereCobroOnline())
                        ? await Api.Cobrar(req)
                        : await Local.Cobrar(req, _cuentaEnEsperaActivaId)
                : await Api.CobrarPedidoQr(_cajaActiva.SucursalId, _pedidoQrActivo.Id, new CobrarPedidoQrRecogerRequest(
                    _cajaActiva.Id, pagos.Select(p => new CobrarComandaPagoRequest(p.Forma, p.Monto, p.MontoRecibido)).ToList(),
                    $"PEDIDOQR:{_pedidoQrActivo.Id:N}"));
            _ticket = ticket;
            _avisoTicket = null;
            _ultimaVentaId = _ticket.VentaId;
            // Tickets whose folio starts with L- start the background ticket sync.
            if (_ticket.Folio.StartsWith("L-"))
                SincronizarTicketEnSegundoPlano();
            await EliminarCuentaActivaEnEspera();
            _carrito.Clear();
            QuitarAjusteCuenta();
            _pedidoQrActivo = null;
            ReiniciarPagos();
            CargarCatalogo();
            // After a credit sale on a non-web client the local catalog is prepared again, once the
            // sale is synced (preparing refuses while a sale is pending). If that fails, the sale
            // stands and only a warning is shown.
            if (pagos.Any(p => p.Forma == "CREDITO") && !Local.EsWeb)
            {
                try
                {
                    await Local.Sincronizar(false);
                    await Local.Preparar(_cajaActiva.Id);
                    CargarCatalogo();
                }
                catch (Exception ex)
                {
                    _error = "La venta quedó registrada. Actualiza el catálogo de caja: " + ExMsg(ex);
                }
            }
            await CargarPedidosQr();
            // A fresh key is issued only here, after a sale has been recorded.
            _claveIdempotencia = Guid.NewGuid().ToString();
            await FocusScan();
        }
        catch (Exception ex)
        {
            _error = ExMsg(ex);
            // On a revision error with a snapshot present, cart prices and VAT rates are reloaded
            // from the snapshot for products still in it. The approval is invalidated because the
            // amounts it covered may have changed, and payments are reset.
            if (ex is RevisionVentaPosException && Local.Snapshot is { } snapshot)
            {
                for (var i = 0; i < _carrito.Count; i++)
                {
                    var producto = snapshot.Productos.FirstOrDefault(p => p.Id == _carrito[i].ProductoId);
                    if (producto is not null)
                        _carrito[i] = _carrito[i] with { PrecioUnitario = producto.Precio, TasaIva = producto.TasaIva };
                }

                InvalidarAutorizacionAjuste();
                ReiniciarPagos();
                CargarCatalogo();
            }
            // The expired-local-shift flag is read from the error text, so it depends on these two
            // phrases.
            _turnoLocalVencido = _error.Contains("autorización local venció", StringComparison.OrdinalIgnoreCase)
                || _error.Contains("fuera de la autorización local", StringComparison.OrdinalIgnoreCase);
        }
        // Reached after a recorded sale or any caught error, but not by the checkout and terminal
        // returns.
        _busy = false;
    }

    /// <summary>
    /// Emails the current ticket to the trimmed address. RecuperarTicketConfirmado runs before the
    /// null check on _ticket. Failures are reported through the ticket notice, not _error.
    /// </summary>
    private async Task EnviarTicketPorCorreoAsync()
    {
        RecuperarTicketConfirmado();
        if (_ticket is null || string.IsNullOrWhiteSpace(_emailTicket) || _enviandoTicket)
            return;

        _enviandoTicket = true;
        _avisoTicket = null;
        try
        {
            await Api.EnviarTicketPorCorreo(_emailTicket.Trim(), _ticket);
            _avisoTicket = "Ticket enviado a " + _emailTicket.Trim() + ".";
        }
        catch (Exception ex)
        {
            _avisoTicket = ExMsg(ex);
        }
        finally
        {
            _enviandoTicket = false;
        }
    }

    /// <summary>
    /// Keeps only the held accounts of the active register. With no register, ids are compared
    /// against null.
    /// </summary>
    private void ActualizarCuentasEnEspera()
    {
        _cuentasEnEspera = Local.CuentasEnEspera
            .Where(x => x.CajaId == _cajaActiva?.Id)
            .ToList();
    }

    /// <summary>
    /// Opens the hold dialog. When reopening a held account its reference is reused; otherwise a
    /// time label such as "Cuenta · 14:05" is filled in.
    /// </summary>
    private void AbrirGuardarCuentaEnEspera()
    {
        if (_carrito.Count == 0 || _pedidoQrActivo is not null)
            return;
        _error = null;
        var cuenta = _cuentasEnEspera.FirstOrDefault(x => x.Id == _cuentaEnEsperaActivaId);
        _referenciaCuentaEspera = cuenta?.Referencia ?? $"Cuenta · {DateTime.Now:HH:mm}";
        _mostrarModalEspera = true;
    }

    private void CerrarGuardarCuentaEnEspera()
    {
        _mostrarModalEspera = false;
        _error = null;
    }

    /// <summary>
    /// Pressing Enter in the reference box saves the account directly.
    /// </summary>
    private async Task OnHoldReferenceKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter")
            await GuardarCuentaEnEsperaAsync();
    }

    /// <summary>
    /// Copies the cart and payment state into a held account. The creation time is kept from an
    /// existing entry with the same id, so saving again does not reset it. It relies on an active
    /// register and a snapshot. Only the first payment's received cash is stored, and the manually
    /// edited payment indexes are stored sorted.
    /// </summary>
    private CuentaEsperaLocal CrearCuentaEnEspera(Guid id, string referencia)
    {
        var existente = _cuentasEnEspera.FirstOrDefault(x => x.Id == id);
        return new CuentaEsperaLocal
        {
            Id = id,
            Referencia = referencia.Trim(),
            CreadaEn = existente?.CreadaEn ?? DateTime.UtcNow,
            CajaId = _cajaActiva!.Id,
            SnapshotId = Local.Snapshot!.Id,
            AperturaId = Local.Snapshot.AperturaId,
            Items = _carrito.Select(x => new LineaCuentaEsperaLocal
            {
                ProductoId = x.ProductoId,
                Nombre = x.Nombre,
                PrecioUnitario = x.PrecioUnitario,
                TasaIva = x.TasaIva,
                Cantidad = x.Cantidad,
                CantidadCortesia = x.CantidadCortesia
            }).ToList(),
            DescuentoCuenta = _descuentoCuenta,
            CortesiaCuenta = _cortesiaCuenta,
            MotivoAjuste = _motivoAjuste,
            ModoPago = _modoPago,
            ImportesPago = _pagos.Select(x => x.Monto).ToList(),
            MediosEditadosManualmente = _mediosPagoEditadosManualmente.OrderBy(i => i).ToList(),
            EfectivoRecibido = _pagos[0].Recibido,
            PagoOnline = _formaPagoOnline,
            ImporteOnline = _pagoOnline.Monto
        };
    }

    /// <summary>
    /// Saves under the typed reference or a default. Reusing the active held id overwrites a
    /// reopened account instead of duplicating it. The cart is then cleared and detached from the
    /// held account, so the next sale starts empty.
    /// </summary>
    private async Task GuardarCuentaEnEsperaAsync()
    {
        if (_busy || _cajaActiva is null || Local.Snapshot is null || _carrito.Count == 0)
            return;

        _busy = true;
        _error = null;
        try
        {
            var referencia = string.IsNullOrWhiteSpace(_referenciaCuentaEspera)
                ? $"Cuenta · {DateTime.Now:HH:mm}"
                : _referenciaCuentaEspera.Trim();
            var id = _cuentaEnEsperaActivaId ?? Guid.NewGuid();
            await Local.GuardarCuentaEnEspera(CrearCuentaEnEspera(id, referencia));
            ActualizarCuentasEnEspera();
            _carrito.Clear();
            QuitarAjusteCuenta();
            ReiniciarPagos();
            _cuentaEnEsperaActivaId = null;
            _mostrarModalEspera = false;
            if (MovilPos)
                _vistaMovilCuenta = false;
            CargarCatalogo();
            await FocusScan();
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

    /// <summary>
    /// Stores the cart under its existing reference, or a "Venta en espera" time label. Unlike the
    /// dialog path, it sets no busy flag and leaves the cart in place.
    /// </summary>
    private async Task GuardarVentaActualEnEspera()
    {
        if (_carrito.Count == 0 || _cajaActiva is null || Local.Snapshot is null)
            return;
        var id = _cuentaEnEsperaActivaId ?? Guid.NewGuid();
        var referencia = _cuentasEnEspera.FirstOrDefault(x => x.Id == id)?.Referencia
            ?? $"Venta en espera · {DateTime.Now:HH:mm}";
        await Local.GuardarCuentaEnEspera(CrearCuentaEnEspera(id, referencia));
        ActualizarCuentasEnEspera();
    }

}
