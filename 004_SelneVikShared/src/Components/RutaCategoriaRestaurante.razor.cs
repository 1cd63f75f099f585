/*
 * Renders a breadcrumb for the category the restaurant browser has selected. The chain comes from
 * `JerarquiaCategorias.Ancestros`, using a parent map built from `Categorias`. Every step and the
 * "all categories" button report the chosen id through `Seleccionar`, and the current category
 * appears as plain text.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using SelneVik.Contracts;
using SelneVik.Shared.Clients;

namespace SelneVik.Shared.Components;

/// <summary>
/// Muestra la ruta del navegador de categorías del restaurante con
/// un botón por nivel. Solo renderiza el recorrido de la categoría
/// seleccionada, armado con <see cref="JerarquiaCategorias"/>.
/// </summary>
public class RutaCategoriaRestaurante : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder) {
// With no category selected, only the style block renders.
if (Actual is not null)
{
    // `ToDictionary` throws if two categories share an `Id`. Each id in the chain must also be in
    // `Categorias`, or the `porId[id]` lookups below throw.
    var porId = Categorias.ToDictionary(c => c.Id);
    var padres = porId.ToDictionary(c => c.Key, c => c.Value.CategoriaPadreId);
    __builder.OpenElement(0, "nav");
    __builder.AddAttribute(1, "class", "ruta-categorias");
    __builder.AddAttribute(2, "aria-label", "Ruta de categorías");
    __builder.OpenElement(3, "button");
    __builder.AddAttribute(4, "class", "soft-button");
    __builder.AddAttribute(5, "type", "button");
    __builder.AddAttribute(6, "disabled", (object) (Ocupado));
        // Sends null to ask the parent to return to the top level.
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(7, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object) this, () => Seleccionar.InvokeAsync(null)));
        __builder.AddMarkupContent(8, "Todas las categorías");
    __builder.CloseElement();
        // Reverses the order that `Ancestros` returns, so the steps render in the opposite order
        // to the one it yields.
        foreach (var id in JerarquiaCategorias.Ancestros(Actual, padres).Reverse())
        {
	        __builder.AddMarkupContent(9, "<span aria-hidden=\"true\">›</span>");
            // The selected category is shown bold with `aria-current` instead of as a button,
            // since choosing it again would change nothing.
            if (id == Actual)
            {
	            __builder.OpenElement(10, "strong");
	            __builder.AddAttribute(11, "aria-current", "location");
	            __builder.AddContent(12, porId[id].Nombre);
	            __builder.CloseElement();
            }
            else
            {
		        __builder.OpenElement(13, "button");
		        __builder.AddAttribute(14, "class", "soft-button");
		        __builder.AddAttribute(15, "type", "button");
		        __builder.AddAttribute(16, "disabled", (object) (Ocupado));
		        // Since C# 5, a `foreach` variable is a fresh variable on each pass, so each
		        // button's lambda keeps its own `id`.
		        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(17, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object) this, () => Seleccionar.InvokeAsync(id)));
		        __builder.AddContent(18, porId[id].Nombre);
		        __builder.CloseElement();
            }
        }
	    __builder.CloseElement();
}
        
        __builder.AddMarkupContent(19, "<style>\r\n    .ruta-categorias { display: flex; flex-wrap: wrap; align-items: center; gap: .3rem .45rem; padding-block: .35rem; font-size: .85rem; }\r\n    .ruta-categorias button { min-height: 36px; padding: .25rem .55rem; }\r\n</style>");
    }
    [Inject] private PosApiClient Api { get; set; } = default!;

    /// <summary>
    /// Only the `Id`, `CategoriaPadreId` and `Nombre` of each category are used here.
    /// </summary>
    [Parameter][EditorRequired] public IReadOnlyList<CategoriaVendible> Categorias { get; set; } = Array.Empty<CategoriaVendible>();
    [Parameter] public Guid? Actual { get; set; }
    [Parameter] public bool Ocupado { get; set; }
    [Parameter] public EventCallback<Guid?> Seleccionar { get; set; }
}
