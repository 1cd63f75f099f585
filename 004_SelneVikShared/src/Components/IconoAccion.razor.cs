/*
 * Renders a decorative 18-pixel stroked SVG icon whose shape is chosen by the Accion parameter.
 * "editar", "eliminar" and "quitar" each get their own shape, and any other value, including the
 * default "crear", draws a plus sign. The icon takes the surrounding text color and is hidden from
 * assistive technology.
 */
using Microsoft.AspNetCore.Components;
using SelneVik.Shared.Clients;

namespace SelneVik.Shared.Components;

public class IconoAccion : ComponentBase
{
    [Inject] private PosApiClient Api { get; set; } = default!;
    [Parameter] public string Accion { get; set; } = "crear";

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "svg");
        __builder.AddAttribute(1, "class", "action-icon");
        // Accion is echoed into data-action so styles or scripts can target each variant.
        __builder.AddAttribute(2, "data-action", Accion);
        __builder.AddAttribute(3, "width", "18");
        __builder.AddAttribute(4, "height", "18");
        // The paths are drawn on a 24-unit grid that is scaled down to the 18-pixel width and
        // height.
        __builder.AddAttribute(5, "viewBox", "0 0 24 24");
        __builder.AddAttribute(6, "fill", "none");
        // currentColor makes the stroke follow the CSS color of the parent element.
        __builder.AddAttribute(7, "stroke", "currentColor");
        __builder.AddAttribute(8, "stroke-width", "1.8");
        __builder.AddAttribute(9, "stroke-linecap", "round");
        __builder.AddAttribute(10, "stroke-linejoin", "round");
        // aria-hidden together with focusable false keeps this decorative icon out of screen
        // readers and keyboard focus.
        __builder.AddAttribute(11, "aria-hidden", "true");
        __builder.AddAttribute(12, "focusable", "false");
        __builder.AddAttribute(13, "b-gazugk6u2i");
        // The match is exact and case-sensitive, so "Editar" or a null Accion falls through to the
        // plus icon.
        switch (Accion)
        {
            case "editar":
                __builder.AddMarkupContent(14, "<path d=\"m15 5 4 4M4 20l4-1 12-12a2.8 2.8 0 0 0-4-4L4 15l-1 6 6-1\" b-gazugk6u2i></path>");
                break;
            case "eliminar":
                __builder.AddMarkupContent(15, "<path d=\"M3 6h18M9 6V3h6v3M5 6l1 15h12l1-15M10 10v7M14 10v7\" b-gazugk6u2i></path>");
                break;
            case "quitar":
                // A radius-9 circle around the centre at 12,12 with a horizontal bar draws a minus
                // inside a ring.
                __builder.AddMarkupContent(16, "<circle cx=\"12\" cy=\"12\" r=\"9\" b-gazugk6u2i></circle><path d=\"M8 12h8\" b-gazugk6u2i></path>");
                break;
            default:
                // The fallback plus is a vertical and a horizontal line crossing at the centre of
                // the grid.
                __builder.AddMarkupContent(17, "<path d=\"M12 5v14M5 12h14\" b-gazugk6u2i></path>");
                break;
        }
        __builder.CloseElement();
    }
}
