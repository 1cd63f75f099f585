/*
 * Extends the point-of-sale component with two refreshes tied to the active register: one loads QR
 * pickup orders for its branch, and the other works out the card terminal and checkout modes. Both
 * do nothing when there is no active register or local operation is on. Each captures the register
 * or branch before awaiting and discards the result if that changed or the component was disposed.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using SelneVik.Contracts;
using SelneVik.Shared.Dto;
using SelneVik.Shared.Services;
using System.Linq;
using System.Text.Json;

namespace SelneVik.Shared.Components;

public partial class PuntoVentaOperativo : ComponentBase, IDisposable, IAsyncDisposable
{
    private partial record LineaCarrito
    {
        public bool ManejaSeries { get; set; }
        public string? NumeroSerie { get; set; }
    }

    private sealed class PagoCapturado
    {
        public string Forma { get; set; } = "EFECTIVO";
        public decimal Monto { get; set; }
        public decimal Recibido { get; set; }
    }

    private async Task RefrescarPedidosQrAsync()
    {
        // The loading flag stops a second refresh from starting while one is still awaiting.
        if (_cajaActiva == null || _cargandoPedidosQr || Api.OperacionLocalActiva)
            return;

        _cargandoPedidosQr = true;
        _errorPedidosQr = null;
        // The branch is captured here so the check after the await can spot a register switch.
        var sucursalId = _cajaActiva.SucursalId;
        try
        {
            var pedidos = await Api.GetPedidosQrRecoger(sucursalId);
            if (!_disposed && _cajaActiva?.SucursalId == sucursalId)
                _pedidosQr = pedidos;
        }
        catch (Exception ex)
        {
            _errorPedidosQr = ExMsg(ex);
        }
        finally
        {
            // Reset in finally so a failed fetch does not block every later refresh.
            _cargandoPedidosQr = false;
        }
    }

    /// <summary>Loads the payment terminal of the active register: the card-mode sync below.</summary>
    private Task CargarTerminalPointAsync() => SincronizarModoTerminalMercadoPagoAsync();

    private async Task SincronizarModoTerminalMercadoPagoAsync()
    {
        var caja = _cajaActiva?.Id;
        // The terminal and both modes are cleared first, so any early return or exception leaves
        // card payment off.
        _terminalPointId = null;
        _mercadoPagoTerminalActivo = false;
        _mercadoPagoCheckoutActivo = false;

        if (caja == null || Api.OperacionLocalActiva)
            return;

        try
        {
            var info = await Api.PointConnection(false);
            if (!info.Habilitado || info.RequiereReconexion || string.IsNullOrWhiteSpace(info.VendedorId))
                return;

            // Assignments are fetched only when terminal mode is on, and the first assignment
            // matching this register wins.
            string? terminalId = info.TerminalActiva
                ? (await Api.PointAssignments()).FirstOrDefault(x => x.CajaId == caja)?.TerminalId
                : null;

            if (_cajaActiva?.Id != caja || _disposed)
                return;

            _mercadoPagoTerminalActivo = info.TerminalActiva;
            _mercadoPagoCheckoutActivo = info.CheckoutActivo;
            _terminalPointId = terminalId;
        }
        catch
        {
            // State is touched only if the register is unchanged, so a newer sync's result is not
            // cleared.
            if (_cajaActiva?.Id == caja)
                _terminalPointId = null;
        }
    }
}
