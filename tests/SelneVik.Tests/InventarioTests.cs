using System.Reflection;
using Microsoft.Maui.Networking;
using SelneVik.Contracts;
using SelneVik.Plataforma;
using SelneVik.Shared.Components;

namespace SelneVik.Tests;

[Collection(nameof(Programa))]
public class InventarioTests
{
    /// <summary>
    /// On /inventario the soft drink (48 in stock) takes an entry of 5 (refused first without a
    /// reason) and a direct purchase of 3: its stock reads 56 and its kardex (all warehouses) has the two rows.
    /// </summary>
    [Fact]
    public async Task Un_ajuste_y_una_compra_suben_la_existencia_con_dos_renglones_de_kardex()
    {
        await using var programa = await Programa.Iniciar();
        var pagina = await Pagina(programa);

        await pagina.Find("button[aria-label^='Gestionar Refresco']").ClickAsync(new());
        await pagina.Find(".inv-movement-form input[type=number]").ChangeAsync("5");
        await pagina.Find(".inv-movement-form").SubmitAsync();
        Assert.Equal("Selecciona producto y almacén, cantidad positiva y motivo.", pagina.Find(".inv-error").TextContent);
        await pagina.Find(".inv-movement-form textarea").ChangeAsync("Recepción del proveedor");
        await pagina.Find(".inv-movement-form").SubmitAsync();
        Assert.Equal("53", Existencia(pagina));

        await Comprar(pagina, 3);
        Assert.Contains("Compra registrada.", pagina.Find(".compra-directa").TextContent);
        Assert.Equal("56", Existencia(pagina));
        await pagina.Find(".inv-toolbar select").ChangeAsync(Guid.Empty.ToString());
        await pagina.Find(".inv-movement-form .inv-secondary").ClickAsync(new());
        Assert.Contains("2 movimientos · Página 1", pagina.Find(".inv-pagination").TextContent);
    }

    /// <summary>A count where the soft drink counts 45 instead of 48 closes into a −3 adjustment.</summary>
    [Fact]
    public async Task Un_conteo_con_una_diferencia_cierra_en_un_ajuste()
    {
        await using var programa = await Programa.Iniciar();
        var pagina = await Pagina(programa);

        await pagina.Find(".inv-count-panel .inv-primary").ClickAsync(new());
        for (var i = 0; i < pagina.FindAll(".inv-count-panel tbody tr").Count; i++)
        {
            var fila = pagina.FindAll(".inv-count-panel tbody tr")[i];
            await fila.QuerySelector("input")!.ChangeAsync(fila.TextContent.Contains("Refresco") ? "45" : fila.Children[3].TextContent);
        }
        await pagina.Find(".inv-count-panel footer .inv-primary").ClickAsync(new());
        Assert.Contains("Corte cerrado y diferencias aplicadas al kardex.", pagina.Markup);
        Assert.Equal("45", Existencia(pagina));
        var datos = programa.Datos;
        lock (datos)
            Assert.Equal(("CONTEO", -3m), datos.Kardex.Select(k => (k.Movimiento.TipoMovimiento, k.Movimiento.Cantidad)).Single());
    }

    /// <summary>
    /// A purchase whose reply was lost (here: it reached the server by another way while the panel
    /// was offline) is found on retry and not registered twice; the panel opens empty afterwards.
    /// </summary>
    [Fact]
    public async Task La_misma_compra_enviada_dos_veces_se_registra_una_vez()
    {
        await using var programa = await Programa.Iniciar();
        var pagina = await Pagina(programa);

        Esenciales.Red = NetworkAccess.None;
        await Comprar(pagina, 2);
        Assert.Contains("Reintentar registro", pagina.Find(".compra-total").TextContent);
        Esenciales.Red = NetworkAccess.Internet;
        var compra = (RegistrarCompraDirecta)typeof(CompraDirectaPanel).GetField("pendiente", BindingFlags.NonPublic | BindingFlags.Instance)!
            .GetValue(pagina.FindComponent<CompraDirectaPanel>().Instance)!;
        await pagina.Services.GetRequiredService<PosApiClient>().GuardarCompraDirecta(compra);

        await pagina.Find(".compra-total .inv-primary").ClickAsync(new());
        Assert.Contains("La compra ya estaba registrada. No se cobró ni capturó dos veces.", pagina.Find(".compra-directa").TextContent);
        Assert.Equal("50", Existencia(pagina));

        await pagina.Find(".compra-directa .inv-primary").ClickAsync(new());
        Assert.Empty(pagina.FindAll(".compra-linea"));
    }

    static async Task<IRenderedComponent<Routes>> Pagina(Programa programa)
    {
        var (_, pagina) = await programa.Abrir("/inventario");
        pagina.WaitForElement("button[aria-label^='Gestionar Refresco']");
        return pagina;
    }

    static string Existencia(IRenderedComponent<Routes> pagina) =>
        pagina.FindAll(".inv-stock tbody tr").Single(f => f.TextContent.Contains("Refresco")).QuerySelector(".inv-quantity")!.TextContent;

    /// <summary>Opens the purchase panel, adds the soft drink with the quantity at $11 each and confirms.</summary>
    static async Task Comprar(IRenderedComponent<Routes> pagina, int cantidad)
    {
        await pagina.Find(".compra-directa .inv-primary").ClickAsync(new());
        await pagina.FindAll(".compra-resultado").Single(b => b.TextContent.Contains("Refresco")).ClickAsync(new());
        await pagina.Find(".compra-linea input[type=number]").ChangeAsync(cantidad.ToString());
        await pagina.FindAll(".compra-linea input[type=number]")[1].ChangeAsync((11 * cantidad).ToString());
        await pagina.Find(".compra-total .inv-primary").ClickAsync(new());
    }
}
