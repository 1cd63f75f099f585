/*
 * Sets the tab title for restaurant configuration and renders RestauranteConfiguracionPanel with
 * no parameters. All the configuration work happens inside that panel.
 */
using SelneVik.Shared.Clients;
using SelneVik.Shared.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SelneVik.Desktop.Components.Pages;

[Route("/restaurante/configuracion")]
public class RestauranteConfiguracion : ComponentBase
{
    [Inject] PosApiClient Api { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // PageTitle takes its content as a RenderFragment, so the title text is written by a
        // nested builder.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(titulo => titulo.AddMarkupContent(2, "Configuración de Restaurante · SELNEVIK")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n");
        builder.OpenComponent<RestauranteConfiguracionPanel>(4);
        builder.CloseComponent();
    }
}
