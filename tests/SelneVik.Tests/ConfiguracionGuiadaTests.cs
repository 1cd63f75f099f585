using Bunit;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using SelneVik.Desktop.Components;
using SelneVik.Desktop.Components.Pages;
using SelneVik.Dispositivos;
using SelneVik.Shared.Components;
using SelneVik.Shared.Printing;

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
    /// then found by that barcode, in the catalog and at the POS, where it is sold.
    /// </summary>
    [Fact]
    public async Task Un_producto_creado_con_codigo_de_barras_se_encuentra_por_ese_codigo_y_se_vende()
    {
        await using var programa = await Programa.Iniciar();
        var datos = programa.Servidor.Datos;
        using var ctx = programa.Pantalla();
        var api = await Programa.Entrar(ctx);
        // The till's ticket printer, as the printer settings page stores it on this device.
        await using var impresora = ImpresoraRed.Iniciar(Path.GetTempFileName());
        await ctx.Services.GetRequiredService<IImpresionPos>().GuardarConfiguracion(new()
        {
            ImpresoraTicket = "caja", ImpresoraCocina = "caja",
            ImpresorasMoviles = [new() { Id = "caja", Nombre = "Tickets", Direccion = "127.0.0.1", Puerto = impresora.Puerto }]
        });
        var catalogo = ctx.Render<CatalogoProductos>(p => p.Add(x => x.Cliente, api));
        catalogo.WaitForAssertion(() => Assert.Contains("Refresco de cola 600 ml", catalogo.Markup));

        catalogo.FindAll("button").Single(b => b.TextContent.Contains("Nuevo producto")).Click();
        await catalogo.InvokeAsync(() => catalogo.Find(".barcode-input-row button").Click());
        Assert.Contains("Captura o escanea un código de barras antes de consultar.", catalogo.Markup);

        await catalogo.InvokeAsync(() => catalogo.Find("input[placeholder='Ej. Harina de trigo']").Change("Galletas de avena"));
        await catalogo.InvokeAsync(() => catalogo.Find("input[placeholder='Ej. HAR-001']").Change("GAL-001"));
        await catalogo.InvokeAsync(() => catalogo.Find(".product-final-price input").Change("29"));
        await catalogo.InvokeAsync(() => catalogo.Find(".barcode-input-row input").Change("7501234567895"));
        catalogo.FindAll("form").Single(f => f.TextContent.Contains("Guardar producto")).Submit();
        catalogo.WaitForAssertion(() => Assert.Contains("Producto guardado.", catalogo.Markup));
        var producto = datos.Productos.Single(p => p.Nombre == "Galletas de avena");
        Assert.Equal(25m, producto.Precio);

        catalogo.FindAll("button").Single(b => b.TextContent.Contains("Nuevo producto")).Click();
        await catalogo.InvokeAsync(() => catalogo.Find(".barcode-input-row input").Change("7501234567895"));
        await catalogo.InvokeAsync(() => catalogo.Find(".barcode-input-row button").Click());
        catalogo.WaitForAssertion(() => Assert.Contains("Producto encontrado", catalogo.Markup));
        Assert.Contains("Galletas de avena", catalogo.Find(".barcode-suggestion").TextContent);

        // A shop's plan and a register whose shift was opened earlier; the catalog enters no stock:
        // 10 were entered in Inventario before the till is prepared.
        lock (datos)
        {
            datos.Empresa.PlanId = datos.Planes.First(p => p.Tipo == "POS").Id;
            datos.AbrirTurno(datos.Cajas[0], 0, null, DateTime.UtcNow);
            datos.Existencias.Single(e => e.ProductoId == producto.Id).Cantidad = 10;
        }
        var pos = ctx.Render<Routes>();
        pos.WaitForAssertion(() => pos.FindAll("button").Single(b => b.TextContent.Contains("Continuar turno")).Click(), TimeSpan.FromSeconds(10));
        pos.WaitForElement("#pos-search", TimeSpan.FromSeconds(10));
        await PosTests.Escanear(pos, "7501234567895");
        pos.WaitForAssertion(() => Assert.Contains("$29.00", pos.Find(".ps-total summary").TextContent));
        await pos.InvokeAsync(() => pos.Find("[aria-label='Efectivo recibido']").Input("50"));
        await PosTests.Cobrar(pos);
        pos.WaitForAssertion(() => Assert.Contains("Venta C1-000001 confirmada", pos.Markup), TimeSpan.FromSeconds(10));
        lock (datos)
        {
            Assert.Equal(producto.Id, Assert.Single(Assert.Single(datos.VentasPos).Venta.Items).ProductoId);
            Assert.Equal(9m, datos.Existencia(producto.Id));
        }
    }
}
