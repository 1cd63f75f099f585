/*
 * Validates category colors as "#RRGGBB" strings and builds an inline CSS style whose background
 * is a pale tint of that color. Estilo calls Normalizar first, so empty or invalid input gives
 * null from both.
 */
using System.Linq;

namespace SelneVik.Contracts;

/// <summary>
/// Utilidades de color de categorías. Solo colores HEX
/// validados; derivan fondos suaves sin aceptar CSS arbitrario.
/// </summary>
public static class ColorCategoria
{
    public static string? Normalizar(string? color)
    {
        if (string.IsNullOrWhiteSpace(color)) return null;
        var valor = color.Trim();
        return valor.Length == 7 &&
               valor[0] == '#' &&
               valor.Skip(1).All(System.Uri.IsHexDigit)
            ? valor.ToUpperInvariant()
            : null;
    }
    public static string? Estilo(string? color)
    {
        // Mixes 16% of the channel with 84% white. For example, 0 becomes 214 and 255 stays 255.
        int Claro(int value) => (int)System.Math.Round((value * .16) + (255 * .84));
        var normalizado = Normalizar(color);
        if (normalizado is null) return null;
        var rgb = System.Convert.ToInt32(normalizado[1..], 16);
        // Shifts and masks split the parsed value into red, green and blue bytes.
        var fondo = $"#{Claro((rgb >> 16) & 255):X2}{Claro((rgb >> 8) & 255):X2}{Claro(rgb & 255):X2}";
        return $"--category-bg:{fondo};--category-color:{normalizado};background-color:{fondo};border-color:{normalizado};box-shadow:inset 4px 0 0 {normalizado};";
    }
}
