using System.Text;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using SelneVik.Desktop.Components;
using SelneVik.Dispositivos;

namespace SelneVik.Tests;

[Collection(nameof(Programa))]
public class DispositivosTests
{
    /// <summary>
    /// On a fresh device (no printer settings, no Windows spooler) /impresoras lists the page; a
    /// network printer with no address is refused; one added with the stand-in's port prints the
    /// test ticket, whose ESC/POS bytes reach the stand-in.
    /// </summary>
    [Fact]
    public async Task Una_impresora_de_red_agregada_imprime_la_prueba()
    {
        await using var programa = await Programa.Iniciar();
        var datos = programa.Servidor.Datos;
        datos.Empresa.PlanId = datos.Planes.First(p => p.Tipo == "POS").Id;
        await using var impresora = ImpresoraRed.Iniciar(Path.GetTempFileName());
        using var ctx = programa.Pantalla();
        await Programa.Entrar(ctx);
        var app = Abrir(ctx, "/impresoras");

        Boton(app, "Agregar impresora de red").Click();
        Boton(app, "Agregar impresora").Click();
        app.WaitForAssertion(() => Assert.Contains("Captura nombre y dirección de la impresora.", app.Find(".message.error").TextContent));
        app.Find("input[placeholder='Impresora cocina']").Change("Mostrador");
        app.Find("input[placeholder='192.168.1.50 o MAC']").Change("127.0.0.1");
        app.Find(".mobile-card input[type=number]").Change(impresora.Puerto.ToString());
        Boton(app, "Agregar impresora").Click();
        app.WaitForAssertion(() => Assert.Contains("Mostrador", app.Find("#printer-ticket select").TextContent));

        app.Find("#printer-ticket button").Click();
        app.WaitForAssertion(() => Assert.Contains("Prueba enviada a la impresora de tickets y cuentas.", app.Markup), TimeSpan.FromSeconds(5));
        await Programa.Esperar(() => Encoding.Latin1.GetString(impresora.Recibido()).Contains("PRUEBA DE IMPRESI"));
        var bytes = impresora.Recibido();
        Assert.Equal(new byte[] { 0x1B, 0x40 }, bytes.Take(2));
        Assert.Contains("PRUEBA DE IMPRESI", Encoding.Latin1.GetString(bytes));
    }

    /// <summary>
    /// /bascula: an enabled TCP scale with no host is refused; saved with the stand-in's port it
    /// reads the stable weight the stand-in serves (ASCII_ST, streamed unasked).
    /// </summary>
    [Fact]
    public async Task La_bascula_guardada_lee_el_peso_de_la_bascula_de_red()
    {
        await using var programa = await Programa.Iniciar();
        var datos = programa.Servidor.Datos;
        datos.Empresa.PlanId = datos.Planes.First(p => p.Tipo == "POS").Id;
        await using var bascula = BasculaTcp.Iniciar(2.345m, "ASCII_ST");
        using var ctx = programa.Pantalla();
        await Programa.Entrar(ctx);
        var app = Abrir(ctx, "/bascula");

        app.WaitForElement("input[type=checkbox]", TimeSpan.FromSeconds(10)).Change(true);
        Boton(app, "Guardar configuración").Click();
        app.WaitForAssertion(() => Assert.Equal("Captura la IP o nombre de red y el puerto TCP indicado en el manual de la báscula.", app.Find("[role=alert]").TextContent));
        app.Find("input[placeholder='192.168.1.80']").Change("127.0.0.1");
        app.Find("input[type=number]").Change(bascula.Puerto.ToString());
        app.FindAll("select")[1].Change("ASCII_ST");
        Boton(app, "Guardar configuración").Click();
        app.WaitForAssertion(() => Assert.Contains("Configuración de báscula guardada en este dispositivo.", app.Markup));

        Boton(app, "Probar lectura").Click();
        app.WaitForAssertion(() => Assert.Contains("Peso estable: 2.345 kg", app.Find("[role=status]").TextContent), TimeSpan.FromSeconds(5));
    }

    static IRenderedComponent<Routes> Abrir(BunitContext ctx, string ruta)
    {
        ctx.Services.GetRequiredService<NavigationManager>().NavigateTo(ruta);
        return ctx.Render<Routes>();
    }

    static AngleSharp.Dom.IElement Boton(IRenderedComponent<Routes> app, string texto)
    {
        AngleSharp.Dom.IElement? boton = null;
        app.WaitForAssertion(() => boton = Assert.Single(app.FindAll("button"), b => b.TextContent.Trim() == texto), TimeSpan.FromSeconds(10));
        return boton!;
    }
}
