/*
 * Opens the mobile sheet for a restaurant table. If local data shows the table occupied but no
 * account is found, it reloads comandas and then tables from the API before giving up. It then
 * loads the account or selects the table, resets the mobile presentation when the selection
 * changed, and restores a saved draft order.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Linq;
using System.Text.Json;
using SelneVik.Contracts;
using SelneVik.Shared.Dto;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.JSInterop;
using QRCoder;

namespace SelneVik.Shared.Components;

public partial class RestauranteOperativo : ComponentBase, IDisposable
{
    private async Task AbrirMesaMovil(MesaRestauranteDto mesa)
    {
        var cuentaAnterior = selectedOrder?.Id;
        var mesaAnterior = selectedTable?.Id;

        var cuenta = CuentaMesaMovil(mesa);
        // Refreshes only for an occupied table with no linked comanda and no local account, and
        // only when a branch is known.
        if (cuenta is null && mesa.ComandaId is null && mesa.Estado != "LIBRE" && branchId is { } sucursal)
        {
            orders = await Api.GetComandasRestaurante(sucursal);
            cuenta = CuentaMesaMovil(mesa);
            if (cuenta is null)
            {
                tables = await Api.GetMesasRestaurante(sucursal);
                // Uses the reloaded copy of the table, since its state may have changed; throws if
                // the branch no longer lists it.
                mesa = tables.FirstOrDefault(x => x.Id == mesa.Id)
                       ?? throw new InvalidOperationException("La mesa ya no está disponible en esta sucursal.");
                cuenta = CuentaMesaMovil(mesa);
            }
        }

        if (cuenta is not null)
        {
            await ConsultarCuentaSeleccionada(cuenta);
        }
        else if (mesa.ComandaId is not null || mesa.Estado == "LIBRE")
        {
            await SelectTable(mesa);
        }
        else
        {
            throw new InvalidOperationException("El servidor informa que la mesa está ocupada, pero no devuelve una cuenta abierta accesible para tu usuario.");
        }

        // Compares with ids captured before loading, so reopening the same table keeps its
        // presentation.
        var cuentaCambio = cuentaAnterior != selectedOrder?.Id || mesaAnterior != selectedTable?.Id;
        if (cuentaCambio) { ReiniciarPresentacionCuentaMovil(); }

        // Remove takes the draft out of the per-account store, so it is restored once and then
        // persisted.
        if (selectedOrder is not null && borradoresPorCuenta.Remove(selectedOrder.Id, out var borrador))
        {
            pedidoMovil = borrador;
            await PersistirPedidoMovil();
            SetNotice("Se recuperó el pedido pendiente de esta mesa.");
        }
        movilSheet = true;
    }
}
