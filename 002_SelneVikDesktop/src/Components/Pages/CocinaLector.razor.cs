/*
 * Forwards the optional "orden" query-string value to the shared kitchen scanner component. When
 * the query has no such key, the component receives null.
 */
using SelneVik.Shared.Clients;
using SelneVik.Shared.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace SelneVik.Desktop.Components.Pages;

[Route("/restaurante/cocina-escanear")]
public class CocinaLector : ComponentBase
{
    [Inject] private PosApiClient Api { get; set; } = null!;

    [SupplyParameterFromQuery(Name = "orden")]
    public string? Orden { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenComponent<LectorCocina>(0);
        b.AddComponentParameter(1, "Orden", Orden);
        b.CloseComponent();
    }
}
