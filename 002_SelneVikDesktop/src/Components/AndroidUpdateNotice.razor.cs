/*
 * Shows an in-app update banner whose text and buttons follow the update service's State string,
 * and renders nothing while that state is null or empty. In the "available" state a button calls
 * StartAsync, "downloading" shows the progress percentage, and "downloaded" takes two clicks: the
 * first sets confirmRestart and the second calls CompleteAsync. The component redraws whenever the
 * service raises Changed. In the background it asks the service to check for updates every 30
 * minutes until it is disposed.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SelneVik.Desktop.Services;
using SelneVik.Shared.Clients;
namespace SelneVik.Desktop.Components;

/// Google Play Android in-app update.
public class AndroidUpdateNotice : ComponentBase,IDisposable
{
    [Inject]PlayUpdateService Updates{get;set;}=null!;[Inject]PosApiClient Api{get;set;}=null!;
    /// <summary>
    /// lifetime's token stops the periodic check loop once Dispose cancels it. confirmRestart stays
    /// false until the first restart click, so one click alone never reaches CompleteAsync.
    /// </summary>
    readonly CancellationTokenSource lifetime=new();bool confirmRestart;
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        // Returning before opening any element leaves no markup at all when there is no state to
        // report.
        if(string.IsNullOrEmpty(Updates.State))return;
        b.OpenElement(0,"aside");b.AddAttribute(1,"class","play-update");b.AddAttribute(2,"aria-label","Actualización de SELNEVIK");b.AddAttribute(3,"role","status");
        b.OpenElement(4,"div");b.AddMarkupContent(5,"<strong>Actualización de SELNEVIK</strong>");
        b.OpenElement(6,"p");
        b.AddContent(7,Updates.State=="downloaded"?"Lista para instalar. Guarda o termina la operación antes de reiniciar.":Updates.State=="downloading"?$"Descargando en segundo plano… {Updates.Progress}% · Puedes seguir trabajando.":"Hay una nueva versión disponible en Google Play.");
        b.CloseElement();
        if(Updates.Error is not null){b.OpenElement(8,"p");b.AddAttribute(9,"class","update-error");b.AddContent(10,Updates.Error);b.CloseElement();}
        b.CloseElement();
        if(Updates.State=="downloaded")
        {
            if(confirmRestart)
            {
                // The confirm button is disabled while the service reports Busy; "Ahora no" only
                // clears the flag, so the first-step button comes back.
                b.OpenElement(11,"button");b.AddAttribute(12,"disabled",Updates.Busy);b.AddAttribute(13,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,Updates.CompleteAsync));b.AddContent(14,"Confirmar reinicio");b.CloseElement();
                b.OpenElement(16,"button");b.AddAttribute(17,"class","later");b.AddAttribute(18,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,()=>{confirmRestart=false;}));b.AddContent(19,"Ahora no");b.CloseElement();
            }
            else
            {
                b.OpenElement(20,"button");b.AddAttribute(21,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,()=>{confirmRestart=true;}));b.AddContent(22,"Reiniciar y actualizar");b.CloseElement();
            }
        }
        else if(Updates.State=="available")
        {
            b.OpenElement(23,"button");b.AddAttribute(24,"disabled",Updates.Busy);b.AddAttribute(25,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,Updates.StartAsync));b.AddContent(26,Updates.Busy?"Abriendo Google Play…":"Actualizar");b.CloseElement();
        }
        // "Más tarde" appears in every non-empty state, including while downloading, and hands the
        // choice to the service's Dismiss.
        b.OpenElement(27,"button");b.AddAttribute(28,"class","later");b.AddAttribute(29,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,Updates.Dismiss));b.AddContent(30,"Más tarde");b.CloseElement();
        b.CloseElement();
    }
    /// <summary>
    /// The task is discarded because MonitorAsync catches cancellation, its expected way of ending.
    /// </summary>
    protected override void OnInitialized(){Updates.Changed+=Refresh;_=MonitorAsync();}
    /// <summary>
    /// The first check runs after the first 30-minute tick, not at startup. Cancelling lifetime
    /// makes WaitForNextTickAsync throw OperationCanceledException, which is swallowed so the loop
    /// ends quietly.
    /// </summary>
    async Task MonitorAsync(){try{using var timer=new PeriodicTimer(TimeSpan.FromMinutes(30));while(await timer.WaitForNextTickAsync(lifetime.Token))await Updates.CheckAsync(false);}catch(OperationCanceledException){}}
    /// <summary>
    /// InvokeAsync runs StateHasChanged on the component's dispatcher, so Changed can be raised
    /// from any thread.
    /// </summary>
    void Refresh()=>InvokeAsync(StateHasChanged);
    /// <summary>
    /// The handler is removed first so the service no longer calls back into this component, then
    /// the loop is cancelled before its token source is disposed.
    /// </summary>
    public void Dispose(){Updates.Changed-=Refresh;lifetime.Cancel();lifetime.Dispose();}
}
