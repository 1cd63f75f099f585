using SelneVik.Dispositivos;
using static SelneVik.Tests.PosTests;

namespace SelneVik.Tests;

[Collection(nameof(Programa))]
public class CajaTests
{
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
        var datos = programa.Datos;
        programa.PlanDeTienda();
        await using var impresora = ImpresoraRed.Iniciar(Path.GetTempFileName());
        var (ctx, app) = await programa.Abrir("/caja", impresora.Puerto);

        // The registers can be chosen once they are loaded and the till is prepared.
        app.WaitForAssertion(() => Assert.Null(app.Find(".cash-page-fields:has(.cash-register)").GetAttribute("disabled")));
        await app.Find(".cash-register").ClickAsync(new());
        await app.Find(".cash-open-box input[type=number]").ChangeAsync("1000");
        await Confirmar(ctx, app, ".cash-open-box .btn:not(.ghost)");
        app.WaitForAssertion(() => Assert.Contains("Caja Caja 1 abierta con fondo $1,000.00.", app.Markup));
        Assert.True(ctx.Services.GetRequiredService<PosApiClient>().CajaLocalDisponible);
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
        await Esperar(() => { lock (datos) return datos.TurnoAbierto(Caja1) is { } turno && datos.ResumenTurno(turno).EfectivoEsperado == 1150m; });

        Ir(app, "/");
        app.WaitForElement("#pos-search", Espera);
        await Vender(app, "23.20");
        Confirmada(app);

        Ir(app, "/caja");
        await Boton(app, "Guardar corte parcial").ClickAsync(new());
        await Boton(app, "Imprimir corte").ClickAsync(new());
        await Esperar(() => Impreso(impresora).Contains("Tickets: 1"));
        Assert.Contains("Efectivo esperado: $1,173.20", Impreso(impresora));
        await app.FindAll(".cash-flow-tabs button")[2].ClickAsync(new());
        await app.Find(".cash-counted-input").InputAsync("1163.20");
        await Confirmar(ctx, app, ".cash-close-footer .btn");
        app.WaitForAssertion(() => Assert.Contains("Turno de Caja 1 cerrado. Efectivo contado: $1,163.20. Diferencia: $-10.00.", app.Markup));
        await Esperar(() => { lock (datos) return datos.TurnosCaja.Single().Cierre is { EfectivoEsperado: 1173.20m, Diferencia: -10m }; });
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
        await Esperar(() => Abiertos() > antes);
        await app.Find(".cash-confirm__confirm").ClickAsync(new());
        await app.Find("dialog.cash-confirm").TriggerEventAsync("onclose", EventArgs.Empty);
        app.WaitForAssertion(() => Assert.Null(app.Find(".cash-page-fields").GetAttribute("disabled")));
    }
}
