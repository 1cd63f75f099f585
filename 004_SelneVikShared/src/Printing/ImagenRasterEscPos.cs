/*
 * Converts ARGB pixels into ESC/POS raster bytes, one command per band of up to 24 rows. Each
 * pixel is composited over white and thresholded to a printed dot or blank.
 */
namespace SelneVik.Shared.Printing;

/// <summary>Crea el comando GS v 0 del estándar ESC/POS para ticket térmico.</summary>
public static class ImagenRasterEscPos
{
    public static byte[] Crear(int ancho, int alto, ReadOnlySpan<int> argb)
    {
        if (ancho is < 1 or > 576 || alto is < 1 or > 256 || argb.Length != ancho * alto)
            throw new ArgumentException("Dimensiones de logotipo térmico inválidas.");
        // Rows are padded to whole bytes: width 100 gives 13 bytes per row. A height of 50 is sent
        // as bands of 24, 24 and 2 rows.
        var bytesPorLinea = (ancho + 7) / 8;
        using var salida = new MemoryStream();
        for (var inicio = 0; inicio < alto; inicio += 24)
        {
            var bloque = Math.Min(24, alto - inicio);
            salida.Write([(byte)0x1d, (byte)'v', (byte)'0', 0,
                (byte)bytesPorLinea, (byte)(bytesPorLinea >> 8), (byte)bloque, 0]);
            var bytes = new byte[bytesPorLinea * bloque];
            for (var y = 0; y < bloque; y++)
            for (var x = 0; x < ancho; x++)
            {
                var pixel = argb[(inicio + y) * ancho + x];
                var a = pixel >>> 24;
                var r = (((pixel >>> 16) & 0xff) * a + 255 * (255 - a)) / 255;
                var g = (((pixel >>> 8) & 0xff) * a + 255 * (255 - a)) / 255;
                var b = ((pixel & 0xff) * a + 255 * (255 - a)) / 255;
                // Luminance uses 0.299/0.587/0.114 weights, and values below 180 print a dot. The
                // leftmost pixel of each byte goes in the high bit.
                if ((299 * r + 587 * g + 114 * b) / 1000 < 180)
                    bytes[y * bytesPorLinea + x / 8] |= (byte)(128 >> (x % 8));
            }
            salida.Write(bytes);
        }
        return salida.ToArray();
    }
}
