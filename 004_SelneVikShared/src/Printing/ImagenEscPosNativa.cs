using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace SelneVik.Shared.Printing;

/// <summary>
/// The imagenNativa of CodificadorEscPos on Windows: decodes a base64 data URI with GDI+
/// (System.Drawing) and encodes it as an ESC/POS raster image. On other systems, for a plain URL
/// or an unreadable image it gives null, and the ticket prints without the image.
/// </summary>
public static class ImagenEscPosNativa
{
    public static byte[]? Codificar(string dataUri, int anchoPuntos)
    {
        var coma = dataUri.IndexOf(',');
        if (!OperatingSystem.IsWindowsVersionAtLeast(6, 1) || coma < 0 || !dataUri[..coma].EndsWith(";base64", StringComparison.OrdinalIgnoreCase))
            return null;
        try
        {
            using var ms = new MemoryStream(Convert.FromBase64String(dataUri[(coma + 1)..]));
            using var original = Image.FromStream(ms);
            // Fits the print area and the 256-dot height that ImagenRasterEscPos takes, keeping the
            // aspect ratio. A smaller image is not enlarged.
            var escala = Math.Min(1d, Math.Min((double)anchoPuntos / original.Width, 256d / original.Height));
            var ancho = Math.Max(1, (int)(original.Width * escala));
            var alto = Math.Max(1, (int)(original.Height * escala));
            using var bitmap = new Bitmap(original, ancho, alto);
            var datos = bitmap.LockBits(new Rectangle(0, 0, ancho, alto), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var argb = new int[ancho * alto];
            try
            {
                for (var y = 0; y < alto; y++)
                    Marshal.Copy(datos.Scan0 + y * datos.Stride, argb, y * ancho, ancho);
            }
            finally { bitmap.UnlockBits(datos); }
            return ImagenRasterEscPos.Crear(ancho, alto, argb);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or OutOfMemoryException or ExternalException) { return null; }
    }
}
