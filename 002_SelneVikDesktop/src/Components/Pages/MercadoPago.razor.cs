/*
 * Sends both the bare Mercado Pago route and the route carrying a sale GUID to the shared
 * MercadoPagoPanel. It forwards VentaId, which is null on the bare route.
 */
using SelneVik.Desktop.Components;
using SelneVik.Shared.Clients;
using SelneVik.Shared.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;


namespace SelneVik.Desktop.Components.Pages;

[Route("/mercado-pago")]
[Route("/mercado-pago/{VentaId:guid}")]
public class MercadoPago : ComponentBase
{
    [Parameter] public Guid? VentaId { get; set; }
    [Inject] PosApiClient Api { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MercadoPagoPanel>(0);
        // The parameter is bound by name, so the string must match the panel's property name
        // exactly.
        builder.AddComponentParameter(1, "VentaId", VentaId);
        builder.CloseComponent();
    }
}
