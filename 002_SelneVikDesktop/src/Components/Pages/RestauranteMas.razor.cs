/*
 * Renders the restaurant "more" menu. It shows the session name and company, the app version and
 * build, and a display-mode button when the mode service reports support. It also shows links to
 * printers, restaurant configuration, menu availability and back to tables. Unlike the POS menu,
 * the mode label tells tablet, mobile and classic apart.
 */
using SelneVik.Desktop.Services;
using SelneVik.Shared.Clients;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.ApplicationModel;

namespace SelneVik.Desktop.Components.Pages;

[Route("/restaurante/mas")]
public class RestauranteMas : ComponentBase
{
    [Inject] ModoVisualizacionService Modo { get; set; }
    [Inject] PosApiClient Api { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "mobile-more");
        builder.AddMarkupContent(2, "<span class=\"eyebrow\">TU OPERACIÓN</span>");
        builder.AddMarkupContent(3, "<h1>Configuración y sesión</h1>");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "mobile-session");
        builder.OpenElement(6, "strong");
        builder.AddContent(7, Api.Sesion?.Nombre);
        builder.CloseElement();
        builder.OpenElement(8, "span");
        builder.AddContent(9, Api.Sesion?.Empresa);
        builder.CloseElement();
        builder.OpenElement(10, "small");
        builder.AddMarkupContent(11, "Versión ");
        builder.AddContent(12, AppInfo.Current.VersionString);
        builder.AddMarkupContent(13, " · código ");
        builder.AddContent(14, AppInfo.Current.BuildString);
        builder.CloseElement();
        builder.CloseElement();

        // When Soportado is false, the whole mode button is left out and only the links follow.
        if (Modo.Soportado)
        {
            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "type", "button");
            // The callback is bound to this component, so the page re-renders once AbrirSelector
            // returns.
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Modo.AbrirSelector));
            builder.AddMarkupContent(18, "<strong>Modo de visualización</strong>");
            builder.OpenElement(19, "span");
            // Tablet is checked before Movil, so when both are true the tablet label is shown.
            builder.AddContent(20, Modo.Tablet ? "Tablet Restaurante" : Modo.Movil ? "Móvil Restaurante" : "Clásico");
            builder.AddMarkupContent(21, " · Puedes cambiar en cualquier momento.");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.AddMarkupContent(22, "<a href=\"impresoras\"><strong>Impresoras</strong><span>Tickets, cocina, zonas y tamaños de papel.</span></a>");
        builder.AddMarkupContent(23, "<a href=\"restaurante/configuracion\"><strong>Configuración de restaurante</strong><span>Áreas, mesas y zonas de preparación.</span></a>");
        builder.AddMarkupContent(25, "<a href=\"restaurante/disponibilidad\"><strong>Disponibilidad del menú</strong><span>Pausar y reanudar productos.</span></a>");
        // This relative link leads back to the /restaurante route.
        builder.AddMarkupContent(24, "<a href=\"restaurante\"><strong>Volver a mesas</strong></a>");
        builder.CloseElement();
    }
}
