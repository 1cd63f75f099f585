// Stand-in for the API server's data: the catalog set-up's part of the in-memory store (order
// channels, customers and suppliers, unit conversions, product modifiers, the inventory mode) and
// the table that the stand-in of the set-up assistant answers from. Promotions stand in the
// point of sale's part (DatosApi.Pos.cs), which the tills read.
using System.Globalization;
using SelneVik.Contracts;
using SelneVik.Shared.Dto;

namespace SelneVik.ApiServer;

public sealed partial class DatosApi
{
    public List<SimpleCatalogo> CanalesPedido { get; set; } = [];
    /// <summary>Customers and suppliers by catalog name ("clientes", "proveedores").</summary>
    public Dictionary<string, List<ContactoCompleto>> Contactos { get; set; } = new() { ["clientes"] = [], ["proveedores"] = [] };
    public List<ConversionUnidad> Conversiones { get; set; } = ConversionUnidad.Iniciales();
    public List<ProductoModificadorGrupoDto> Modificadores { get; set; } = [];
    public ConfiguracionInventarioInfo ConfiguracionInventario { get; set; } = new();
    /// <summary>What the stand-in of the set-up assistant (an outside AI service) answers from.</summary>
    public List<AsistenteDatos> Asistente { get; set; } = [];

    /// <summary>The list a simple catalog name stands for, or null for another name.</summary>
    public List<SimpleCatalogo>? Catalogo(string tipo) => tipo.ToLowerInvariant() switch
    {
        "categorias" => Categorias,
        "marcas" => Marcas,
        "unidades" => Unidades,
        "canales-pedido" => CanalesPedido,
        _ => null
    };

    /// <summary>
    /// A catalog entry with its details. Seeded entries are plain SimpleCatalogo (active, no picture,
    /// colour or symbol) until they are first saved, when the list holds the CatalogoDetalle instead.
    /// </summary>
    public static CatalogoDetalle Detalle(SimpleCatalogo c) =>
        c as CatalogoDetalle ?? new() { Id = c.Id, Nombre = c.Nombre, CategoriaPadreId = c.CategoriaPadreId };

    public decimal Existencia(Guid productoId) => Existencias.Where(e => e.ProductoId == productoId).Sum(e => e.Cantidad);

    /// <summary>
    /// Hands everything of the duplicate (barcodes, stock, modifiers, promotions, conversions, kitchen
    /// zones) to the principal and removes the duplicate; gives how many records moved.
    /// </summary>
    public int Fusionar(Guid principal, Guid duplicado)
    {
        var n = 0;
        foreach (var codigo in CodigosBarras.Where(c => c.Value == duplicado).Select(c => c.Key).ToList()) { CodigosBarras[codigo] = principal; n++; }
        foreach (var e in Existencias.Where(e => e.ProductoId == duplicado).ToList())
        {
            if (Existencias.FirstOrDefault(x => x.ProductoId == principal && x.AlmacenId == e.AlmacenId) is { } destino) { destino.Cantidad += e.Cantidad; Existencias.Remove(e); }
            else e.ProductoId = principal;
            n++;
        }
        foreach (var g in Modificadores.Where(g => g.ProductoId == duplicado)) { g.ProductoId = principal; n++; }
        foreach (var o in Modificadores.SelectMany(g => g.Opciones).Where(o => o.ProductoInventarioId == duplicado)) { o.ProductoInventarioId = principal; n++; }
        foreach (var l in Promociones.SelectMany(p => p.Productos).Where(l => l.ProductoId == duplicado)) { l.ProductoId = principal; n++; }
        foreach (var c in Conversiones.Where(c => c.ProductoId == duplicado)) { c.ProductoId = principal; n++; }
        foreach (var z in ZonasCocina.Where(z => z.Productos.Remove(duplicado)).ToList())
        {
            if (!z.Productos.Contains(principal)) z.Productos.Add(principal);
            n++;
        }
        Productos.RemoveAll(p => p.Id == duplicado);
        return n;
    }

    /// <summary>
    /// The assistant's proposal for a business type: its base rows and the rows whose words the
    /// context holds, each product once.
    /// </summary>
    public List<PropuestaConfiguracionDto> Propuesta(string giro, string contexto) =>
        Asistente.Where(a => string.Equals(a.Giro, giro, StringComparison.OrdinalIgnoreCase) && (a.Palabras.Count == 0 || a.Menciona(contexto)))
            .SelectMany(a => a.Productos).DistinctBy(p => p.Nombre, StringComparer.OrdinalIgnoreCase).ToList();
}

/// <summary>One row of the assistant's table: a business type, the words that bring it in, and what it adds.</summary>
public sealed class AsistenteDatos
{
    public string Giro { get; set; } = "";
    /// <summary>None: the business type's base proposal.</summary>
    public List<string> Palabras { get; set; } = [];
    public string Respuesta { get; set; } = "";
    public List<PropuestaConfiguracionDto> Productos { get; set; } = [];

    /// <summary>Whether the text holds one of the words, ignoring case and accents.</summary>
    public bool Menciona(string? texto) => !string.IsNullOrWhiteSpace(texto) && Palabras.Any(p =>
        CultureInfo.InvariantCulture.CompareInfo.IndexOf(texto, p, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0);
}
