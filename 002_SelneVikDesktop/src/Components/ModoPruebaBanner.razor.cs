/*
 * Passes the local snapshot's ModoPrueba value to the shared banner component, sending null while
 * there is no snapshot. It re-renders whenever LocalPos raises Cambio until disposal removes the
 * handler.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using SelneVik.Offline;
using SelneVik.Shared.Clients;
namespace SelneVik.Desktop.Components;

/// Wrapper del <see cref="SelneVik.Shared.Components.ModoPruebaBanner"/> compartido leyendo
/// LocalPos.Snapshot. Se repinta al cambiar el estado de prueba.
public class ModoPruebaBanner : ComponentBase,IDisposable
{
    [Inject]LocalPos Local{get;set;}=null!;[Inject]PosApiClient Api{get;set;}=null!;
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenComponent<SelneVik.Shared.Components.ModoPruebaBanner>(0);
        b.AddComponentParameter(1,"ModoPruebaLocal",Local.Snapshot?.ModoPrueba);
        b.CloseComponent();
    }
    protected override void OnInitialized()=>Local.Cambio+=Actualizar;
    /// <summary>
    /// InvokeAsync lets Cambio be raised from any thread without breaking rendering.
    /// </summary>
    void Actualizar()=>InvokeAsync(StateHasChanged);
    public void Dispose()=>Local.Cambio-=Actualizar;
}
