/*
 * Hosts the point-of-sale screen and connects it to two shared services while it is mounted. It
 * gives ModoVisualizacionService a state query and a change subscription, and registers a
 * back-navigation handler with RetrocesoRestauranteAndroid. Dispose undoes each of these, so a
 * later page starts from a blank state.
 */
using SelneVik.Desktop.Components;
using SelneVik.Desktop.Services;
using SelneVik.Shared.Clients;
using SelneVik.Shared.Components;
using SelneVik.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Net.Http.Json;
using System.Text.Json;
using System.Collections.Concurrent;

namespace SelneVik.Desktop.Components.Pages;

[Route("/")]
public class Pos : ComponentBase, IDisposable
{
    PuntoVentaOperativo pos;
    [Inject] RetrocesoRestauranteAndroid Retroceso { get; set; }
    [Inject] ModoVisualizacionService Modo { get; set; }
    [Inject] PosApiClient Api { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PuntoVentaOperativo>(0);
        builder.AddComponentParameter(1, "MovilPos", Modo.MovilPos);
        // The captured reference is how Estado and Volver reach the live component, and both
        // handle it still being null.
        builder.AddComponentReferenceCapture(2, valor => pos = (PuntoVentaOperativo)valor);
        builder.CloseComponent();
    }

    protected override void OnInitialized(){Modo.Cambio += Cambio;Modo.ConsultarEstado = Estado;Retroceso.Handler = Volver;}
    /// <summary>
    /// Until the reference is captured, this reports all four flags false and a null last value.
    /// </summary>
    SelneVik.Contracts.EstadoInterfazRestaurante Estado()=>pos?.EstadoInterfaz ?? new(false,false,false,false,null);
    /// <summary>
    /// InvokeAsync runs StateHasChanged on the component's dispatcher, so Cambio can be raised from
    /// another thread.
    /// </summary>
    void Cambio()=>InvokeAsync(StateHasChanged);
    /// <summary>
    /// Back is handled only in Móvil POS mode. Otherwise this returns false so the caller can fall
    /// back to its default.
    /// </summary>
    bool Volver()=>Modo.MovilPos && (pos?.RetrocederMovilPos() ?? false);
    /// <summary>
    /// Clears the back handler only if it is still this page's, so a handler registered by another
    /// page is left in place.
    /// </summary>
    public void Dispose(){Modo.Cambio-=Cambio;Modo.ConsultarEstado=null;Modo.Estado=new(false,false,false,false,null);if(Retroceso.Handler==Volver)Retroceso.Handler=null;}
}
