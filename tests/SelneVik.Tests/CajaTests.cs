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

        pagina.WaitForElement(".cash-register").Click();
        pagina.Find(".cash-open-box input[type=number]").Change("1000");
        pagina.Find(".cash-open-box .btn:not(.ghost)").Click();
        Confirmar(pagina);
        pagina.WaitForAssertion(() => Assert.Contains("Caja Caja 1 abierta con fondo $1,000.00.", pagina.Markup), TimeSpan.FromSeconds(5));

        pagina.FindAll(".cash-flow-tabs button")[1].Click();
        Movimiento(pagina, "0", "ENTRADA");
        Assert.Contains("Indica un monto mayor a cero.", pagina.Find(".alerta").TextContent);
        Movimiento(pagina, "200", "ENTRADA");
        Confirmar(pagina);
        pagina.WaitForAssertion(() => Assert.Contains("ENTRADA registrada por $200.00.", pagina.Markup));
        Movimiento(pagina, "50", "RETIRO");
        Confirmar(pagina);
        pagina.WaitForAssertion(() => Assert.Contains("RETIRO registrada por $50.00.", pagina.Markup));

        var datos = programa.Servidor.Datos;
        lock (datos)
            Assert.True(datos.RegistrarVentaCaja(Caja1, new Ticket { VentaId = Guid.NewGuid(), Pagos = [new TicketPago { Forma = "EFECTIVO", Monto = 150 }] }));

        pagina.FindAll(".cash-flow-tabs button")[2].Click();
        pagina.Find(".cash-counted-input").Input("1290");
        pagina.Find(".cash-close-footer .btn").Click();
        pagina.WaitForAssertion(() => Assert.Contains("$1,300.00", pagina.Find("dialog.cash-confirm").TextContent));
        Confirmar(pagina);
        pagina.WaitForAssertion(() => Assert.Contains("Turno de Caja 1 cerrado. Efectivo contado: $1,290.00. Diferencia: $-10.00.", pagina.Markup));
        lock (datos)
        {
            var cierre = datos.TurnosCaja.Single().Cierre!;
            Assert.Equal((1300m, -10m), (cierre.EfectivoEsperado, cierre.Diferencia));
        }
    }

    static void Movimiento(IRenderedComponent<Routes> pagina, string monto, string tipo)
    {
        pagina.Find(".cash-movement-fields input[type=number]").Change(monto);
        pagina.Find(tipo == "ENTRADA" ? ".cash-operation-card .btn:not(.cash-withdraw):not(.ghost)" : ".cash-withdraw").Click();
    }

    /// <summary>Answers the confirmation dialog as its script would: the button, then the dialog's close event.</summary>
    static void Confirmar(IRenderedComponent<Routes> pagina)
    {
        pagina.WaitForElement(".cash-confirm__confirm").Click();
        pagina.Find("dialog.cash-confirm").TriggerEvent("onclose", EventArgs.Empty);
    }
}
