/*
 * Draws a 22-pixel stroked SVG icon in the current text color, picking the inner shapes with an
 * exact, case-sensitive match on Nombre. A name without a case, including the default "ajustes",
 * falls through to the default drawing of two lines with round knobs. The icon is marked as hidden
 * from assistive technology, so the control around it has to supply its own accessible label.
 */
using SelneVik.Shared.Clients;
using Microsoft.AspNetCore.Components;

namespace SelneVik.Shared.Components;

public class IconoRestauranteMovil:ComponentBase
{
    [Inject]PosApiClient Api{get;set;}=default!;
    /// <summary>
    /// "ajustes" has no case of its own, so the default value renders the default branch. A null
    /// name lands there too.
    /// </summary>
    [Parameter]public string Nombre{get;set;}="ajustes";

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Every shape is drawn in a 24-unit viewBox and scaled to the 22-pixel width and height.
        __builder.OpenElement(0, "svg");
        __builder.AddAttribute(1, "width", "22");
        __builder.AddAttribute(2, "height", "22");
        __builder.AddAttribute(3, "viewBox", "0 0 24 24");
        __builder.AddAttribute(4, "fill", "none");
        __builder.AddAttribute(5, "stroke", "currentColor");
        __builder.AddAttribute(6, "stroke-width", "1.8");
        __builder.AddAttribute(7, "stroke-linecap", "round");
        __builder.AddAttribute(8, "stroke-linejoin", "round");
        // aria-hidden together with focusable=false keeps the decorative graphic out of screen
        // readers and out of the keyboard focus order.
        __builder.AddAttribute(9, "aria-hidden", "true");
        __builder.AddAttribute(10, "focusable", "false");
        // Each branch uses its own sequence number, so switching Nombre replaces the markup rather
        // than diffing one shape against another.
        switch(Nombre)
        {
            case "mesas":
                // These paths use a 48-unit coordinate system, and scale(0.5) fits them into the
                // 24-unit box. The 3.5 stroke width therefore draws at 1.75, close to the 1.8 used
                // by the other icons.
                __builder.AddMarkupContent(11, "<g transform=\"scale(0.5)\" stroke-width=\"3.5\">" +
                                               "<path d=\"M13 7 H35 Q37 7 38 10 L43 20 H5 L10 10 Q11 7 13 7 Z\"></path>" +
                                               "<path d=\"M5 20 V27 Q5 29 8 29 H40 Q43 29 43 27 V20 M12 29 L9 40 M36 29 L39 40\"></path>" +
                                               "</g>");
                break;
            case "cocina": __builder.AddMarkupContent(12, "<path d=\"M7 15a4 4 0 1 1 1-7 4 4 0 0 1 8 0 4 4 0 1 1 1 7v5H7zM7 17h10\"></path>"); break;
            case "eliminar": __builder.AddMarkupContent(13, "<path d=\"M4 7h16M9 7V4h6v3M6 7l1 13h10l1-13M10 10v7m4-7v7\"></path>"); break;
            case "imprimir": __builder.AddMarkupContent(14, "<path d=\"M7 8V3h10v5M7 17H4V9h16v8h-3M7 14h10v7H7zM16 11h1\"></path>"); break;
            case "cobrar": __builder.AddMarkupContent(15, "<rect x=\"3\" y=\"5\" width=\"18\" height=\"14\" rx=\"2\"></rect><path d=\"M3 10h18M7 15h4\"></path>"); break;
            case "efectivo": __builder.AddMarkupContent(16, "<rect x=\"2\" y=\"6\" width=\"20\" height=\"12\" rx=\"2\"></rect><circle cx=\"12\" cy=\"12\" r=\"3\"></circle><path d=\"M5 10v4m14-4v4\"></path>"); break;
            case "transferencia": __builder.AddMarkupContent(17, "<path d=\"M4 7h16m-4-4 4 4-4 4M20 17H4m4-4-4 4 4 4\"></path>"); break;
            case "agregar": __builder.AddMarkupContent(18, "<path d=\"M12 4v16M4 12h16\"></path>"); break;
            case "restar": __builder.AddMarkupContent(19, "<path d=\"M4 12h16\"></path>"); break;
            case "confirmar": __builder.AddMarkupContent(20, "<path d=\"m5 12 4 4L19 6\"></path>"); break;
            case "carrito": __builder.AddMarkupContent(21, "<path d=\"M3 4h2l3 12h11l2-8H6M10 20h.01M18 20h.01\"></path>"); break;
            case "buscar": __builder.AddMarkupContent(22, "<circle cx=\"10.5\" cy=\"10.5\" r=\"6.5\"></circle><path d=\"m16 16 5 5\"></path>"); break;
            case "volver": __builder.AddMarkupContent(23, "<path d=\"m10 5-7 7 7 7M3 12h18\"></path>"); break;
            case "personas": __builder.AddMarkupContent(24, "<circle cx=\"9\" cy=\"7\" r=\"3\"></circle><path d=\"M3 20v-3a6 6 0 0 1 12 0v3M17 4a3 3 0 0 1 0 6m1 4a5 5 0 0 1 3 5\"></path>"); break;
            case "pedidos": __builder.AddMarkupContent(25, "<path d=\"M8 3H5v18l3-2 4 2 4-2 3 2V3h-3M9 3h6v4H9zM9 11h6m-6 4h4\"></path>"); break;
            case "caja": __builder.AddMarkupContent(26, "<rect x=\"3\" y=\"9\" width=\"18\" height=\"12\" rx=\"2\"></rect><path d=\"M7 9V3h10v6M7 13h2m2 0h2m2 0h2M7 17h10\"></path>"); break;
            case "mas": __builder.AddMarkupContent(27, "<circle cx=\"5\" cy=\"12\" r=\"1\"></circle><circle cx=\"12\" cy=\"12\" r=\"1\"></circle><circle cx=\"19\" cy=\"12\" r=\"1\"></circle>"); break;
            case "producto": __builder.AddMarkupContent(28, "<path d=\"M4 12h16M5 12a7 7 0 0 1 14 0M3 16h18M12 3v2\"></path><path d=\"M7 20h10\"></path>"); break;
            case "actualizar": __builder.AddMarkupContent(29, "<path d=\"M20 7v5h-5M4 17v-5h5\"></path><path d=\"M6 7a7 7 0 0 1 12-2l2 3M4 16l2 3a7 7 0 0 0 12-2\"></path>"); break;
            // The knobs are filled with the --mobile-surface color, falling back to white, so they
            // hide the line passing behind them.
            default: __builder.AddMarkupContent(30, "<path d=\"M4 7h16M4 17h16\"></path><circle cx=\"9\" cy=\"7\" r=\"3\" fill=\"var(--mobile-surface,#fff)\"></circle><circle cx=\"15\" cy=\"17\" r=\"3\" fill=\"var(--mobile-surface,#fff)\"></circle>"); break;
        }
        __builder.CloseElement();
    }
}
