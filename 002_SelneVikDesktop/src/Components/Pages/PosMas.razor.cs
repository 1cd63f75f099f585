/*
 * Renders the POS "more" menu. It shows the signed-in user's name and company from the API session
 * and the app version and build. It also shows a button that opens the display-mode selector, and
 * links to printers, scale, Mercado Pago, guided setup and back to selling. The page holds no
 * state of its own: the mode label is read from ModoVisualizacionService on each render.
 */
using SelneVik.Desktop.Services;
using SelneVik.Shared.Clients;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.ApplicationModel;

namespace SelneVik.Desktop.Components.Pages;

[Route("/pos/mas")]
public class PosMas : ComponentBase
{
    [Inject] ModoVisualizacionService Modo { get; set; }
    [Inject] PosApiClient Api { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "mobile-more");
        builder.AddMarkupContent(2, "<span class=\"eyebrow\">PUNTO DE VENTA</span>");
        builder.AddMarkupContent(3, "<h1>Configuración y sesión</h1>");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "mobile-session");
        builder.OpenElement(6, "strong");
        // When Sesion is null, the element renders empty.
        builder.AddContent(7, Api.Sesion?.Nombre);
        builder.CloseElement();
        builder.OpenElement(8, "span");
        builder.AddContent(9, Api.Sesion?.Empresa);
        builder.CloseElement();
        builder.OpenElement(10, "small");
        builder.AddMarkupContent(11, "Versión ");
        // AppInfo is MAUI's application metadata, so the version and build strings come from the
        // installed app package.
        builder.AddContent(12, AppInfo.Current.VersionString);
        builder.AddMarkupContent(13, " · código ");
        builder.AddContent(14, AppInfo.Current.BuildString);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "type", "button");
        // The callback is bound to this component, so the page re-renders once AbrirSelector
        // returns and the mode label can update.
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Modo.AbrirSelector));
        builder.AddMarkupContent(18, "<strong>Modo de visualización</strong>");
        builder.OpenElement(19, "span");
        // There are only two labels here: MovilPos true shows the mobile POS label, and anything
        // else shows Clásico.
        builder.AddContent(20, Modo.MovilPos ? "Móvil POS" : "Clásico");
        builder.CloseElement();
        builder.CloseElement();

        // These hrefs are relative, so they resolve against the document's base URL rather than
        // against /pos/mas.
        builder.AddMarkupContent(21, "<a href=\"impresoras\"><strong>Impresoras</strong><span>Tickets y tamaño de papel.</span></a>");
        builder.AddMarkupContent(22, "<a href=\"bascula\"><strong>Báscula</strong><span>Configuración de pesaje.</span></a>");
        builder.AddMarkupContent(23, "<a href=\"mercado-pago\"><strong>Mercado Pago</strong><span>Pagos y terminales configuradas.</span></a>");
        builder.AddMarkupContent(25, "<a href=\"configuracion-guiada\"><strong>Configuración guiada</strong><span>Asistente para dar de alta tu catálogo.</span></a>");
        // An empty href resolves to the document's base URL.
        builder.AddMarkupContent(24, "<a href><strong>Volver a vender</strong></a>");
        builder.CloseElement();
    }
}
