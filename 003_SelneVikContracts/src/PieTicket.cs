namespace SelneVik.Contracts;

// ── Ticket de Pago en Línea (PIE·L) ──────────────────────────────────
// Entrega al cliente, junto con un cobro confirmado en la caja, la
// representación visual vigente y la URL pública de su ticket en la
// nube. PrintTicket sigue siendo la impresión física de la venta local;
// este objeto es la salida para cliente móvil/web y vive por separado.
public sealed record PieTicket(
    /// <summary>
    /// Representación visual completa producida por el backend desde la
    /// plantilla versionada, nunca desde el canvas de edición. Principal:
    /// SVG en data URI (<c>data:image/svg+xml;base64,...</c>); mientras
    /// persista el equivalente de navegador Blink↔Skia/RSX (decisión 40),
    /// algunos ejecutores retornan PNG como compatibilidad — el consumidor
    /// no hace suposiciones sobre el formato: lo inspecciona por prefijo.
    /// </summary>
    string? ImagenDataUri = null,
    /// <summary>
    /// URL canónica pública del ticket (formato definido en Proyectos/
    /// QrCode, PIE·L-PUB): enlace de acceso anónimo por token 256-bit,
    /// autocontenido, solo-lectura y revocable. "La URL es el token":
    /// nunca expresa descargables ni archivos públicos sin control de
    /// acceso.
    /// </summary>
    string? UrlQr = null)
{
    /// <summary>
    /// Validación mínima de la URL del QR (PIE·L-PUB): URI absoluta
    /// http/https con host y hasta 500 caracteres. Impide payload arbitrario
    /// (file:, data: embebido, correos malformados) sin inspeccionar
    /// contenido externo. Nula o vacía se acepta.
    /// </summary>
    public static bool UrlValida(string? valor)
    {
        // Null, empty or whitespace-only input passes, so a ticket without a link is valid;
        // callers that need a link must check for it themselves.
        if (string.IsNullOrWhiteSpace(valor))
            return true;
        // Length is checked before parsing, so oversized input is rejected without building a Uri;
        // relative or unparseable text fails here too.
        if (valor.Length > 500 || !Uri.TryCreate(valor, UriKind.Absolute, out var uri))
            return false;
        // The scheme test alone is not enough, because the host must also be non-empty.
        return (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
               && !string.IsNullOrEmpty(uri.Host);
    }
}
