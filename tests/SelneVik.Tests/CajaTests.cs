using System.Text;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using SelneVik.Desktop.Components;
using SelneVik.Dispositivos;
using SelneVik.Shared.Printing;

namespace SelneVik.Tests;

[Collection(nameof(Programa))]
public class CajaTests
{
    static readonly Guid Caja1 = Guid.Parse("b0000000-0000-0000-0000-000000000001");

    /// <summary>
    /// On /caja, Caja 1 opens with a float of 1,000 and takes 200 in and 50 out (a zero amount is
    /// refused): the till is prepared, so these run on the device and reach the API through the
    /// upload. One soda sold at / for 23.20 in cash joins the shift; the printed cut and the close with
    /// 1,163.20 counted show 1,173.20 expected and a difference of −10, on the device and at the API.
    /// </summary>
    [Fact]
    public async Task Un_turno_abre_mueve_efectivo_vende_y_cierra_con_su_diferencia()
    {
        await using var programa = await Programa.Iniciar();
        var datos = programa.Servidor.Datos;
        datos.Empresa.PlanId = datos.Planes.First(p => p.Tipo == "POS").Id;
        await using var impresora = ImpresoraRed.Iniciar(Path.GetTempFileName());
        using var ctx = programa.Pantalla();
        var api = await Programa.Entrar(ctx);
        // What the printer settings page stores on this device.
        await ctx.Services.GetRequiredService<IImpresionPos>().GuardarConfiguracion(new()
        {
            ImpresoraTicket = "caja", ImpresorasMoviles = [new() { Id = "caja", Nombre = "Tickets", Direccion = "127.0.0.1", Puerto = impresora.Puerto }]
        });
        var navegacion = ctx.Services.GetRequiredService<NavigationManager>();
        navegacion.NavigateTo("/caja");
        var app = ctx.Render<Routes>();

        // The registers can be chosen once they are loaded and the till is prepared.
        app.WaitForAssertion(() => Assert.Null(app.Find(".cash-page-fields:has(.cash-register)").GetAttribute("disabled")), TimeSpan.FromSeconds(5));
        await app.Find(".cash-register").ClickAsync(new());
        await app.Find(".cash-open-box input[type=number]").ChangeAsync("1000");
        await Confirmar(ctx, app, ".cash-open-box .btn:not(.ghost)");
        app.WaitForAssertion(() => Assert.Contains("Caja Caja 1 abierta con fondo $1,000.00.", app.Markup));
        Assert.True(api.CajaLocalDisponible);
        await app.FindAll(".cash-flow-tabs button")[1].ClickAsync(new());
        await app.Find(".cash-movement-fields input[type=number]").ChangeAsync("0");
        await app.Find(".cash-operation-card .btn:not(.cash-withdraw):not(.ghost)").ClickAsync(new());
        Assert.Contains("Indica un monto mayor a cero.", app.Find(".alerta").TextContent);
        await app.Find(".cash-movement-fields input[type=number]").ChangeAsync("200");
        await Confirmar(ctx, app, ".cash-operation-card .btn:not(.cash-withdraw):not(.ghost)");
        app.WaitForAssertion(() => Assert.Contains("ENTRADA registrada por $200.00.", app.Markup));
        await app.Find(".cash-movement-fields input[type=number]").ChangeAsync("50");
        await Confirmar(ctx, app, ".cash-withdraw");
        app.WaitForAssertion(() => Assert.Contains("RETIRO registrada por $50.00.", app.Markup));
        await Programa.Esperar(() => { lock (datos) return datos.TurnoAbierto(Caja1) is { } turno && datos.ResumenTurno(turno).EfectivoEsperado == 1150m; });

        navegacion.NavigateTo("/");
        app.WaitForElement("#pos-search", TimeSpan.FromSeconds(10));
        await PosTests.Escanear(app, "7501000000017");
        app.WaitForAssertion(() => Assert.Contains("$23.20", app.Find(".ps-total summary").TextContent));
        await app.InvokeAsync(() => app.Find("[aria-label='Efectivo recibido']").Input("23.20"));
        await PosTests.Cobrar(app);
        app.WaitForAssertion(() => Assert.Contains("Venta C1-000001 confirmada", app.Markup), TimeSpan.FromSeconds(10));

        navegacion.NavigateTo("/caja");
        await Boton(app, "Guardar corte parcial").ClickAsync(new());
        await Boton(app, "Imprimir corte").ClickAsync(new());
        await Programa.Esperar(() => Encoding.Latin1.GetString(impresora.Recibido()).Contains("Tickets: 1"));
        Assert.Contains("Efectivo esperado: $1,173.20", Encoding.Latin1.GetString(impresora.Recibido()));
        await app.FindAll(".cash-flow-tabs button")[2].ClickAsync(new());
        await app.Find(".cash-counted-input").InputAsync("1163.20");
        await Confirmar(ctx, app, ".cash-close-footer .btn");
        app.WaitForAssertion(() => Assert.Contains("Turno de Caja 1 cerrado. Efectivo contado: $1,163.20. Diferencia: $-10.00.", app.Markup));
        await Programa.Esperar(() => { lock (datos) return datos.TurnosCaja.Single().Cierre != null; });
        lock (datos) Assert.Equal((1173.20m, -10m), (datos.TurnosCaja.Single().Cierre!.EfectivoEsperado, datos.TurnosCaja.Single().Cierre!.Diferencia));
    }

    /// <summary>
    /// Presses the button and answers the confirmation dialog it opens as the dialog's script would
    /// (the confirm button, then the dialog's close event), until the operation is done.
    /// </summary>
    static async Task Confirmar(BunitContext ctx, IRenderedComponent<Routes> app, string boton)
    {
        int Abiertos() => ctx.JSInterop.Invocations.Count(i => i.Identifier == "open");
        var antes = Abiertos();
        app.Find(boton).Click();
        await Programa.Esperar(() => Abiertos() > antes);
        await app.Find(".cash-confirm__confirm").ClickAsync(new());
        await app.Find("dialog.cash-confirm").TriggerEventAsync("onclose", EventArgs.Empty);
        app.WaitForAssertion(() => Assert.Null(app.Find(".cash-page-fields").GetAttribute("disabled")), TimeSpan.FromSeconds(5));
    }

    static AngleSharp.Dom.IElement Boton(IRenderedComponent<Routes> app, string texto)
    {
        AngleSharp.Dom.IElement? boton = null;
        app.WaitForAssertion(() => boton = app.FindAll("button").First(b => b.TextContent.Contains(texto)), TimeSpan.FromSeconds(5));
        return boton!;
    }
}
