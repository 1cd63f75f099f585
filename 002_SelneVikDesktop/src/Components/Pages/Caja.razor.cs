/*
 * Hosts the shared cash-management component, passing it a back-link URL, and adds its stylesheet.
 * On first load it fetches the company's module capabilities unless local operation is active, and
 * any failure leaves an empty list. The back link then points to "/" or "/restaurante" depending
 * on the enabled modules and the display mode.
 */
using SelneVik.Desktop.Services;
using SelneVik.Shared.Clients;
using SelneVik.Shared.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using SelneVik.Shared.Dto;

namespace SelneVik.Desktop.Components.Pages;

[Route("/caja")]
public class Caja : ComponentBase
{
    private List<CapacidadModulo> modulos = [];

    [Inject] private ModoVisualizacionService Modo { get; set; } = null!;
    [Inject] private PosApiClient Api { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenComponent<GestionCaja>(0);
        b.AddComponentParameter(1, "VolverUrl", VolverUrl);
        b.CloseComponent();
        b.AddMarkupContent(2, "<link rel=\"stylesheet\" href=\"_content/SelneVik.Shared/cash.css\">");
    }

    protected override async Task OnInitializedAsync()
    {
        if (Api.OperacionLocalActiva)
            return;
        try { modulos = await Api.GetCapacidades(); }
        catch { modulos = []; }
    }

    /// <summary>
    /// A module counts as contracted if local mode is active and its local-availability flag is
    /// set, or if the fetched list has an available entry with that key, compared
    /// case-insensitively.
    /// </summary>
    private bool Contratado(string clave)
        => (Api.OperacionLocalActiva
            && ((clave == "POS" && Api.PosLocalDisponible)
                || (clave == "RESTAURANTE" && Api.RestauranteLocalDisponible)))
           || modulos.Any(x => x.Clave.Equals(clave, StringComparison.OrdinalIgnoreCase) && x.Disponible);
    /// <summary>
    /// For example, with both modules contracted the link is "/" on desktop but "/restaurante" in
    /// tablet or mobile mode; with only the restaurant contracted it is always "/restaurante".
    /// </summary>
    private string VolverUrl => !Contratado("RESTAURANTE") || (Contratado("POS") && !Modo.Tablet && !Modo.Movil)
        ? "/"
        : "/restaurante";
}
