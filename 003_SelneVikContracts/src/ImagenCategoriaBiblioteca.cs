/*
 * Holds a fixed catalog of 100 named category images from one sprite sheet, each identified by a
 * key built from its one-based Id, and produces the inline CSS that shows one image's cell. Todas
 * is built once from Nombres in array order. Buscar and Filtrar look entries up by exact key or by
 * loose name text. Estilo turns an Id into a row and column and then into CSS background
 * percentages.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace SelneVik.Contracts;

// Hoja de sprites (1536x1024, 10 por fila). El sprite sheet lo
// distribuye el shell; el backend sólo guarda la clave y la sirve como dato.
public sealed record ImagenCategoriaBiblioteca(int Id, string Nombre)
{
    // "biblioteca:gastronomia:001"...; coincide con la convención propia
    // "<fuente>:<grupo>:<código fijo>"
    public string Clave => $"biblioteca:gastronomia:{Id:000}";
}

public static class BibliotecaCategorias
{
    /// <summary>
    /// Array position sets each Id (index i becomes Id i+1) and therefore each key and sprite cell,
    /// so reordering or inserting names changes what stored keys point to.
    /// </summary>
    private static readonly string[] Nombres =
    [
        // 1-8 bebidas
        "Café americano", "Espresso", "Capuchino", "Café latte", "Chocolate caliente",
        "Té e infusiones", "Matcha latte", "Chai latte",
        // 9-63
        "Café frío", "Frappé de café", "Frappé de sabores", "Malteada", "Smoothie",
        "Jugo natural", "Limonada", "Agua fresca", "Refresco", "Bebida embotellada",
        "Pan dulce mexicano", "Croissant", "Donas", "Galletas", "Muffins",
        "Pastel", "Cheesecake", "Brownie", "Cupcake", "Postre variado",
        "Pizza clásica", "Pizza especial", "Pasta espagueti", "Pasta Alfredo", "Lasaña",
        "Ravioles", "Ensalada italiana", "Pan de ajo", "Tacos", "Tortas",
        "Burritos", "Quesadillas", "Enchiladas", "Chilaquiles", "Tamales",
        "Pozole", "Antojitos mexicanos", "Comida corrida", "Cochinita pibil", "Panuchos y salbutes",
        "Hamburguesa", "Papas fritas", "Hot dog", "Alitas", "Boneless",
        "Nuggets", "Sándwich", "Nachos", "Huevos al gusto", "Hot cakes",
        "Waffles", "Tostadas francesas", "Molletes", "Omelette", "Bowl de frutas",
        // 64-86
        "Ensaladas", "Bowl saludable", "Wraps", "Frutas preparadas", "Yogur con granola",
        "Comida vegetariana", "Ceviche", "Cóctel de camarones", "Pescado frito", "Tacos de pescado",
        "Cortes de carne", "Pollo asado", "Parrillada", "Costillas BBQ", "Combos",
        "Paquetes familiares", "Promociones", "Extras", "Aderezos y salsas", "Helados",
        "Botanas", "Menú infantil", "Especialidad de la casa",
        // 87-94 genéricas
        "Alimentos (genérica)", "Bebidas (genérica)", "Pasta (genérica)", "Pizza (genérica)",
        "Tacos (genérica)", "Hamburguesa (genérica)", "Postres (genérica)", "Panadería (genérica)",
        // 95-100
        "Bebidas calientes", "Bebidas frías", "Desayunos (genérica)", "Comida italiana",
        "Comida mexicana", "Otros productos"
    ];

    public static IReadOnlyList<ImagenCategoriaBiblioteca> Todas { get; } = Array.AsReadOnly(Nombres
        .Select((n, i) => new ImagenCategoriaBiblioteca(i + 1, n))
        .ToArray());

    /// <summary>
    /// Exact, case-sensitive key comparison; a null, blank or unknown key returns null. For
    /// example, Id 7 has key "biblioteca:gastronomia:007".
    /// </summary>
    public static ImagenCategoriaBiblioteca? Buscar(string? clave) =>
        Todas.FirstOrDefault(x => x.Clave == clave);

    /// <summary>
    /// Blank text returns the whole catalog. Otherwise a trimmed substring match uses es-MX rules,
    /// ignoring case and accents, so "cafe" matches "Café americano".
    /// </summary>
    public static IEnumerable<ImagenCategoriaBiblioteca> Filtrar(string? texto) =>
        string.IsNullOrWhiteSpace(texto)
            ? Todas
            : Todas.Where(x => CultureInfo.GetCultureInfo("es-MX").CompareInfo.IndexOf(
                x.Nombre, texto.Trim(), CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0);

    // Estilo para un <div> cuadrado: muestra un recuadro de la celda, centrado en
    // horizontal, escalando la hoja completa con porcentajes.
    public static string Estilo(ImagenCategoriaBiblioteca imagen)
    {
        // Pixel row boundaries down the 1024-high sheet; row n spans cortes[n] to cortes[n+1]. Ids
        // outside 1-100 index past this array and throw.
        int[] cortes = [0, 119, 236, 352, 468, 577, 675, 769, 861, 945, 1024];
        int fila = (imagen.Id - 1) / 10, col = (imagen.Id - 1) % 10;
        // Id 23 gives fila 2 and col 2, so lado = 352 - 236 - 48 = 68.
        int lado = cortes[fila + 1] - cortes[fila] - (fila >= 8 ? 40 : 48);
        // 153.6 is 1536/10, one column's width. For Id 23: 2*153.6 + (153.6-68)/2 = 350.
        double x = col * 153.6 + (153.6 - lado) / 2.0;
        int y = cortes[fila] + 2;  // +2 del borde negro
        // Scaling the sheet by 1536/lado makes lado pixels fill the div. CSS percentage positions
        // are measured against (sheet - lado), so for Id 23 the vertical position is 238/956 ≈
        // 24.8954%.
        return FormattableString.Invariant(
            $"background-image:url('_content/SelneVik.Shared/category-library/gastronomia.png');background-size:{1536.0 / lado * 100:0.####}% {1024.0 / lado * 100:0.####}%;background-position:{x / (1536 - lado) * 100:0.####}% {y / (double)(1024 - lado) * 100:0.####}%");
    }
}
