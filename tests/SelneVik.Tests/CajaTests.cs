using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using SelneVik.Desktop.Components;
using SelneVik.Shared.Dto;

namespace SelneVik.Tests;

[Collection(nameof(Programa))]
public class CajaTests
{
    static readonly Guid Caja1 = Guid.Parse("b0000000-0000-0000-0000-000000000001");

    /// <summary>
    /// The /caja page: Caja 1 opens with a float of 1,000, takes 200 in and 50 out (a zero amount
    /// is refused), sells 150 in cash, and closes with 1,290 counted against 1,300 expected.
    /// </summary>
    [Fact]
    public async Task Un_turno_abre_mueve_efectivo_vende_y_cierra_con_su_diferencia()
    {
        await using var programa = await Programa.Iniciar();
        using var ctx = programa.Pantalla();
        await Programa.Entrar(ctx);
        ctx.Services.GetRequiredService<NavigationManager>().NavigateTo("/caja");
        var pagina = ctx.Render<Routes>();

        await pagina.WaitForElement(".cash-register").ClickAsync(new());
        await pagina.Find(".cash-open-box input[type=number]").ChangeAsync("1000");
        pagina.Find(".cash-open-box .btn:not(.ghost)").Click();
        await Confirmar(ctx, pagina, 1);
        pagina.WaitForAssertion(() => Assert.Contains("Caja Caja 1 abierta con fondo $1,000.00.", pagina.Markup));

        await pagina.FindAll(".cash-flow-tabs button")[1].ClickAsync(new());
        await pagina.Find(".cash-movement-fields input[type=number]").ChangeAsync("0");
        await pagina.Find(".cash-operation-card .btn:not(.cash-withdraw):not(.ghost)").ClickAsync(new());
        Assert.Contains("Indica un monto mayor a cero.", pagina.Find(".alerta").TextContent);
        await Movimiento(ctx, pagina, "200", ".cash-operation-card .btn:not(.cash-withdraw):not(.ghost)", 2);
        pagina.WaitForAssertion(() => Assert.Contains("ENTRADA registrada por $200.00.", pagina.Markup));
        await Movimiento(ctx, pagina, "50", ".cash-withdraw", 3);
        pagina.WaitForAssertion(() => Assert.Contains("RETIRO registrada por $50.00.", pagina.Markup));

        var datos = programa.Servidor.Datos;
        lock (datos)
            Assert.True(datos.RegistrarVentaCaja(Caja1, new Ticket { VentaId = Guid.NewGuid(), Pagos = [new TicketPago { Forma = "EFECTIVO", Monto = 150 }] }));

        await pagina.FindAll(".cash-flow-tabs button")[2].ClickAsync(new());
        await pagina.Find(".cash-counted-input").InputAsync("1290");
        pagina.Find(".cash-close-footer .btn").Click();
        pagina.WaitForAssertion(() => Assert.Contains("$1,300.00", pagina.Find("dialog.cash-confirm").TextContent));
        await Confirmar(ctx, pagina, 4);
        pagina.WaitForAssertion(() => Assert.Contains("Turno de Caja 1 cerrado. Efectivo contado: $1,290.00. Diferencia: $-10.00.", pagina.Markup));
        lock (datos)
        {
            var cierre = datos.TurnosCaja.Single().Cierre!;
            Assert.Equal((1300m, -10m), (cierre.EfectivoEsperado, cierre.Diferencia));
        }
    }

    static async Task Movimiento(BunitContext ctx, IRenderedComponent<Routes> pagina, string monto, string boton, int vez)
    {
        await pagina.Find(".cash-movement-fields input[type=number]").ChangeAsync(monto);
        pagina.Find(boton).Click();
        await Confirmar(ctx, pagina, vez);
    }

    /// <summary>
    /// Answers the confirmation dialog as its script would, once the dialog was opened for the given
    /// time: the confirm button, then the dialog's close event.
    /// </summary>
    static async Task Confirmar(BunitContext ctx, IRenderedComponent<Routes> pagina, int vez)
    {
        pagina.WaitForAssertion(() => Assert.Equal(vez, ctx.JSInterop.Invocations.Count(i => i.Identifier == "open")));
        await pagina.Find(".cash-confirm__confirm").ClickAsync(new());
        await pagina.Find("dialog.cash-confirm").TriggerEventAsync("onclose", EventArgs.Empty);
    }
}
