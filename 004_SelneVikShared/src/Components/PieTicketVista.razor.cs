/*
 * Renders the footer block of a receipt from the Pie parameter, showing an optional image and a QR
 * code for a URL, and renders nothing when Pie is null. Each element appears only after its value
 * passes the matching validation check.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using SelneVik.Contracts;
using SelneVik.Shared.Clients;
using SelneVik.Shared.Printing;

namespace SelneVik.Shared.Components;

public class PieTicketVista : ComponentBase
{
    [Inject] private PosApiClient Api { get; set; } = null!;
    [Parameter] public PieTicket? Pie { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Pie is null) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "display:grid;justify-items:center;gap:6px;margin-block:8px");

        // The image is added only when LogoValido accepts it and it is not empty. The string is
        // then used directly as the img src.
        if (PerfilEmpresa.LogoValido(Pie.ImagenDataUri))
        {
            var imagen = Pie.ImagenDataUri;
            if (!string.IsNullOrEmpty(imagen))
            {
                builder.OpenElement(2, "img");
                builder.AddAttribute(3, "src", imagen);
                builder.AddAttribute(4, "alt", "Imagen del pie del ticket");
                builder.AddAttribute(5, "style", "max-width:100%;max-height:110px;object-fit:contain");
                builder.CloseElement();
            }
        }

        var url = Pie.UrlQr;
        // The QR image is built locally from the URL as a data URI, and only for a non-empty URL
        // that UrlValida accepts.
        if (!string.IsNullOrEmpty(url) && PieTicket.UrlValida(url))
        {
            builder.OpenElement(6, "img");
            builder.AddAttribute(7, "src", ImagenQr.DataUri(url));
            builder.AddAttribute(8, "alt", "Código QR del ticket");
            builder.AddAttribute(9, "width", "110");
            builder.AddAttribute(10, "height", "110");
            // Pixelated rendering keeps the QR modules sharp when the browser scales the image to
            // the fixed 110 by 110 box.
            builder.AddAttribute(11, "style", "image-rendering:pixelated");
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
