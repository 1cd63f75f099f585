using SelneVik.Dispositivos;
using SelneVik.Shared.Dto;

namespace SelneVik.Tests;

/// <summary>The Mercado Pago page (MercadoPagoPanel) against the API stand-in's payment provider, behind the licence.</summary>
[Collection(nameof(Programa))]
public class MercadoPagoTests
{
    const string Terminal = "NEWLAND_N950__N950NCB801293324";

    /// <summary>Clicks the enabled button with that text once it is there; the task ends with its handler.</summary>
    static Task Pulsar(IRenderedComponent<Routes> routes, string texto)
    {
        routes.WaitForAssertion(() => Assert.Contains(routes.FindAll("button:not([disabled])"), b => b.TextContent.Trim() == texto), Espera);
        return routes.FindAll("button:not([disabled])").First(b => b.TextContent.Trim() == texto).ClickAsync();
    }

    [Fact]
    public async Task Se_asigna_la_terminal_el_cobro_se_cancela_y_el_pagado_imprime_su_ticket()
    {
        await using var programa = await Programa.Iniciar();
        await using var impresora = ImpresoraRed.Iniciar(Path.GetTempFileName());
        var (ctx, routes) = await programa.Abrir("/mercado-pago", impresora.Puerto);
        var navegacion = ctx.Services.GetRequiredService<NavigationManager>();

        // The connect link leads to the provider's page; following it (the person in the browser) connects the account.
        await Pulsar(routes, "Conectar cuenta");
        routes.WaitForAssertion(() => Assert.Equal("Continuar en Mercado Pago", routes.Find("a[target=_blank]").TextContent), Espera);
        using (var navegador = new HttpClient())
            (await navegador.GetAsync(routes.Find("a[target=_blank]").GetAttribute("href"))).EnsureSuccessStatusCode();
        await Pulsar(routes, "Actualizar");
        routes.WaitForAssertion(() => Assert.Equal(2, routes.FindAll(".point-fields select").Count), Espera);
        await routes.FindAll(".point-fields select")[0].ChangeAsync(new() { Value = Caja1.ToString() });
        await routes.FindAll(".point-fields select")[1].ChangeAsync(new() { Value = Terminal });
        await Pulsar(routes, "Asignar terminal");
        routes.WaitForAssertion(() => Assert.Contains($"Caja 1 → {Terminal}", routes.Markup), Espera);
        await routes.FindAll(".point-card label input")[0].ChangeAsync(new() { Value = true });
        await Pulsar(routes, "Guardar configuración");

        // At the POS, a card payment on Caja 1 goes to its terminal, and the screen moves to the sale's page.
        programa.Datos.AbrirTurno(programa.Datos.Cajas[0], 0, null, DateTime.UtcNow);
        navegacion.NavigateTo("/");
        await Pulsar(routes, "Continuar turno");
        routes.WaitForElement("#pos-search", Espera);
        await PosTests.Escanear(routes, "7501000000017");
        await Pulsar(routes, "Tarjeta");
        routes.WaitForAssertion(() => Assert.Contains("Enviar a terminal", routes.Find(".ps-charge").TextContent), Espera);
        await PosTests.Cobrar(routes);
        routes.WaitForAssertion(() => Assert.Contains("/mercado-pago/", navegacion.Uri), Espera);
        var venta = programa.Datos.VentasPoint.Single().Ticket;
        await Pulsar(routes, "Cobrar con Mercado Pago");
        routes.WaitForAssertion(() => Assert.Contains($"Esperando pago en terminal · Terminal {Terminal}", routes.Find("p[role=status]").TextContent), Espera);

        // The cancellation waits for the cash confirmation dialog: confirmed, it closes.
        var cancelacion = Pulsar(routes, "Solicitar cancelación");
        await routes.Find(".cash-confirm__confirm").ClickAsync();
        await routes.Find("dialog.cash-confirm").TriggerEventAsync("onclose", EventArgs.Empty);
        await cancelacion;
        routes.WaitForAssertion(() => Assert.Contains("Cancelación solicitada. Espera la confirmación de la terminal.", routes.Markup), Espera);
        await Pulsar(routes, "Consultar estado");
        routes.WaitForAssertion(() => Assert.Contains("Cancelación confirmada", routes.Find("p[role=status]").TextContent), Espera);

        await Pulsar(routes, "Crear nuevo intento de cobro");
        routes.WaitForAssertion(() => Assert.Contains("Esperando pago en terminal", routes.Find("p[role=status]").TextContent), Espera);
        programa.Datos.PagarIntentoPoint((await ctx.Services.GetRequiredService<PosApiClient>().PointAttempts(venta.VentaId))[0].Id);
        await Pulsar(routes, "Consultar estado");
        routes.WaitForAssertion(() => Assert.Contains("Pago confirmado. Venta completada.", routes.Markup), Espera);

        await Pulsar(routes, "Imprimir comprobante");
        await Esperar(() => Impreso(impresora).Contains(venta.Folio));
        Assert.Contains("Refresco de cola 600 ml", Impreso(impresora));
        Assert.Contains("POINT", Impreso(impresora));
    }

    /// <summary>
    /// A charge whose reply was lost waits to be reconciled: no order number, no button; a number the
    /// provider doesn't know is refused; its own number links the attempt again.
    /// </summary>
    [Fact]
    public async Task Un_cobro_sin_respuesta_se_concilia_solo_con_una_order_que_el_proveedor_conoce()
    {
        await using var programa = await Programa.Iniciar();
        var api = await Entrar(programa.Pantalla());
        using (var navegador = new HttpClient())
            (await navegador.GetAsync((await api.PointConnect()).Url)).EnsureSuccessStatusCode();
        await api.PointAssign(Caja1, Terminal);
        // A sale of two sodas that the POS sends to the terminal, as PuntoVentaOperativo does.
        var venta = await api.PointPrepare(new CobrarVentaRequest { CajaId = Caja1, Items = [new() { ProductoId = Refresco, Cantidad = 2 }] });
        var intento = await api.PointCharge(venta.VentaId, Guid.NewGuid());
        programa.Datos.PerderRespuestaPoint(intento.Id);

        var (_, routes) = await programa.Abrir($"/mercado-pago/{venta.VentaId}");
        routes.WaitForAssertion(() => Assert.Contains("Resultado por confirmar. No vuelvas a cobrar.", routes.Find("p[role=status]").TextContent), Espera);
        var conciliar = () => routes.FindAll("button").Single(b => b.TextContent == "Conciliar order");
        Assert.True(conciliar().HasAttribute("disabled"));

        await routes.Find("input[aria-label='Order para conciliación']").ChangeAsync(new() { Value = "ORD0000000000" });
        await conciliar().ClickAsync();
        routes.WaitForAssertion(() => Assert.Equal("Mercado Pago no tiene una order con ese número.", routes.Find("p.error[role=alert]").TextContent), Espera);

        var orden = programa.Datos.IntentosPoint.Single().OrdenProveedor;
        await routes.Find("input[aria-label='Order para conciliación']").ChangeAsync(new() { Value = orden });
        await conciliar().ClickAsync();
        routes.WaitForAssertion(() => Assert.Contains("Esperando pago en terminal", routes.Find("p[role=status]").TextContent), Espera);
        Assert.Contains($"Order: {orden}", routes.Markup);
    }
}
