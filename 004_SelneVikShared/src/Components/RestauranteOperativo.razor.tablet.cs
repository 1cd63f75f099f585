/*
 * Tablet mode reuses the phone flows for tables and accounts, but keeps the sheet closed and goes
 * to PRODUCTOS after a table is chosen. tabletCuentaAbierta shows the account panel over the
 * product view. Panel changes are requested through tabletPanelSolicitado and
 * tabletSolicitudPanel, and reported back through PanelTabletCambiado.
 */
using SelneVik.Contracts;
using SelneVik.Shared.Dto;
using Microsoft.AspNetCore.Components;

namespace SelneVik.Shared.Components;

public partial class RestauranteOperativo
{
    [Parameter] public bool TabletRestaurante { get; set; }
    [Parameter] public EventCallback CambiarModoSolicitado { get; set; }

    /// <summary>
    /// The phone selection may open the sheet; here it is closed, and PRODUCTOS is shown only if
    /// this table ended up selected.
    /// </summary>
    private async Task SeleccionarMesaTablet(MesaRestauranteDto mesa)
    {
        await SeleccionarMesaMovil(mesa);
        movilSheet = false;
        if (selectedTable?.Id == mesa.Id)
        {
            tabletCuentaAbierta = false;
            movilVista = "PRODUCTOS";
        }
    }

    private async Task AbrirMesaTablet()
    {
        await AbrirMesaMovil();
        movilSheet = false;
        tabletCuentaAbierta = false;
    }

    private async Task AbrirCuentaTablet()
    {
        if (OperacionMovilOcupada || selectedOrder is null) return;
        tabletCuentaAbierta = true;
        // Opens the account with checkout and extra actions shown together.
        movilVista = "CUENTA"; movilMostrarCobro = movilMasCuenta = true;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The tablet product view shows only in tablet mode, with the account closed and tab on MESAS.
    /// </summary>
    private bool VistaTabletVisible => TabletRestaurante && !tabletCuentaAbierta && tab == "MESAS";
    private decimal PendienteTablet => HayPedidoMovilCuentaSeleccionada
        ? pedidoMovil!.Lineas.Sum(x => x.Cantidad)
        : 0m;

    private void PanelTabletCambiado(string panel)
    {
        tabletPanelActual = panel;
        tabletPanelSolicitado = null;
    }

    private void NavegarTablet(string panel)
    {
        if (OperacionMovilOcupada) return;
        tabletPanelSolicitado = panel;
        // The counter changes even when the same panel is asked for again, so each request differs
        // from the one before it.
        tabletSolicitudPanel++;
        if (!VistaTabletVisible) VolverTablet();
    }

    /// <summary>
    /// Leaves the account and kitchen views for the tablet product view; ignored during an
    /// operation.
    /// </summary>
    private void VolverTablet()
    {
        if (OperacionMovilOcupada) return;
        tabletCuentaAbierta = false;
        movilVista = "PRODUCTOS";
        tab = "MESAS";
    }

    private async Task AbrirCocinaTablet()
    {
        if (OperacionMovilOcupada) return;
        tabletCuentaAbierta = false;
        await ChangeTab("COCINA");
    }

    private async Task BuscarTablet(string texto)
    {
        query = texto;
        await Search();
    }
}
