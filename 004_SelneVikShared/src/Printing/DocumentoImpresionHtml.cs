/*
 * Renders print lines as a standalone HTML page sized to a thermal roll or a paper sheet. Paper
 * width chooses between a monospace receipt layout and an Arial sheet layout, and each line
 * becomes one block in input order.
 */
using System.Net;
using System.Text;

namespace SelneVik.Shared.Printing;

public static class DocumentoImpresionHtml
{
    /// <summary>
    /// Maps the 1–3 size setting to pixels: 2 gives 14, 3 gives 17, and 1 or any other value gives
    /// 12.
    /// </summary>
    public static int Pixeles(int tamano) => tamano switch { 2 => 14, 3 => 17, _ => 12 };

    public static string Crear(IEnumerable<LineaImpresionPos> lineas, int tamano, int papel)
    {
        // Unrecognised widths fall back to 80 mm. Only 210 and 216 count as sheets, and of those,
        // 210 selects an A4 page and 216 selects letter.
        var papelValido = papel is 58 or 80 or 210 or 216 ? papel : 80;
        var esHoja = papelValido >= 200;
        var fuente = esHoja ? "Arial, sans-serif" : "monospace";
        var margen = esHoja ? "12mm 14mm 18mm" : "2mm 2mm 14mm";
        var pixeles = esHoja ? 13 : Pixeles(tamano);
        var tamanoPagina = papelValido == 210 ? "A4" : "letter";
        var sb = new StringBuilder($$"""<!doctype html><html><head><meta charset='utf-8'><meta name='viewport' content='width=device-width,initial-scale=1'><style>@page{size:{{tamanoPagina}};margin:0}body{box-sizing:border-box;width:{{papelValido}}mm;max-width:100%;margin:0;padding:{{margen}};font-family:{{fuente}};font-size:{{pixeles}}px;line-height:1.35;color:#000;background:#fff}.line{white-space:pre-wrap;overflow-wrap:anywhere}img{max-width:100%;height:auto}</style></head><body data-priteria-print>""");
        foreach (var l in lineas)
        {
            // A QR line replaces the whole line, so its logo, text, bold and centering are
            // ignored.
            if (!string.IsNullOrWhiteSpace(l.QrData))
                sb.Append("<div style='text-align:center'><img width='180' src='")
                  .Append(ImagenQr.DataUri(l.QrData!)).Append("' alt='QR'></div>");
            else
            {
                // Only "data:image/" values are embedded, so a plain logo URL yields no image. The
                // text div below is written either way.
                if (l.ImagenDataUri?.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) == true)
                    sb.Append("<div style='text-align:center'><img src='")
                      .Append(WebUtility.HtmlEncode(l.ImagenDataUri)).Append("' alt='Logotipo'></div>");
                sb.Append("<div class='line' style='font-weight:").Append(l.Negrita ? "bold" : "normal")
                  .Append(";text-align:").Append(l.Centrada ? "center" : "left").Append("'>")
                  .Append(WebUtility.HtmlEncode(l.Texto)).Append("</div>");
            }
        }
        return sb.Append("</body></html>").ToString();
    }
}
