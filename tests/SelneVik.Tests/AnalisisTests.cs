using SelneVik.Contracts.Offline;

namespace SelneVik.Tests;

/// <summary>The assistant's analysis and the profitability panel, through their page of the example host.</summary>
[Collection(nameof(Programa))]
public class AnalisisTests
{
    /// <summary>
    /// With the company paid and PRITERIA IQ and Planeación contracted by the test, two sales (two sodas
    /// in cash, 46.40; tacos by card, 87.00) reach the API through the client's own calls. Asked about
    /// this week's sales, the answer and the charts' income both give $133.40. At /planeacion the tacos
    /// cost 25 against a net price of 75; the public price for a 50% margin, 25 / 0.5 × 1.16 = 58,
    /// simulates that margin; a price under the cost cannot keep the period's contribution by volume.
    /// </summary>
    [Fact]
    public async Task El_asistente_resume_las_ventas_de_la_semana_y_la_rentabilidad_simula_un_precio()
    {
        await using var portal = await PortalEjemplo.Iniciar();
        portal.Datos.ContratarModulo("PRITERIA_IQ");
        portal.Datos.ContratarModulo("PLANEACION");
        var (ctx, rutas) = await portal.Entrar("/iq");
        var api = ctx.Services.GetRequiredService<PosApiClient>();
        var caja = await api.PrepararLocal(Caja1);
        foreach (var (producto, cantidad, forma, monto) in new[] { (Refresco, 2m, "EFECTIVO", 46.40m), (Tacos, 1m, "TARJETA", 87m) })
            await api.SincronizarLocal(new VentaLocal
            {
                SnapshotId = caja.Id, Fecha = DateTime.UtcNow, Items = [new() { ProductoId = producto, Cantidad = cantidad }],
                Pagos = [new() { Forma = forma, Monto = monto, MontoRecibido = monto }]
            });

        rutas.WaitForElement(".iq-question textarea");
        await rutas.InvokeAsync(() => rutas.Find(".iq-question textarea").Change("Resume mis ventas de esta semana."));
        await rutas.InvokeAsync(() => rutas.Find(".iq-question").Submit());
        rutas.WaitForAssertion(() => Assert.Contains("Vendiste $133.40 MXN en 2 tickets.", rutas.Find(".iq-text").TextContent));
        Assert.Equal("$133.40 MXN", rutas.Find(".iq-chart-kpis strong").TextContent);

        Ir(rutas, "/planeacion");
        rutas.WaitForElement(".finance-product select");
        await rutas.InvokeAsync(() => rutas.Find(".finance-product select").Change(Tacos.ToString()));
        rutas.WaitForAssertion(() => Assert.Contains("$25.00", rutas.Find(".finance-metrics article:nth-child(2) strong").TextContent));
        var costo = portal.Datos.Productos.Single(p => p.Id == Tacos).Costo;
        await rutas.InvokeAsync(() => rutas.Find("#simulador").Change(true));
        await Simular(rutas, costo / (1 - 0.50m) * 1.16m);
        rutas.WaitForAssertion(() => Assert.Contains("$58.00", rutas.Find(".finance-scenario-table").TextContent));
        Assert.Contains("50.00%", rutas.Find(".finance-scenario-table tbody tr:last-child").TextContent);
        await Simular(rutas, 20m);
        rutas.WaitForAssertion(() => Assert.Contains("El objetivo no se alcanza aumentando el volumen", rutas.Find(".finance-equilibrium").TextContent));
    }

    static async Task Simular(IRenderedComponent<Portal.Rutas> rutas, decimal precio)
    {
        await rutas.InvokeAsync(() => rutas.Find(".finance-simulation-inputs input[type=number]").Change(precio.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        await rutas.InvokeAsync(() => rutas.FindAll(".finance-simulation-inputs button").Single(b => b.TextContent == "Simular escenario").Click());
    }
}
