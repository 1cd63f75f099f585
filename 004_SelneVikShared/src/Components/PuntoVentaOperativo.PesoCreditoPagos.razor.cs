/*
 * Point-of-sale logic for weighing items, selling on credit, computing cart totals and splitting
 * the total across payment forms. Totals are computed properties that are recalculated on every
 * read from `_carrito`, the promotion snapshot and the account discount. The payment methods keep
 * `_pagos` (cash, card and transfer rows), `_pagoOnline` and the set of manually edited rows
 * consistent with `Total`. Weighing runs AbrirPeso, then LeerPeso, then AplicarPeso. Credit runs
 * AbrirCredito, an optional RegistrarClienteCredito, then ConfirmarCredito, which hands the charge
 * to CobrarAsync.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using SelneVik.Contracts;
using SelneVik.Contracts.Offline;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using SelneVik.Shared.Clients;
using SelneVik.Shared.Dto;
using SelneVik.Shared.Scales;

namespace SelneVik.Shared.Components;

public partial class PuntoVentaOperativo : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Cash management is allowed for platform admins, for a session flag, or when the
    /// `caja.editar` permission exists and is true; a missing session yields false.
    /// </summary>
    private bool PuedeGestionarCaja =>
        Api.Sesion?.EsAdminPlataforma == true ||
        Api.Sesion?.PuedeGestionarCaja == true ||
        (Api.Sesion?.Permisos.TryGetValue("caja.editar", out var c) == true && c);

    private bool EsPesable(Guid id) => _catalogo.Any(p => p.Id == id && p.Pesable);

    /// <summary>
    /// Opens the weighing dialog unless one is already open, a QR order is active or the component
    /// is busy. The product unit is normalized first, so " Kilogramos" becomes "kg". Any other unit
    /// stops here with an error.
    /// </summary>
    private async Task AbrirPeso(LineaCarrito linea, bool alta = false)
    {
        if (_busy || _pedidoQrActivo != null || _productoPeso != null) return;
        _unidadPeso = (_catalogo.FirstOrDefault(p => p.Id == linea.ProductoId)?.UnidadMedida ?? "").Trim().ToLowerInvariant() is "kg" or "kilogramo" or "kilogramos" ? "kg" :
            (_catalogo.FirstOrDefault(p => p.Id == linea.ProductoId)?.UnidadMedida ?? "").Trim().ToLowerInvariant() is "g" or "gramo" or "gramos" ? "g" : "";
        if (_unidadPeso.Length == 0) { _error = "Configura la unidad del producto como kilogramo o gramo."; return; }
        _productoPeso = linea; _pesoAlta = alta; _pesoManual = 0; _lecturaPeso = null; _errorPeso = null; _tramaPeso = ""; _leyendoPeso = true;
        // If loading the scale configuration fails, the dialog is closed again by clearing
        // `_productoPeso`.
        try { _configPeso = await Bascula.Configuracion(); }
        catch (Exception ex) { _productoPeso = null; _error = ex.Message; }
        finally { _leyendoPeso = false; }
    }
    /// <summary>
    /// Re-entry is blocked while a read is in progress. Validar and a disabled scale both throw,
    /// and the message lands in `_errorPeso`.
    /// </summary>
    private async Task LeerPeso()
    {
        if (_leyendoPeso) return;
        _leyendoPeso = true; _lecturaPeso = null; _errorPeso = null;
        try { _configPeso!.Validar(); if (!_configPeso.Habilitada) throw new InvalidOperationException("Habilita la báscula en Configuración de báscula.");
            // With the "TECLADO" transport, the typed frame is parsed with the configured protocol
            // instead of reading the device. The frame is cleared only after a successful parse or
            // read.
            _lecturaPeso = _configPeso.Transporte == "TECLADO" ? ProtocoloBascula.Parse(_tramaPeso, _configPeso.Protocolo) : await Bascula.Leer(); _tramaPeso = ""; }
        catch (Exception ex) { _errorPeso = ex.Message; }
        finally { _leyendoPeso = false; }
    }
    private void AplicarPeso()
    {
        if (_busy || _pedidoQrActivo != null || _productoPeso is not { } linea) return;
        try
        {
            // An enabled scale requires a prior reading, converted to the product unit; otherwise
            // the manually entered weight is used.
            decimal cantidad = _configPeso!.Habilitada ? (_lecturaPeso ?? throw new InvalidOperationException("Lee el peso antes de confirmar.")).Cantidad(_unidadPeso)
                : _pesoManual;
            var existente = _carrito.FirstOrDefault(x => x.ProductoId == linea.ProductoId);
            // In add mode the weight is added to the quantity already in the cart (1.5 kg present
            // plus 0.75 read gives 2.25); otherwise it replaces that quantity.
            decimal nueva = cantidad + (_pesoAlta ? existente?.Cantidad ?? 0 : 0);
            // 0.12345 is rejected because rounding to four decimals changes it, and so is any
            // total above the stock available for the cart.
            if (cantidad <= 0 || decimal.Round(cantidad, 4) != cantidad || nueva > DisponibleCarrito(linea.ProductoId)) throw new InvalidOperationException("Verifica que el peso sea positivo, tenga hasta cuatro decimales y no supere la existencia.");
            // When the product is not yet in the cart, the edited line itself becomes the cart
            // entry and goes to the top.
            var target = existente ?? linea; target.Cantidad = nueva;
            if (existente == null) _carrito.Insert(0, target);
            // A courtesy quantity larger than the new quantity is reset to zero rather than
            // trimmed.
            if (target.CantidadCortesia > nueva) target.CantidadCortesia = 0;
            // The version bump and invalidated adjustment authorization force dependent state to
            // be rechecked after any quantity change.
            _cantidadVersion++; InvalidarAutorizacionAjuste();
            if (_pesoAlta) MostrarProductoAgregado(linea.Nombre);
            _productoPeso = null; _lecturaPeso = null; _error = null; Limpiar();
        }
        catch (Exception ex) { _errorPeso = ex.Message; }
    }
    private ContactoCompleto? ClienteCreditoSeleccionado => _clientesCredito.FirstOrDefault(c => c.Id == _clienteCreditoId);
    /// <summary>
    /// Credit needs credit handling enabled, a non-empty cart with a positive total and no active
    /// QR order. The due date defaults to 30 days from today.
    /// </summary>
    private async Task AbrirCredito()
    {
        if (!_manejaCredito || _busy || _carrito.Count == 0 || Total <= 0 || _pedidoQrActivo != null) return;
        _clienteCreditoId = null; _nuevoClienteCredito = null; _buscarCredito = ""; _errorCredito = null; _vencimientoCredito = DateTime.Today.AddDays(30);
        _mostrarCredito = _ocupadoCredito = true; _clientesCredito.Clear();
        try { _clientesCredito = await Api.GetClientesCredito(); }
        catch (Exception ex) { _errorCredito = ExMsg(ex); }
        finally { _ocupadoCredito = false; }
    }
    /// <summary>
    /// A successfully saved client is added to the loaded list and selected straight away.
    /// </summary>
    private async Task RegistrarClienteCredito()
    {
        if (_ocupadoCredito || _nuevoClienteCredito is not { } dto) return;
        if (string.IsNullOrWhiteSpace(dto.Nombre)) { _errorCredito = "Captura el nombre del cliente."; return; }
        _ocupadoCredito = true; _errorCredito = null;
        try { var c = await Api.GuardarContacto("clientes", dto); _clientesCredito.Add(c); _clienteCreditoId = c.Id; _nuevoClienteCredito = null; }
        catch (Exception ex) { _errorCredito = ExMsg(ex); }
        finally { _ocupadoCredito = false; }
    }
    private async Task ConfirmarCredito()
    {
        // Requires a selected client whose available credit covers the total, and a due date no
        // earlier than today.
        if (_ocupadoCredito || ClienteCreditoSeleccionado is not { } c || c.CreditoDisponible < Total || _vencimientoCredito.Date < DateTime.Today) return;
        var modo = _modoPago; var forma = _formaPagoOnline;
        // The dialog closes and the mode switches to CREDITO only for the duration of CobrarAsync.
        _ocupadoCredito = true; _mostrarCredito = false; _modoPago = "CREDITO"; _formaPagoOnline = "";
        try { await CobrarAsync(); }
        catch (Exception ex) { _error = ExMsg(ex); }
        finally
        {
            // The previous mode and online form come back only when no ticket was produced, which
            // means the charge did not complete.
            if (_ticket == null) { _modoPago = modo; _formaPagoOnline = forma; }
            _clienteCreditoId = null; _ocupadoCredito = false;
        }
    }
    /// <summary>
    /// A zero total shows the combined style; a Point or Checkout online form shows the card style.
    /// </summary>
    private string EstiloBotonCobro => Total == 0 ? "combinado" :
        _modoPago == "COMBINADO" ? "combinado" : _formaPagoOnline is "POINT" or "CHECKOUT" ? "tarjeta" : _modoPago.ToLowerInvariant();
    private string TextoBotonCobro => _carrito.Count > 0 && Total == 0 ? "Cerrar cuenta sin cobro" :
        $"{(_modoPago == "COMBINADO" ? "Cobrar pago combinado" :
        _formaPagoOnline == "POINT" ? "Enviar a terminal" :
        _formaPagoOnline == "CHECKOUT" ? "Iniciar pago en línea" :
        _modoPago == "TARJETA" ? "Cobrar con tarjeta" : _modoPago == "TRANSFERENCIA" ? "Cobrar por transferencia" : "Cobrar en efectivo")} · ${Fmt(Total)}";
    /// <summary>
    /// Getter and setter map the online form to "CHECKOUT" or empty. The setter recalculates
    /// amounts only when the value actually changes.
    /// </summary>
    private string _seleccionCheckout { get => _formaPagoOnline == "CHECKOUT" ? "CHECKOUT" : "";
        set { var online = value == "CHECKOUT" ? "CHECKOUT" : ""; if (_formaPagoOnline == online) return; _formaPagoOnline = online; CambiarFormaPagoOnline(); } }

    private Dictionary<Guid, DescuentoPromocion> PromosActuales
    {
        get
        {
            // Promotions do not apply while a QR order is active, without a snapshot, or with an
            // empty cart.
            if (_pedidoQrActivo != null) return new Dictionary<Guid, DescuentoPromocion>();
            if (Local.Snapshot is not { } s || _carrito.Count == 0) return new Dictionary<Guid, DescuentoPromocion>();
            DateTime ahora;
            // Time is taken in the branch's time zone; if that zone id cannot be resolved, local
            // server time is used instead.
            try { ahora = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById(s.ZonaHoraria)); }
            catch { ahora = DateTime.Now; }
            // Lines with courtesy quantities are excluded, and when the whole account is a
            // courtesy every line is excluded.
            return CalculadoraPromociones.Calcular(_carrito.Where(i => i.CantidadCortesia <= 0 && !_cortesiaCuenta)
                .Select(i => new LineaCalculoPromo(i.ProductoId, i.Cantidad, i.PrecioUnitario)).ToList(),
                s.Promociones, ahora, s.SucursalId);
        }
    }
    private DescuentoPromocion? DescuentoPromocion(Guid id) => PromosActuales.GetValueOrDefault(id);
    /// <summary>
    /// Each line is rounded to two decimals before summing, so the subtotal can differ from
    /// rounding the overall sum.
    /// </summary>
    private decimal Subtotal => _carrito.Sum(i => Math.Round(i.Cantidad * i.PrecioUnitario, 2));
    /// <summary>
    /// A line's promotion discount is capped at that line's gross amount.
    /// </summary>
    private decimal DescuentoPromociones => _carrito.Sum(i => Math.Min(
        Math.Round(i.Cantidad * i.PrecioUnitario, 2),
        PromosActuales.GetValueOrDefault(i.ProductoId)?.Descuento ?? 0));
    private decimal DescuentoMaximoCuenta => Math.Max(0, Subtotal - DescuentoPromociones);
    private bool TieneCortesiasProducto => _carrito.Any(i => i.CantidadCortesia > 0);
    /// <summary>
    /// Product courtesies take precedence: the discount is the value of each line's courtesy
    /// quantity, capped at its quantity. Otherwise a courtesy account discounts everything left
    /// after promotions, and a manual discount is clamped between 0 and that maximum.
    /// </summary>
    private decimal DescuentoCuentaAplicado => TieneCortesiasProducto ? _carrito.Sum(i =>
        Math.Round(Math.Min(i.Cantidad, i.CantidadCortesia) * i.PrecioUnitario, 2)) :
        _cortesiaCuenta ? DescuentoMaximoCuenta : Math.Clamp(_descuentoCuenta, 0, DescuentoMaximoCuenta);
    private decimal DescuentoTotal => DescuentoPromociones + DescuentoCuentaAplicado;
    /// <summary>
    /// Gives the share of the account discount that falls on one line.
    /// </summary>
    private decimal DescuentoCuentaLinea(LineaCarrito item)
    {
        if (TieneCortesiasProducto)
            return Math.Round(Math.Min(item.Cantidad, item.CantidadCortesia) * item.PrecioUnitario, 2);

        // The account discount fills lines in cart order, each up to its net after promotion. A
        // discount of 150 over nets of 100 and 80 gives 100 and 50. Reference equality lets two
        // lines of the same product be told apart.
        decimal restante = DescuentoCuentaAplicado;
        foreach (var actual in _carrito)
        {
            decimal bruto = Math.Round(actual.Cantidad * actual.PrecioUnitario, 2);
            decimal promo = Math.Min(bruto, PromosActuales.GetValueOrDefault(actual.ProductoId)?.Descuento ?? 0);
            decimal aplicado = Math.Min(restante, Math.Max(0, bruto - promo));
            if (ReferenceEquals(actual, item)) return aplicado;
            restante -= aplicado;
        }
        return 0;
    }
    /// <summary>
    /// Tax is charged per line on the amount left after its promotion and its account-discount
    /// share, at the line's rate and rounded per line.
    /// </summary>
    private decimal Impuestos => _carrito.Sum(i =>
    {
        decimal bruto = Math.Round(i.Cantidad * i.PrecioUnitario, 2);
        decimal promo = Math.Min(bruto, PromosActuales.GetValueOrDefault(i.ProductoId)?.Descuento ?? 0);
        return Math.Round(Math.Max(0, bruto - promo - DescuentoCuentaLinea(i)) * i.TasaIva, 2);
    });
    /// <summary>
    /// Example: subtotal 200, discount 50 and 16% tax on the remaining 150 (24) give 174.
    /// </summary>
    private decimal Total => Math.Round(Subtotal - DescuentoTotal + Impuestos, 2);

    /// <summary>
    /// Formats with two decimals and Mexican Spanish digit grouping, for example 1,234.50.
    /// </summary>
    private static string Fmt(decimal n) => n.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"));
    private static string IconoFormaPago(string forma) => forma switch { "EFECTIVO" => "▣", "TARJETA" => "▤", "TRANSFERENCIA" => "⌂", "POINT" => "◉", "CHECKOUT" => "↗", _ => "＄" };
    private static string NombreFormaPago(string forma) => forma switch { "EFECTIVO" => "Efectivo", "TARJETA" => "Tarjeta", "TRANSFERENCIA" => "Transferencia", "POINT" => "Mercado Pago Point", "CHECKOUT" => "Mercado Pago Checkout", _ => "Forma de pago" };
    private decimal MontoPago(PagoCapturado pago, int index)
    {
        // In a single mode, only the row matching the mode shows the full total, and only when
        // Checkout is not the online form.
        if (_modoPago is "EFECTIVO" or "TARJETA" or "TRANSFERENCIA")
            return _formaPagoOnline != "CHECKOUT" && pago.Forma == _modoPago ? Total : 0;
        // In combined mode with no amounts entered and no online form, the first row displays the
        // whole total.
        if (_pagos.All(p => p.Monto == 0) && string.IsNullOrEmpty(_formaPagoOnline) && index == 0) return Total;
        return pago.Monto;
    }
    private decimal ImporteCheckout =>
        _modoPago == "COMBINADO" ? _pagoOnline.Monto : Total;
    private void SeleccionarModoPago(string modo)
    {
        // CREDITO passes the validity check but is refused here; credit is only set through
        // ConfirmarCredito.
        if (modo is not ("EFECTIVO" or "TARJETA" or "TRANSFERENCIA" or "CREDITO" or "COMBINADO")) return;
        if (modo == "CREDITO") return;

        var anterior = _modoPago;
        if (modo == "COMBINADO")
        {
            // On entering combined mode, the previous single mode's row is seeded with the total
            // and every other row is set to zero.
            if (anterior != "COMBINADO")
            {
                _mediosPagoEditadosManualmente.Clear();
                foreach (var pago in _pagos)
                    pago.Monto = pago.Forma == anterior ? Total : 0;
                // Coming from card with a configured terminal, the card row (index 1) goes to the
                // Point terminal.
                _formaPagoOnline = anterior == "TARJETA" && _terminalPointId != null ? "POINT" : "";
                _pagoOnline.Monto = _formaPagoOnline == "POINT" ? _pagos[1].Monto : 0;
            }
        }
        else
        {
            _mediosPagoEditadosManualmente.Clear();
            // A single card mode with a terminal goes through Point for the full total. Every
            // other mode clears the online form.
            _formaPagoOnline = modo == "TARJETA" && _terminalPointId != null ? "POINT" : "";
            _pagoOnline.Forma = _formaPagoOnline;
            _pagoOnline.Monto = _formaPagoOnline == "POINT" ? Total : 0;
            foreach (var pago in _pagos)
                pago.Monto = pago.Forma == modo ? Total : 0;
        }

        _modoPago = modo;
    }
    /// <summary>
    /// A received amount of zero means exactly the amount was paid, so no change is due.
    /// </summary>
    private static decimal RecibidoPago(PagoCapturado pago, decimal monto) => pago.Recibido == 0 ? monto : pago.Recibido;
    /// <summary>
    /// Parses with invariant culture, so "1,234.50" reads as 1234.50. Unparseable or null input
    /// yields 0.
    /// </summary>
    private static decimal ParseMonto(string? value) => decimal.TryParse(value, System.Globalization.NumberStyles.Number,
        System.Globalization.CultureInfo.InvariantCulture, out var monto) ? monto : 0;
    private void CambiarImportePago(int index, string? value)
    {
        // Only indexes 0 to 2 are accepted, matching the three rows built by ReiniciarPagos.
        if (index is < 0 or > 2) return;

        var nuevoMonto = Math.Max(0, ParseMonto(value));
        var montoOnline = _formaPagoOnline == "CHECKOUT" ? _pagoOnline.Monto : 0;
        var cobroPresencial = Math.Max(0, Total - montoOnline);
        // With Checkout, the edited row is capped at the total minus other edited rows, non-edited
        // rows drop to zero and the online amount takes what remains.
        if (_formaPagoOnline == "CHECKOUT")
        {
            var otrasFormas = _mediosPagoEditadosManualmente.Where(i => i != index)
                .Sum(i => _pagos[i].Monto);
            _pagos[index].Monto = Math.Min(nuevoMonto, Math.Max(0, Total - otrasFormas));
            _mediosPagoEditadosManualmente.Add(index);
            foreach (var index2 in Enumerable.Range(0, _pagos.Count).Where(i => !_mediosPagoEditadosManualmente.Contains(i)))
                _pagos[index2].Monto = 0;
            _pagoOnline.Monto = Math.Max(0, Total - _mediosPagoEditadosManualmente.Sum(i => _pagos[i].Monto));
            return;
        }

        var otrosPresenciales = _mediosPagoEditadosManualmente.Where(i => i != index)
            .Sum(i => _pagos[i].Monto);
        // In-person amounts are capped so edited rows never exceed the in-person part of the
        // total.
        _pagos[index].Monto = Math.Min(nuevoMonto, Math.Max(0, cobroPresencial - otrosPresenciales));
        _mediosPagoEditadosManualmente.Add(index);

        // The remainder goes to the next non-edited row in circular order. With a total of 300,
        // setting cash to 100 gives card 200 and transfer 0. Once all three rows are edited,
        // nothing is redistributed.
        int siguiente = -1;
        for (int offset = 1; offset < _pagos.Count; offset++)
        {
            int candidato = (index + offset) % _pagos.Count;
            if (!_mediosPagoEditadosManualmente.Contains(candidato)) { siguiente = candidato; break; }
        }
        if (siguiente >= 0)
        {
            foreach (var index2 in Enumerable.Range(0, _pagos.Count).Where(i => !_mediosPagoEditadosManualmente.Contains(i)))
                _pagos[index2].Monto = 0;
            _pagos[siguiente].Monto = Math.Max(0, cobroPresencial - _mediosPagoEditadosManualmente.Sum(i => _pagos[i].Monto));
        }
        // In combined mode with a terminal, the card row's amount decides whether Point is used
        // and sets the Point amount.
        if (_modoPago == "COMBINADO" && _terminalPointId != null)
        { _formaPagoOnline = _pagos[1].Monto > 0 ? "POINT" : ""; _pagoOnline.Forma = "POINT"; _pagoOnline.Monto = _pagos[1].Monto; }
        if (_modoPago == "COMBINADO" && _terminalPointId != null)
            _formaPagoOnline = _pagos[1].Monto > 0 ? "POINT" : "";
        if (_formaPagoOnline == "POINT")
            _pagoOnline.Monto = _pagos[1].Monto;
    }
    /// <summary>
    /// Rebalances the rows after the online form changes.
    /// </summary>
    private void CambiarFormaPagoOnline()
    {
        if (string.IsNullOrEmpty(_formaPagoOnline))
        {
            // Clearing the online form in card mode with a terminal puts Point back with the full
            // total.
            if (_modoPago == "TARJETA" && _terminalPointId != null)
            {
                _formaPagoOnline = "POINT";
                _pagoOnline.Forma = "POINT";
                _pagoOnline.Monto = Total;
                foreach (var pago in _pagos)
                    pago.Monto = pago.Forma == "TARJETA" ? Total : 0;
            }
            else if (_modoPago == "COMBINADO")
            {
                _pagoOnline.Monto = 0;
                if (_terminalPointId != null && _pagos[1].Monto > 0)
                {
                    _formaPagoOnline = "POINT";
                    _pagoOnline.Forma = "POINT";
                    _pagoOnline.Monto = _pagos[1].Monto;
                }
                else
                {
                    // Without Point, whatever the edited rows leave goes to the first non-edited
                    // row. When every row is edited, FirstOrDefault yields 0 and row 0 receives
                    // it.
                    var restante = Math.Max(0, Total - _mediosPagoEditadosManualmente.Sum(i => _pagos[i].Monto));
                    var presencial = Enumerable.Range(0, _pagos.Count).FirstOrDefault(i => !_mediosPagoEditadosManualmente.Contains(i));
                    foreach (var index in Enumerable.Range(0, _pagos.Count).Where(i => !_mediosPagoEditadosManualmente.Contains(i)))
                        _pagos[index].Monto = 0;
                    _pagos[presencial].Monto = restante;
                }
            }
            else
            {
                _pagoOnline.Monto = 0;
                foreach (var pago in _pagos)
                    pago.Monto = pago.Forma == _modoPago ? Total : 0;
            }
        }
        else
        {
            _pagoOnline.Forma = _formaPagoOnline;
            if (_modoPago == "COMBINADO")
            {
                // In combined mode the online form takes the total minus the manually edited rows,
                // and non-edited rows are zeroed.
                var editado = _mediosPagoEditadosManualmente.Sum(i => _pagos[i].Monto);
                _pagoOnline.Monto = Math.Max(0, Total - editado);
                foreach (var index in Enumerable.Range(0, _pagos.Count).Where(i => !_mediosPagoEditadosManualmente.Contains(i)))
                    _pagos[index].Monto = 0;
            }
            else
            {
                // In a single mode the online form carries the whole total and every in-person row
                // is zeroed.
                foreach (var pago in _pagos)
                    pago.Monto = 0;
                _pagoOnline.Monto = Total;
            }
        }
    }
    private void CambiarImporteOnline(string? value)
    {
        // The online amount is capped at the total minus the card and transfer rows, and cash
        // absorbs the rest. With a total of 300 and card at 100, entering 250 online gives 200
        // online and 0 cash.
        _pagoOnline.Monto = Math.Min(Math.Max(0, ParseMonto(value)), Total - _pagos.Skip(1).Sum(p => p.Monto));
        _pagos[0].Monto = Math.Max(0, Total - _pagos.Skip(1).Sum(p => p.Monto) - _pagoOnline.Monto);
    }

    private void ReiniciarPagos()
    {
        // The row order cash, card, transfer is fixed; other methods rely on index 1 being the
        // card row.
        _pagos.Clear(); _pagos.AddRange(new[] { new PagoCapturado { Forma = "EFECTIVO" }, new PagoCapturado { Forma = "TARJETA" }, new PagoCapturado { Forma = "TRANSFERENCIA" } });
        _mediosPagoEditadosManualmente.Clear(); _formaPagoOnline = ""; _modoPago = "EFECTIVO"; _pagoOnline.Monto = 0;
    }

}
