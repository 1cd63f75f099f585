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

}
