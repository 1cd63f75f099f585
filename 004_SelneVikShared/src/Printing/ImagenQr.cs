/*
 * Encodes text as a PNG QR code with error-correction level M and 4 pixels per module, returned as
 * a base64 data URI.
 */
using QRCoder;

namespace SelneVik.Shared.Printing;

public static class ImagenQr
{
    public static string DataUri(string texto)
    {
        using var generador = new QRCodeGenerator();
        using var data = generador.CreateQrCode(texto, QRCodeGenerator.ECCLevel.M);
        using var png = new PngByteQRCode(data);
        return "data:image/png;base64," + Convert.ToBase64String(png.GetGraphic(4));
    }
}
