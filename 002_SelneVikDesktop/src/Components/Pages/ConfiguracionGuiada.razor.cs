/*
 * Sets the page title and renders the shared company catalog component with its initial-assistant
 * and assistant-only flags both turned on, so this route shows only the guided setup. The page
 * itself has no state of its own.
 */
using SelneVik.Shared.Clients;
using SelneVik.Shared.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SelneVik.Desktop.Components.Pages;

[Route("/configuracion-guiada")]
public class ConfiguracionGuiada : ComponentBase
{
    [Inject] private PosApiClient Api { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenComponent<PageTitle>(0);
        b.AddAttribute(1, "ChildContent", (RenderFragment)(t => t.AddContent(2, "Configuración guiada · PRITERIA")));
        b.CloseComponent();
        b.OpenComponent<CatalogosEmpresa>(3);
        b.AddComponentParameter(4, "AsistenteInicial", true);
        b.AddComponentParameter(5, "SoloAsistente", true);
        b.CloseComponent();
    }
}
