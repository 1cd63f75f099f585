using SelneVik.Contracts;
using SelneVik.Shared.Dto;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Text.Json;
using System.Diagnostics.CodeAnalysis;
namespace SelneVik.Shared.Components;

public partial class RestauranteOperativo : IDisposable
{
    /// <summary>
    /// Runs after navigation has finished, so the sheet and any pending destination no longer
    /// apply.
    /// </summary>
    internal void SincronizarDestinoMovil(LocationChangedEventArgs contexto)
    {
        if (!MovilRestaurante) return;
        movilSheet = false;
        movilDestino = null;
        SincronizarVistaMovilDesdeRuta(contexto.Location, contexto.IsNavigationIntercepted);
    }

    private void UbicacionCambiada(object? sender, LocationChangedEventArgs contexto) =>
        _ = InvokeAsync(() => { if (disposed) return; SincronizarDestinoMovil(contexto); StateHasChanged(); });

    /// <summary>
    /// An address of this screen with a "movil" query (restaurante?movil=cocina) shows that view,
    /// the way the layout's phone menu does when it is already here. Links and programmatic moves
    /// are treated alike; other addresses leave the view as it is.
    /// </summary>
    private void SincronizarVistaMovilDesdeRuta(string location, bool intercepted)
    {
        var partes = Navigation.ToBaseRelativePath(location).Split('#')[0].Split('?', 2);
        if (partes.Length < 2 || !partes[0].Trim('/').Equals("restaurante", StringComparison.OrdinalIgnoreCase)) return;
        var vista = partes[1].Split('&').Select(x => x.Split('=', 2))
            .FirstOrDefault(x => x.Length == 2 && x[0] == "movil")?[1];
        if (string.IsNullOrWhiteSpace(vista)) return;
        vista = Uri.UnescapeDataString(vista).ToUpperInvariant();
        if (vista == "COCINA") _ = AbrirCocinaMovil();
        else CambiarVistaMovil(vista);
    }

}
