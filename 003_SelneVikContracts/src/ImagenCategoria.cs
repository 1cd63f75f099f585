namespace SelneVik.Contracts;

/// <summary>
/// Qué es una imagen de categoría válida: un key de la biblioteca de
/// categorías, o un data URI JPEG en base64.
/// </summary>
public static class ImagenCategoria
{
    public static bool EsValida(string valor)
    {
        if (BibliotecaCategorias.Buscar(valor) is not null) return true;
        const string prefijo = "data:image/jpeg;base64,";
        // The 16000 limit counts the whole string, prefix included, and the prefix match is
        // case-sensitive.
        if (valor.Length > 16000 || !valor.StartsWith(prefijo, StringComparison.Ordinal)) return false;
        try
        {
            var bytes = Convert.FromBase64String(valor[prefijo.Length..]);
            // A JPEG starts with the bytes FF D8 FF, and at least four decoded bytes are required.
            return bytes.Length > 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF;
        }
        catch (FormatException) { return false; }
    }
}
