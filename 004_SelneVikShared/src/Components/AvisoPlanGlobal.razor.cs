/*
 * Shows the latest plan restriction raised by the API client's RestriccionPlan event until Cerrar
 * clears it, subscribing on initialization and unsubscribing on disposal.
 */
using Microsoft.AspNetCore.Components;
using SelneVik.Shared.Clients;
using SelneVik.Shared.Dto;
namespace SelneVik.Shared.Components;
public partial class AvisoPlanGlobal : ComponentBase, IDisposable
{
    [Parameter] public bool MostrarSuscripcion { get; set; }
    private AvisoRestriccionPlan? aviso;
    protected override void OnInitialized(){Api.RestriccionPlan += Mostrar;}
    /// <summary>
    /// InvokeAsync lets the event arrive from any thread.
    /// </summary>
    private void Mostrar(AvisoRestriccionPlan value){InvokeAsync(()=>{aviso=value;StateHasChanged();});}
    private void Cerrar(){aviso=null;}
    public void Dispose(){Api.RestriccionPlan-=Mostrar;}
}
