/*
 * Hosts the shared printer configuration component at its route, passing two flags from
 * OperatingSystem that tell it whether the app runs on Windows or on Android.
 */
using SelneVik.Shared.Clients; using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
namespace SelneVik.Desktop.Components.Pages;
[Route("/impresoras")]
public class Impresoras: ComponentBase
{
    [Inject] private PosApiClient Api{get;set;}=null!;
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SelneVik.Shared.Components.ConfiguracionImpresoras>(0);
        builder.AddComponentParameter(1,"EsWindows",OperatingSystem.IsWindows());
        builder.AddComponentParameter(2,"EsAndroid",OperatingSystem.IsAndroid());
        builder.CloseComponent();
    }
}
