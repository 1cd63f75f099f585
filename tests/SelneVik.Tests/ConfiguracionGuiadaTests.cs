/*
 * Drives the guided set-up page end to end in the program host from Programa.Iniciar, clicking
 * through the taquería flow and checking both the rendered markup and the shared Datos. The
 * product count read before opening the page is the baseline: showing the proposal must leave it
 * unchanged, and after applying, the products past that index are exactly the ones created, in
 * order.
 */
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
        var datos = programa.Datos;
        var antes = datos.Productos.Count;
        var (_, pagina) = await programa.Abrir("/configuracion-guiada");

        pagina.WaitForAssertion(() => pagina.FindAll("button.business-type-card").Single(b => b.TextContent.Contains("Taquería")).Click());
        pagina.FindAll("button").First(b => b.TextContent == "Tacos al carbón").Click();
        pagina.WaitForAssertion(() => Assert.Contains("sumo tacos de arrachera", pagina.Markup));
        pagina.FindAll("button").Single(b => b.TextContent == "Continuar").Click();
        pagina.WaitForAssertion(() => Assert.Contains("Taco de arrachera", pagina.Markup));
        Assert.Equal(antes, datos.Productos.Count);

        // Unticking Refresco keeps it out of the applied set, which is why the five names checked
        // below do not include it.
        pagina.FindAll(".proposal-item").Single(i => i.TextContent.Contains("Refresco")).QuerySelector("input[type=checkbox]")!.Change(false);
        // Every formula in the proposal gets both actions, and the list is queried again for each
        // click so the buttons come from the latest render.
        for (var i = 0; i < pagina.FindAll("details.proposal-formula").Count; i++)
            foreach (var accion in new[] { "Marcar como revisada", "Autorizar fórmula" })
                pagina.FindAll("details.proposal-formula")[i].QuerySelectorAll("button").Single(b => b.TextContent == accion).Click();
        pagina.FindAll("button").Single(b => b.TextContent.StartsWith("Revisar propuesta")).Click();
        pagina.FindAll("button").Single(b => b.TextContent == "Aplicar configuración").Click();

        // Five created and zero omitted: the proposal's items minus Refresco, none of them
        // matching a product that already existed.
        pagina.WaitForAssertion(() => Assert.Contains("Configuración aplicada: 5 productos creados y 0 existentes omitidos.", pagina.Markup));
        var creados = datos.Productos.Skip(antes).Select(p => p.Nombre).ToList();
        // Skip(antes) relies on new products being appended after the existing ones in the order
        // listed here.
        Assert.Equal(["Taco de pastor", "Taco de bistec", "Agua de horchata", "Taco de arrachera", "Cebollitas asadas"], creados);
        Assert.Equal(["Bebidas", "Abarrotes", "Platillos", "Tacos", "Guarniciones"], datos.Categorias.Select(c => c.Nombre));
        // The new taco is tied to the Tacos category by its id, not just placed under a category
        // with that name.
        Assert.Equal(datos.Categorias.Single(c => c.Nombre == "Tacos").Id, datos.Productos.Single(p => p.Nombre == "Taco de arrachera").CategoriaId);
    }
}
