using System.Globalization;
using System.Text;

namespace SelneVik.Shared.Printing;

/// <summary>Builds the ESC/POS bytes that a thermal printer reached directly (network or USB) prints.</summary>
public static class CodificadorEscPos
{
    private const byte Esc = 0x1b, Gs = 0x1d;

    // The IBM/Windows code pages live in CodePagesEncodingProvider, not in the default set.
    static CodificadorEscPos() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>
    /// Sizes 1 to 3 make the characters one, two or three times as tall, never wider, so a ticket
    /// formatted for the roll's columns still fits. imagenNativa turns an image line's data URI into
    /// raster bytes no wider than the given dots; without it, or when it gives null, the image is
    /// left out and the line's text still prints. A QR line prints only its QR code. 58 mm paper
    /// gives a 384-dot print area and anything else 576 dots (80 mm).
    /// </summary>
    public static byte[] Crear(IEnumerable<LineaImpresionPos> lineas, int tamano, Func<string, int, byte[]?>? imagenNativa = null,
        string? codificacionTexto = null, int papelMm = 80, bool cortar = true)
    {
        var (texto, tabla) = Codificacion(codificacionTexto);
        var puntos = papelMm == 58 ? 384 : 576;
        using var salida = new MemoryStream();
        // ESC @ resets the printer, GS W sets the print area width and GS ! the character size.
        salida.Write([Esc, (byte)'@', Gs, (byte)'W', (byte)puntos, (byte)(puntos >> 8), Gs, (byte)'!', (byte)(Math.Clamp(tamano, 1, 3) - 1)]);
        // ESC t selects the printer's character table that matches the code page.
        if (tabla is { } t) salida.Write([Esc, (byte)'t', t]);
        foreach (var l in lineas)
        {
            if (!string.IsNullOrWhiteSpace(l.QrData))
            {
                // GS ( k: model 2, module size in dots, error correction M, store the data, print.
                var datos = Encoding.UTF8.GetBytes(l.QrData);
                var largo = datos.Length + 3;
                salida.Write([Esc, (byte)'a', 1,
                    Gs, (byte)'(', (byte)'k', 4, 0, 49, 65, 50, 0,
                    Gs, (byte)'(', (byte)'k', 3, 0, 49, 67, (byte)(puntos == 576 ? 6 : 5),
                    Gs, (byte)'(', (byte)'k', 3, 0, 49, 69, 49,
                    Gs, (byte)'(', (byte)'k', (byte)largo, (byte)(largo >> 8), 49, 80, 48]);
                salida.Write(datos);
                salida.Write([Gs, (byte)'(', (byte)'k', 3, 0, 49, 81, 48, (byte)'\n']);
                continue;
            }
            if (l.ImagenDataUri is not null)
            {
                if (imagenNativa?.Invoke(l.ImagenDataUri, puntos) is { } raster)
                {
                    salida.Write([Esc, (byte)'a', 1]);
                    salida.Write(raster);
                }
                // An image-only line ends here.
                if (l.Texto.Length == 0) continue;
            }
            // ESC a sets the alignment (1 = centre) and ESC E the bold for the line.
            salida.Write([Esc, (byte)'a', (byte)(l.Centrada ? 1 : 0), Esc, (byte)'E', (byte)(l.Negrita ? 1 : 0)]);
            salida.Write(texto(l.Texto));
            salida.WriteByte((byte)'\n');
        }
        // GS V 66 0 feeds the last line to the cutter and cuts partially. Without a cut, ESC d 4
        // feeds it past the tear bar.
        salida.Write(cortar ? [Gs, (byte)'V', 66, 0] : [Esc, (byte)'d', 4]);
        return salida.ToArray();
    }

    /// <summary>
    /// A short test ticket of at most 30 columns, so it fits both rolls. It cuts only when asked,
    /// because a printer without a cutter may stall on the command.
    /// </summary>
    public static byte[] PruebaUsb(bool rollo80 = false, bool cortar = false) => Crear(
    [
        new("PRUEBA ESC/POS", true, true),
        new(new string('-', 30)),
        new("Papel: " + (rollo80 ? "80 mm" : "58 mm")),
        new("Corte: " + (cortar ? "sí" : "no")),
        new("Acentos: áéíóú ñ ¿?"),
        new("123456789012345678901234567890"),
        new("Prueba impresa", Centrada: true)
    ], 1, papelMm: rollo80 ? 80 : 58, cortar: cortar);

    /// <summary>
    /// CP850 when none is given. UTF8 sends UTF-8 as is, and ASCII drops the accents (á prints as
    /// a). Other names go through Encoding.GetEncoding, e.g. CP858.
    /// </summary>
    private static (Func<string, byte[]> Bytes, byte? Tabla) Codificacion(string? nombre)
    {
        var clave = string.IsNullOrWhiteSpace(nombre) ? "CP850" : nombre.Trim().ToUpperInvariant();
        if (clave is "UTF8" or "UTF-8") return (Encoding.UTF8.GetBytes, null);
        if (clave == "ASCII")
            return (t => Encoding.ASCII.GetBytes(new string(t.Normalize(NormalizationForm.FormD)
                .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray())), null);
        var codificacion = Encoding.GetEncoding(clave);
        return (codificacion.GetBytes, codificacion.CodePage switch
        {
            437 => 0, 850 => 2, 1252 => 16, 858 => 19, _ => null
        });
    }
}
