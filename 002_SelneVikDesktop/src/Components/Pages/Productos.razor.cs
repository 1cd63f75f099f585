/*
 * Shows a fixed notice that product administration is done in the company's web portal, with a
 * link back to the point-of-sale page at "/".
 */
using SelneVik.Shared.Clients;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace SelneVik.Desktop.Components.Pages;

[Route("/productos")]
public class Productos : ComponentBase
{
    [Inject] PosApiClient Api { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // All content here is static markup, and no data is loaded for it.
        builder.AddMarkupContent(0, "<h1>Administración en el portal web</h1>\r\n");
        builder.AddMarkupContent(1, "<p>Esta función se administra desde el portal de la empresa. El POS está dedicado a ventas, caja y movimientos de inventario.</p>\r\n");
        builder.AddMarkupContent(2, "<a class=\"btn\" href=\"/\">Volver al punto de venta</a>");
    }
}
