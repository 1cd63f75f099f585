/*
 * Renders a fixed notice that this function is managed in the company's web portal, with a link
 * back to the point-of-sale root page. The page holds no state and has no event handlers.
 */
using SelneVik.Shared.Clients;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace SelneVik.Desktop.Components.Pages;

[Route("/turnos")]
public class Turnos : ComponentBase
{
    [Inject] private PosApiClient Api { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<h1>Administración en el portal web</h1>\r\n");
        builder.AddMarkupContent(1, "<p>Esta función se administra desde el portal de la empresa. El POS está dedicado a ventas, caja y movimientos de inventario.</p>\r\n");
        builder.AddMarkupContent(2, "<a class=\"btn\" href=\"/\">Volver al punto de venta</a>");
    }
}
