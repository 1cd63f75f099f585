/*
 * Draws a small decorative line icon: a span wrapping a 24-unit SVG whose inner markup is picked
 * by matching Nombre against a fixed set of keys. Any other value, including the empty default,
 * gets a plain circle. The outer elements and their attributes are the same for every icon, and
 * only the inner markup frame changes between renders.
 */
using SelneVik.Shared.Clients;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace SelneVik.Shared.Components;

/// <summary>
/// Has a single parameter and no state or lifecycle logic, so each render depends only on Nombre.
/// </summary>
public class NavIcon : ComponentBase
{
    [Inject] private PosApiClient Api { get; set; } = default!;

    [Parameter] public string Nombre { get; set; } = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "nav-icon");
        // aria-hidden stops screen readers from announcing the icon, so any accessible label must
        // come from the surrounding element.
        builder.AddAttribute(2, "aria-hidden", "true");
        builder.OpenElement(3, "svg");
        builder.AddAttribute(4, "viewBox", "0 0 24 24");
        builder.AddAttribute(5, "fill", "none");
        // The stroke uses currentColor, so the icon takes the text colour of whatever contains it.
        // Fill none leaves every shape as an outline.
        builder.AddAttribute(6, "stroke", "currentColor");
        builder.AddAttribute(7, "stroke-width", "1.8");
        builder.AddAttribute(8, "stroke-linecap", "round");
        builder.AddAttribute(9, "stroke-linejoin", "round");

        // Each arm pairs its markup with its own sequence number from 10 to 35. When Nombre
        // changes between renders, the renderer sees a different frame and replaces the markup
        // instead of diffing it, so a new key needs a number not already used in this method.
        // Matching is exact and case-sensitive, so "Inicio" falls through to the circle.
        var (secuencia, trazo) = Nombre switch
        {
            "inicio" => (10, "<path d=\"m3 10 9-7 9 7v10a1 1 0 0 1-1 1h-5v-6H9v6H4a1 1 0 0 1-1-1z\"></path>"),
            "pos" => (11, "<path d=\"M5 4h14v16H5zM8 8h8M8 12h8M8 16h4\"></path>"),
            "restaurante" => (12, "<path d=\"M4 10h16M6 10v8m12-8v8M4 18h16M7 6h10\"></path>"),
            "caja" => (13, "<path d=\"M4 7h16v13H4zM7 4h10v3M8 11h8M8 15h5\"></path>"),
            "qr" => (14, "<path d=\"M4 4h6v6H4zM14 4h6v6h-6zM4 14h6v6H4zM14 14h3v3h-3zM19 17v3M17 19h3\"></path>"),
            "turnos" => (15, "<circle cx=\"12\" cy=\"12\" r=\"8\"></circle><path d=\"M12 7v5l3 2\"></path>"),
            "ventas" => (16, "<path d=\"M5 4h14v16H5zM8 8h8M8 12h8M8 16h5\"></path>"),
            "clientes" => (17, "<circle cx=\"9\" cy=\"8\" r=\"3\"></circle><path d=\"M3 20c0-3 2.5-5 6-5s6 2 6 5M16 11a3 3 0 1 0 0-6M17 15c2.5.4 4 2 4 5\"></path>"),
            "factura" => (18, "<path d=\"M6 3h12v18l-3-2-3 2-3-2-3 2zM9 8h6M9 12h6M9 16h3\"></path>"),
            "inventario" => (19, "<path d=\"m4 7 8-4 8 4-8 4zM4 7v10l8 4 8-4V7M12 11v10\"></path>"),
            "catalogo" => (20, "<path d=\"M4 5h16v14H4zM8 5v14M8 9h8M8 13h8\"></path>"),
            "formula" => (21, "<path d=\"M6 4h12M6 20h12M9 4c0 4 6 4 6 8s-6 4-6 8\"></path>"),
            "planeacion" => (22, "<path d=\"M4 19V5M4 19h16M8 16v-5m4 5V7m4 9v-8\"></path>"),
            "analisis" => (23, "<path d=\"M4 19V5M4 19h16M7 15l3-4 3 2 5-6\"></path>"),
            "finanzas" => (24, "<path d=\"M4 6h16v14H4zM7 6V4h10v2M8 11h8M8 15h5\"></path>"),
            "iq" => (25, "<path d=\"M12 3v3M5.6 5.6l2.1 2.1M3 12h3M5.6 18.4l2.1-2.1M12 18v3M18.4 18.4l-2.1-2.1M18 12h3M18.4 5.6l-2.1 2.1\"></path><circle cx=\"12\" cy=\"12\" r=\"4\"></circle>"),
            "empresa" => (26, "<path d=\"M4 20V5h10v15M14 9h6v11M7 8h4M7 12h4M7 16h4M17 13h1M17 17h1\"></path>"),
            "usuarios" => (27, "<circle cx=\"9\" cy=\"8\" r=\"3\"></circle><circle cx=\"17\" cy=\"9\" r=\"2\"></circle><path d=\"M3 20c0-3 2.5-5 6-5s6 2 6 5M15 16c3 0 5 1.5 5 4\"></path>"),
            "impresora" => (28, "<path d=\"M6 9V4h12v5M6 17H4V9h16v8h-2M6 14h12v6H6z\"></path>"),
            "config" => (29, "<path d=\"M12 3v3m0 12v3M3 12h3m12 0h3M5.6 5.6l2.1 2.1m8.6 8.6 2.1 2.1m0-12.8-2.1 2.1m-8.6 8.6-2.1 2.1\"></path><circle cx=\"12\" cy=\"12\" r=\"4\"></circle>"),
            "guiada" => (30, "<path d=\"m15 4 5 5-8.5 8.5-4.5 1 1-4.5zM13 6l5 5M4 4h3M5.5 2.5v3M19 16v4M17 18h4\"></path>"),
            "modulos" => (31, "<rect x=\"4\" y=\"4\" width=\"6\" height=\"6\" rx=\"1\"></rect><rect x=\"14\" y=\"4\" width=\"6\" height=\"6\" rx=\"1\"></rect><rect x=\"4\" y=\"14\" width=\"6\" height=\"6\" rx=\"1\"></rect><rect x=\"14\" y=\"14\" width=\"6\" height=\"6\" rx=\"1\"></rect><path d=\"M10 7h4M7 10v4M17 10v4M10 17h4\"></path>"),
            "aprobaciones" => (32, "<path d=\"M6 3h12v18H6zM9 7h6M9 11h6M9 15l2 2 4-4\"></path>"),
            "administracion" => (33, "<path d=\"M12 3 20 6v5c0 5-3.4 8.6-8 10-4.6-1.4-8-5-8-10V6zM9 12l2 2 4-4\"></path>"),
            "recursos" => (34, "<path d=\"M4 8h16v12H4zM8 8V5h8v3M9 13h6M12 10v6\"></path>"),
            _ => (35, "<circle cx=\"12\" cy=\"12\" r=\"8\"></circle>")
        };
        // The markup is inserted as raw HTML inside the svg element, so every arm must stay
        // well-formed SVG. Each arm is a string literal.
        builder.AddMarkupContent(secuencia, trazo);

        // Closes the svg first and then the span, mirroring the order in which they were opened.
        builder.CloseElement();
        builder.CloseElement();
    }
}
