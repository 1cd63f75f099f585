/*
 * Shows a category image by first looking up the Imagen value in BibliotecaCategorias. On a match
 * it draws a styled span labelled for screen readers. Otherwise it treats Imagen as a source for a
 * lazily loaded img, and it renders nothing when Imagen is null or blank.
 */
using Microsoft.AspNetCore.Components;
using SelneVik.Contracts;
using SelneVik.Shared.Clients;

namespace SelneVik.Shared.Components;

public class ImagenCategoriaVista : ComponentBase
{
    [Inject] private PosApiClient Api { get; set; } = default!;
    [Parameter] public string? Imagen { get; set; }
    [Parameter] public string? Descripcion { get; set; }
    [Parameter] public string? Class { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // The lookup result decides the branch, and a non-null entry wins even when Imagen could
        // also serve as an image source.
        var local = BibliotecaCategorias.Buscar(Imagen);
        if (local is not null)
        {
            __builder.OpenElement(0, "span");
            // Class is appended after a space, so a null Class leaves "category-image " with a
            // trailing space.
            __builder.AddAttribute(1, "class", $"category-image {Class}");
            __builder.AddAttribute(2, "style", BibliotecaCategorias.Estilo(local));
            __builder.AddAttribute(3, "role", "img");
            // A blank Descripcion falls back to the library entry's Nombre as the accessible
            // label.
            __builder.AddAttribute(4, "aria-label", string.IsNullOrWhiteSpace(Descripcion) ? local.Nombre : Descripcion);
            __builder.AddAttribute(5, "b-jdybf9gkg3");
            __builder.CloseElement();
            return;
        }

        // This is reached only when the lookup found nothing, and a whitespace-only value renders
        // no element at all.
        if (!string.IsNullOrWhiteSpace(Imagen))
        {
            __builder.OpenElement(6, "img");
            __builder.AddAttribute(7, "class", $"category-image {Class}");
            __builder.AddAttribute(8, "src", Imagen);
            __builder.AddAttribute(9, "alt", Descripcion);
            __builder.AddAttribute(10, "loading", "lazy");
            __builder.AddAttribute(11, "b-jdybf9gkg3");
            __builder.CloseElement();
        }
    }
}
