/*
 * Decrements mobile order lines and opens a table from the table list. When a table is opened, any
 * unsent draft for a different account is parked in a per-account dictionary before the switch.
 */
using SelneVik.Contracts;
using SelneVik.Shared.Components.Restaurants;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;
using System.Linq;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace SelneVik.Shared.Components;

public partial class RestauranteOperativo
{
    private async Task IncrementarLineaMovilAsync(Guid producto)
    {
        // Skips while any save, send or add is running, or the order is locked; otherwise takes
        // the newest line for this product and the current diner.
        if (busy || addingProduct || movilGuardando || movilEnviando || pedidoMovil?.Bloqueado == true ||
            pedidoMovil?.Lineas.LastOrDefault(x => x.ProductoId == producto && x.NumeroComensal == ComensalActual) is not { } linea)
            return;
        // A quantity of 1 removes the line instead of leaving it at zero.
        if (linea.Cantidad <= 1) await QuitarLineaMovil(linea);
        else { linea.Cantidad -= 1; await PersistirPedidoMovil(); }
    }

    private async Task AbrirDesdeMesa(MesaRestauranteDto mesa)
    {
        if (busy || movilGuardando || addingProduct || movilEnviando) return;
        // Uses the table's mobile account if one exists, otherwise the table's order id.
        var cuentaDestino = CuentaMesaMovil(mesa)?.Id ?? mesa.ComandaId;
        if ((HayPedidoMovil || HayEdicionMovil) && cuentaDestino == selectedOrder?.Id)
        {
            movilSheet = false;
            movilVista = HayPedidoMovil ? "PRODUCTOS" : "CUENTA";
            return;
        }
        // Parks the draft under its own account id so it can be restored later.
        if (HayPedidoMovil && cuentaDestino != pedidoMovil.CuentaId)
        {
            borradoresPorCuenta[pedidoMovil.CuentaId] = pedidoMovil;
            pedidoMovil = null;
            await PersistirPedidoMovil();
        }
        if (HayEdicionMovil && selectedTable?.Id != mesa.Id) ReiniciarPresentacionCuentaMovil();
        // These ids are compared after AbrirMesa to decide whether the account presentation must
        // reset.
        var cuentaAnterior = selectedOrder?.Id;
        var mesaAnterior = selectedTable?.Id;
        await Run(async () =>
        {
            await AbrirMesa(mesa);
            if (selectedOrder?.Id != cuentaAnterior || selectedTable?.Id != mesaAnterior) ReiniciarPresentacionCuentaMovil();
            // An existing order goes to the edit page; otherwise the product catalogue is shown.
            if (selectedOrder is not null) { movilAuditado = false; Nav.NavigateTo("/camarero/cuenta/editar"); return; }
            MostrarProductosRestaurante = true;
            VistaMovil = PestanaMovil.Mesas;
            movilSheet = false;
            movilVista = "PRODUCTOS";
        });
    }
}
