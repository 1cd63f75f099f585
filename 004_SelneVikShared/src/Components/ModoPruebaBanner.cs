/*
 * Shows a "test, no fiscal value" banner while the API client's session is in test mode. It
 * subscribes to SesionCambio so that session changes re-render the banner, and it unsubscribes
 * when disposed.
 */
using SelneVik.Shared.Clients;
using Microsoft.AspNetCore.Components;

namespace SelneVik.Shared.Components;

public class ModoPruebaBanner:ComponentBase,IDisposable
{
    [Inject]PosApiClient Api{get;set;}=default!;
    [Parameter]public bool? ModoPruebaLocal{get;set;}
    protected override void OnInitialized(){Api.SesionCambio+=Actualizar;}
    void Actualizar()=>InvokeAsync(StateHasChanged);
    public void Dispose()=>Api.SesionCambio-=Actualizar;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        var sesion=Api.Sesion;
        // With no session nothing renders. A remote session uses its own ModoPrueba flag. A local
        // session uses ModoPruebaLocal when that is set and falls back to the session flag when it
        // is null.
        if(sesion is not null&&(!Api.SesionLocal&&sesion.ModoPrueba||Api.SesionLocal&&(ModoPruebaLocal ?? sesion.ModoPrueba)))
        {
            __builder.OpenElement(0, "aside");
            __builder.AddAttribute(1, "role", "status");
            __builder.AddAttribute(2, "style", "background:#fff3cd;color:#664d03;padding:.6rem 1rem;font-weight:700;text-align:center");
            __builder.AddMarkupContent(3, "PRUEBA · Sin valor fiscal");
            __builder.AddContent(4, Api.SesionLocal?" · Sesión local":"");
            __builder.CloseElement();
        }
    }
}
