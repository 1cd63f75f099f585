/*
 * Shows a fixed notice that this function is managed from the company web portal, with a link back
 * to "/". It holds no state and makes no calls.
 */
using SelneVik.Shared.Clients;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace SelneVik.Desktop.Components.Pages;

[Route("/catalogos")]
public class Catalogos : ComponentBase
{
    [Inject] private PosApiClient Api { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.AddMarkupContent(0, "<h1>Administración en el portal web</h1>");
        b.AddMarkupContent(1, "<p>Esta función se administra desde el portal de la empresa. El POS está dedicado a ventas, caja y movimientos de inventario.</p>");
        b.AddMarkupContent(2, "<a class=\"btn\" href=\"/\">Volver al punto de venta</a>");
    }
}
