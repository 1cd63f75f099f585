/*
 * Shows the menu availability panel, with the branch optionally preselected by the SucursalId
 * query value. In mobile or tablet mode the panel is wrapped in a mobile layout: a top bar with a
 * back link to the restaurant page, then the panel, then a bottom navigation bar. Most bottom-bar
 * links reopen the restaurant page on a chosen mobile view through its "movil" query parameter. In
 * classic mode only the panel is rendered. The mode is checked at render time.
 */
using SelneVik.Shared.Clients;
using SelneVik.Shared.Components;
using SelneVik.Desktop.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SelneVik.Desktop.Components.Pages;

[Route("/restaurante/disponibilidad")]
public class RestauranteDisponibilidad : ComponentBase
{
    /// <summary>
    /// Bound from the query string key with the property's name, for example ?SucursalId=followed
    /// by a GUID. It is null when the key is absent.
    /// </summary>
    [Microsoft.AspNetCore.Components.SupplyParameterFromQuery] public Guid? SucursalId { get; set; }
    [Inject] ModoVisualizacionService Modo { get; set; }
    [Inject] PosApiClient Api { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(titulo => titulo.AddMarkupContent(2, "Disponibilidad del menú · PRITERIA")));
        builder.CloseComponent();

        // A tablet gets the same mobile layout as a phone.
        if (Modo.Movil || Modo.Tablet)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "restaurant-page restaurant-mobile");
            // The data-movil value names this screen using the same style of view name that the
            // bottom-bar links pass as movil.
            builder.AddAttribute(5, "data-movil", "DISPONIBILIDAD");

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "mobile-restaurant-top");
            builder.OpenElement(8, "a");
            builder.AddAttribute(9, "class", "mobile-back");
            // This relative href resolves against the base URL and leads to the /restaurante
            // route.
            builder.AddAttribute(10, "href", "restaurante");
            builder.AddAttribute(11, "aria-label", "Volver a restaurante");
            builder.OpenComponent<IconoRestauranteMovil>(12);
            builder.AddComponentParameter(13, "Nombre", "volver");
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(14, "\r\n            ");
            builder.AddMarkupContent(15, "<div><h2>Agotar / reactivar</h2><span class=\"mobile-screen-subtitle\">Disponibilidad del menú</span></div>");
            builder.CloseElement();
            builder.AddMarkupContent(16, "\r\n        ");

            // This is the same panel with the same parameter as in the classic branch; only the
            // surrounding layout differs.
            builder.OpenComponent<RestauranteDisponibilidadPanel>(17);
            builder.AddComponentParameter(18, "SucursalInicial", SucursalId);
            builder.CloseComponent();
            builder.AddMarkupContent(19, "\r\n        ");

            builder.OpenElement(20, "nav");
            builder.AddAttribute(21, "class", "mobile-bottom-nav");
            builder.AddAttribute(22, "aria-label", "Navegación principal");

            builder.OpenElement(23, "a");
            // The movil value arrives as Restaurante.VistaInicial, which that page passes to its
            // child as the starting mobile view.
            builder.AddAttribute(24, "href", "restaurante?movil=MESAS");
            builder.OpenComponent<IconoRestauranteMovil>(25);
            builder.AddComponentParameter(26, "Nombre", "mesas");
            builder.CloseComponent();
            builder.AddMarkupContent(27, "<span>Mesas y cuentas</span>");
            builder.CloseElement();
            builder.AddMarkupContent(28, "\r\n            ");

            builder.OpenElement(29, "a");
            builder.AddAttribute(30, "href", "restaurante?movil=PRODUCTOS");
            builder.OpenComponent<IconoRestauranteMovil>(31);
            builder.AddComponentParameter(32, "Nombre", "producto");
            builder.CloseComponent();
            builder.AddMarkupContent(33, "<span>Productos</span>");
            builder.CloseElement();
            builder.AddMarkupContent(34, "\r\n            ");

            builder.OpenElement(35, "a");
            builder.AddAttribute(36, "href", "restaurante?movil=PEDIDOS");
            builder.OpenComponent<IconoRestauranteMovil>(37);
            builder.AddComponentParameter(38, "Nombre", "pedidos");
            builder.CloseComponent();
            builder.AddMarkupContent(39, "<span>Pedidos</span>");
            builder.CloseElement();
            builder.AddMarkupContent(40, "\r\n            ");

            // This link draws its icon with inline SVG instead of IconoRestauranteMovil, but its
            // target follows the same movil query pattern.
            builder.AddMarkupContent(41, "<a href=\"restaurante?movil=CUENTA\"><svg viewBox=\"0 0 24 24\" width=\"22\" height=\"22\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.8\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\"><rect x=\"5\" y=\"3\" width=\"14\" height=\"6\" rx=\"1\"></rect><rect x=\"3\" y=\"9\" width=\"18\" height=\"9\" rx=\"2\"></rect><path d=\"M7 18v3h10v-3\"></path></svg><span>Cuenta</span></a>\r\n            ");
            // This link goes to the restaurant "more" menu rather than to a view of the restaurant
            // page.
            builder.AddMarkupContent(42, "<a href=\"restaurante/mas\"><span class=\"mobile-nav-dots\" aria-hidden=\"true\">•••</span><span>Más</span></a>");
            builder.CloseElement();

            builder.CloseElement();
        }
        else
        {
            // The sequence numbers here differ from those in the mobile branch, so the two
            // branches never share numbers when the renderer diffs them.
            builder.OpenComponent<RestauranteDisponibilidadPanel>(43);
            builder.AddComponentParameter(44, "SucursalInicial", SucursalId);
            builder.CloseComponent();
        }
    }
}
