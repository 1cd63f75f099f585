using Bunit;
using SelneVik.Desktop.Components.Pages;
using SelneVik.Shared.Components;

namespace SelneVik.Tests;

[Collection(nameof(Programa))]
public class ConfiguracionGuiadaTests
{
    /// <summary>
    /// /configuracion-guiada for a taquería: the chat's words bring the service's proposal, nothing is
    /// saved before applying, one item is left out, and applying creates the rest.
    /// </summary>
    [Fact]
    public async Task El_asistente_propone_y_al_aplicar_crea_lo_elegido()
    {
        await using var programa = await Programa.Iniciar();
        using var ctx = programa.Pantalla();
        await Programa.Entrar(ctx);
        var datos = programa.Servidor.Datos;
        var antes = datos.Productos.Count;
        var pagina = ctx.Render<ConfiguracionGuiada>();

        pagina.FindAll("button.business-type-card").Single(b => b.TextContent.Contains("Taquería")).Click();
        pagina.FindAll("button").First(b => b.TextContent == "Tacos al carbón").Click();
        pagina.WaitForAssertion(() => Assert.Contains("sumo tacos de arrachera", pagina.Markup));
        pagina.FindAll("button").Single(b => b.TextContent == "Continuar").Click();
        pagina.WaitForAssertion(() => Assert.Contains("Taco de arrachera", pagina.Markup));
        Assert.Equal(antes, datos.Productos.Count);

        pagina.FindAll(".proposal-item").Single(i => i.TextContent.Contains("Refresco")).QuerySelector("input[type=checkbox]")!.Change(false);
        for (var i = 0; i < pagina.FindAll("details.proposal-formula").Count; i++)
            foreach (var accion in new[] { "Marcar como revisada", "Autorizar fórmula" })
                pagina.FindAll("details.proposal-formula")[i].QuerySelectorAll("button").Single(b => b.TextContent == accion).Click();
        pagina.FindAll("button").Single(b => b.TextContent.StartsWith("Revisar propuesta")).Click();
        pagina.FindAll("button").Single(b => b.TextContent == "Aplicar configuración").Click();

        pagina.WaitForAssertion(() => Assert.Contains("Configuración aplicada: 5 productos creados y 0 existentes omitidos.", pagina.Markup));
        var creados = datos.Productos.Skip(antes).Select(p => p.Nombre).ToList();
        Assert.Equal(["Taco de pastor", "Taco de bistec", "Agua de horchata", "Taco de arrachera", "Cebollitas asadas"], creados);
        Assert.Equal(["Bebidas", "Abarrotes", "Platillos", "Tacos", "Guarniciones"], datos.Categorias.Select(c => c.Nombre));
        Assert.Equal(datos.Categorias.Single(c => c.Nombre == "Tacos").Id, datos.Productos.Single(p => p.Nombre == "Taco de arrachera").CategoriaId);
    }

    /// <summary>
    /// The product catalog: an empty barcode isn't looked up; a product created with a barcode is
    /// then found by that barcode.
    /// </summary>
    [Fact]
    public async Task Un_producto_creado_con_codigo_de_barras_se_encuentra_por_ese_codigo()
    {
        await using var programa = await Programa.Iniciar();
        using var ctx = programa.Pantalla();
        var api = await Programa.Entrar(ctx);
        var catalogo = ctx.Render<CatalogoProductos>(p => p.Add(x => x.Cliente, api));
        catalogo.WaitForAssertion(() => Assert.Contains("Refresco de cola 600 ml", catalogo.Markup));

        catalogo.FindAll("button").Single(b => b.TextContent.Contains("Nuevo producto")).Click();
        catalogo.Find(".barcode-input-row button").Click();
        Assert.Contains("Captura o escanea un código de barras antes de consultar.", catalogo.Markup);

        catalogo.Find("input[placeholder='Ej. Harina de trigo']").Change("Galletas de avena");
        catalogo.Find("input[placeholder='Ej. HAR-001']").Change("GAL-001");
        catalogo.Find(".product-final-price input").Change("29");
        catalogo.Find(".barcode-input-row input").Change("7501234567895");
        catalogo.FindAll("form").Single(f => f.TextContent.Contains("Guardar producto")).Submit();
        catalogo.WaitForAssertion(() => Assert.Contains("Producto guardado.", catalogo.Markup));
        var producto = programa.Servidor.Datos.Productos.Single(p => p.Nombre == "Galletas de avena");
        Assert.Equal(25m, producto.Precio);

        catalogo.FindAll("button").Single(b => b.TextContent.Contains("Nuevo producto")).Click();
        catalogo.Find(".barcode-input-row input").Change("7501234567895");
        catalogo.Find(".barcode-input-row button").Click();
        catalogo.WaitForAssertion(() => Assert.Contains("Producto encontrado", catalogo.Markup));
        Assert.Contains("Galletas de avena", catalogo.Find(".barcode-suggestion").TextContent);
    }
}
