using Microsoft.AspNetCore.Components.Web;
using SelneVik.Dispositivos;
using SelneVik.Shared.Scales;

namespace SelneVik.Tests;

[Collection(nameof(Programa))]
public class PosTests
{
    /// <summary>
    /// A shop sells at / six sodas (scanned, then the quantity typed; the 10% promotion for six
    /// applies) and beans weighed on the scale, in cash: 100 received for 188.28 is refused and records
    /// nothing; 200 gives 11.72 change, the sale reaches the API through the sync with its stock
    /// lowered, and the ticket's bytes reach the network printer.
    /// </summary>
    [Fact]
    public async Task Vende_en_efectivo_un_producto_escaneado_y_uno_pesado()
    {
        await using var programa = await Programa.Iniciar();
        var datos = programa.Datos;
        await using var impresora = ImpresoraRed.Iniciar(Path.GetTempFileName());
        await using var bascula = BasculaTcp.Iniciar(1.5m);
        var ctx = await Tienda(programa, impresora.Puerto);
        // What the scale settings page stores on this device.
        await ctx.Services.GetRequiredService<IBasculaPos>().Guardar(new() { Habilitada = true, Host = "127.0.0.1", Puerto = bascula.Puerto });

        var app = Turno(ctx);
        await Escanear(app, "7501000000017");
        app.WaitForAssertion(() => app.Find("[aria-label='Cantidad de Refresco de cola 600 ml']").Change("6"));
        await app.InvokeAsync(() => app.Find("#pos-search").Input("frijol"));
        app.WaitForAssertion(() => app.Find("button.ps-card-main[title='Frijol negro']").Click());
        await Tocar(app, "Leer peso estable");
        app.WaitForAssertion(() => Assert.Contains("1.5 kg", app.Find("[aria-labelledby='scale-title']").TextContent));
        await Tocar(app, "Agregar producto");

        app.WaitForAssertion(() => Assert.Contains("$188.28", app.Find(".ps-total summary").TextContent));
        await app.InvokeAsync(() => app.Find("[aria-label='Efectivo recibido']").Input("100"));
        await Cobrar(app);
        app.WaitForAssertion(() => Assert.Contains("El efectivo recibido es insuficiente para su importe.", app.Markup));
        var local = ctx.Services.GetRequiredService<IOperacionPuntoVenta>();
        Assert.Empty(local.Ventas);
        Assert.Empty(datos.VentasPos);

        await app.InvokeAsync(() => app.Find("[aria-label='Efectivo recibido']").Input("200"));
        await Cobrar(app);
        app.WaitForAssertion(() => Assert.Contains("$11.72", app.Find(".ps-done").TextContent));
        // The sync in the background confirms the sale, and the screen shows its central folio.
        Confirmada(app);
        Assert.Equal("SINCRONIZADA", Assert.Single(local.Ventas).Estado);
        lock (datos)
        {
            var venta = Assert.Single(datos.VentasPos).Ticket;
            Assert.Equal((188.28m, 11.72m, 12m), (venta.Total, venta.Cambio, venta.Descuento));
            Assert.Equal(42m, datos.Existencias.Single(e => e.ProductoId == Refresco).Cantidad);
            Assert.Equal(24m, datos.Existencias.Single(e => e.ProductoId == Frijol).Cantidad);
        }

        await Tocar(app, "Imprimir ticket");
        await Esperar(() => Impreso(impresora).Contains("C1-000001"));
        Assert.Equal(new byte[] { 0x1B, 0x40 }, impresora.Recibido().Take(2));
    }

    /// <summary>
    /// Signs in on a new screen of a shop (its plan switched to the shop's) whose register 1 has its shift
    /// open; with a port, ticket and kitchen print on the network printer there.
    /// </summary>
    internal static async Task<BunitContext> Tienda(Programa programa, int? impresora = null)
    {
        programa.PlanDeTienda();
        programa.Datos.AbrirTurno(programa.Datos.Cajas[0], 0, null, DateTime.UtcNow); // a register whose shift was opened earlier
        var ctx = programa.Pantalla();
        await Entrar(ctx);
        if (impresora is { } puerto) await Impresora(ctx, puerto);
        return ctx;
    }

    /// <summary>The POS at /, with the shift of register 1 continued.</summary>
    internal static IRenderedComponent<Routes> Turno(BunitContext ctx)
    {
        var app = ctx.Render<Routes>();
        Boton(app, "Continuar turno", Espera).Click();
        app.WaitForElement("#pos-search", Espera);
        return app;
    }

    internal static async Task Escanear(IRenderedComponent<Routes> app, string codigo)
    {
        // Found and fired on the renderer's thread: the screen re-renders in the background.
        await app.InvokeAsync(() => app.Find("#pos-search").Input(codigo));
        await app.InvokeAsync(() => app.Find("#pos-search").KeyDownAsync(new KeyboardEventArgs { Key = "Enter" }));
    }

    /// <summary>At /, one soda (23.20) charged with the cash received.</summary>
    internal static async Task Vender(IRenderedComponent<Routes> app, string efectivo)
    {
        await Escanear(app, "7501000000017");
        app.WaitForAssertion(() => Assert.Contains("$23.20", app.Find(".ps-total summary").TextContent));
        await app.InvokeAsync(() => app.Find("[aria-label='Efectivo recibido']").Input(efectivo));
        await Cobrar(app);
    }

    /// <summary>Presses the charge button, found and clicked on the renderer's thread.</summary>
    internal static Task Cobrar(IRenderedComponent<Routes> app) => app.InvokeAsync(() => app.Find(".ps-charge").ClickAsync(new MouseEventArgs()));

    /// <summary>The sync in the background confirms the first sale with its central folio.</summary>
    internal static void Confirmada(IRenderedComponent<Routes> app) =>
        app.WaitForAssertion(() => Assert.Contains("Venta C1-000001 confirmada", app.Markup), Espera);

    /// <summary>Clicks the button once it is there, found again on the renderer's thread: the POS re-renders in the background.</summary>
    internal static async Task Tocar(IRenderedComponent<Routes> app, string texto, TimeSpan? espera = null)
    {
        Boton(app, texto, espera);
        await app.InvokeAsync(() => app.FindAll("button").First(b => b.TextContent.Contains(texto)).Click());
    }

    internal static AngleSharp.Dom.IElement Boton(IRenderedComponent<Routes> app, string texto, TimeSpan? espera = null)
    {
        AngleSharp.Dom.IElement? boton = null;
        app.WaitForAssertion(() => boton = app.FindAll("button").First(b => b.TextContent.Contains(texto)), espera);
        return boton!;
    }
}
