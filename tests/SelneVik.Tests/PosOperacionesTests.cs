using SelneVik.Contracts;
using SelneVik.Desktop.Services;
using SelneVik.Shared.Dto;
using static SelneVik.Tests.PosTests;

namespace SelneVik.Tests;

/// <summary>The POS's operations beside the plain sale, on register 1 of the shop with its shift open.</summary>
[Collection(nameof(Programa))]
public class PosOperacionesTests
{
    /// <summary>The sale taken back is charged in a combined payment: each amount typed goes to its own form of payment.</summary>
    [Fact]
    public async Task Pone_una_venta_en_espera_y_la_retoma_para_cobrarla_en_pago_combinado()
    {
        await using var programa = await Programa.Iniciar();
        var ctx = await Tienda(programa);
        var app = Turno(ctx);
        await Escanear(app, "7501000000024");
        app.WaitForAssertion(() => app.Find("[aria-label='Cantidad de Agua natural 1 L']").Change("3"));
        await Tocar(app, "Poner en espera");
        await app.InvokeAsync(() => app.Find(".pos-espera-modal input").Change("Ana · transferencia"));
        await Tocar(app, "Guardar y continuar");
        app.WaitForAssertion(() => Assert.Contains("Escanea un código o toca un producto.", app.Find(".ps-lines").TextContent));
        var local = ctx.Services.GetRequiredService<IOperacionPuntoVenta>();
        Assert.Equal("Ana · transferencia", Assert.Single(local.CuentasEnEspera).Referencia);

        await Tocar(app, "Recuperar");
        app.WaitForAssertion(() => Assert.Equal("3", app.Find("[aria-label='Cantidad de Agua natural 1 L']").GetAttribute("value")));
        await Tocar(app, "Combinado");
        app.WaitForAssertion(() => app.Find("[aria-label='Importe en Efectivo']").Input("40"));
        await app.InvokeAsync(() => app.Find("[aria-label='Importe en Tarjeta']").Input("8.72"));
        await Cobrar(app);
        Confirmada(app);
        Assert.Empty(local.CuentasEnEspera);
        var datos = programa.Datos;
        lock (datos)
        {
            Assert.Equal(33m, datos.Existencias.Single(e => e.ProductoId == Agua).Cantidad);
            Assert.Equal(["EFECTIVO 40", "TARJETA 8.72"], Assert.Single(datos.VentasPos).Ticket.Pagos.Select(p => $"{p.Forma} {p.Monto:0.##}"));
        }
    }

    /// <summary>
    /// The discount is authorised on the spot by the register's shift code: a wrong code is refused,
    /// the right one lets the sale be charged online with the discount. The next sale's discount asked
    /// for remotely is not charged while it is still pending.
    /// </summary>
    [Fact]
    public async Task Autoriza_un_descuento_con_el_codigo_del_turno_y_el_remoto_pendiente_no_se_cobra()
    {
        await using var programa = await Programa.Iniciar();
        var datos = programa.Datos;
        var app = Turno(await Tienda(programa));
        string codigo;
        lock (datos) codigo = datos.TurnoAbierto(datos.Cajas[0].Id)!.CodigoAutorizacion;
        await Descuento(app);
        await app.InvokeAsync(() => app.Find("input[autocomplete='one-time-code']").Change("000000")); // shift codes run from 100000 to 999999
        await Tocar(app, "Autorizar en sitio");
        app.WaitForAssertion(() => Assert.Contains("El código del turno no es válido.", app.Find(".pos-adjustment-modal [role=alert]").TextContent));

        await app.InvokeAsync(() => app.Find("input[autocomplete='one-time-code']").Change(codigo));
        await Tocar(app, "Autorizar en sitio");
        app.WaitForAssertion(() => Assert.Empty(app.FindAll(".pos-adjustment-modal"))); // closed once the code is accepted
        Boton(app, "Descuento / cortesía −$5.00");
        await Cobrar(app);
        Confirmada(app);
        lock (datos)
        {
            var venta = Assert.Single(datos.VentasPos);
            Assert.Equal((5m, 17.40m), (venta.Ticket.Descuento, venta.Ticket.Total));
            Assert.Equal(venta.Id, Assert.Single(datos.AutorizacionesAjuste).VentaId);
        }

        await Tocar(app, "Nueva venta");
        await Descuento(app);
        await Tocar(app, "Remota");
        await Tocar(app, "Enviar solicitud remota");
        await Tocar(app, "Listo");
        await Cobrar(app);
        app.WaitForAssertion(() => Assert.Contains("La aprobación remota sigue pendiente.", app.Markup));
        lock (datos) Assert.Equal(("PENDIENTE", 1), (datos.AutorizacionesAjuste[1].Estado, datos.VentasPos.Count));
    }

    [Fact]
    public async Task Cancela_una_venta_sincronizada_y_su_existencia_vuelve()
    {
        await using var programa = await Programa.Iniciar();
        var datos = programa.Datos;
        var app = Turno(await Tienda(programa));
        await Escanear(app, "7501000000017");
        app.WaitForElement(".ps-charge");
        await Cobrar(app);
        Confirmada(app);
        lock (datos) Assert.Equal(47m, datos.Existencias.Single(e => e.ProductoId == Refresco).Cantidad);
        await app.InvokeAsync(() => app.Find("[aria-label='Correo del cliente']").Change("cliente@correo.test"));
        await Tocar(app, "Enviar por correo");
        app.WaitForAssertion(() => Assert.Contains("Ticket enviado a cliente@correo.test.", app.Markup));

        await Tocar(app, "Cancelar venta");
        app.WaitForElement("#pos-search");
        lock (datos)
        {
            Assert.Equal("C1-000001", Assert.Single(datos.CorreosTicket).Ticket.Folio);
            Assert.True(Assert.Single(datos.VentasPos).Cancelada);
            Assert.Empty(datos.TurnoAbierto(datos.Cajas[0].Id)!.Ventas);
            Assert.Equal(48m, datos.Existencias.Single(e => e.ProductoId == Refresco).Cantidad);
        }
    }

    [Fact]
    public async Task Confirma_y_cobra_un_pedido_para_recoger()
    {
        await using var programa = await Programa.Iniciar();
        var datos = programa.Datos;
        var app = Turno(await Tienda(programa));
        await Tocar(app, "Confirmar pedido");
        await Tocar(app, "Cargar a la venta");
        app.WaitForAssertion(() => Assert.Contains("Pedido para recoger · Folio R-0001", app.Markup));
        await Cobrar(app);
        Confirmada(app);
        lock (datos)
        {
            Assert.Equal(("ENTREGADO", 119.48m), (datos.PedidosRecoger[0].Estado, Assert.Single(datos.VentasPos).Ticket.Total));
            Assert.Equal((34m, 39m), (datos.Existencias.Single(e => e.ProductoId == Agua).Cantidad, datos.Existencias.Single(e => e.ProductoId == Tacos).Cantidad));
        }
    }

    /// <summary>
    /// A credit sale (the seeded company sells on credit) needs its customer; with one chosen, the
    /// sale reaches the API and uses the customer's available credit.
    /// </summary>
    [Fact]
    public async Task Vende_a_credito_al_cliente_elegido_y_sin_cliente_la_rechaza()
    {
        await using var programa = await Programa.Iniciar();
        var datos = programa.Datos;
        var ctx = await Tienda(programa);
        var app = Turno(ctx);
        var local = ctx.Services.GetRequiredService<IOperacionPuntoVenta>();
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => local.Cobrar(new CobrarVentaRequest
        {
            CajaId = local.Snapshot.CajaId, ClaveIdempotencia = Guid.NewGuid().ToString(),
            Items = [new() { ProductoId = Refresco, PrecioUnitario = 20m }], Pagos = [new() { Forma = "CREDITO" }]
        }));
        Assert.Equal("Selecciona el cliente de la venta a crédito.", error.Message);

        await Escanear(app, "7501000000017");
        await Tocar(app, "Crédito");
        app.WaitForAssertion(() => app.Find("[aria-labelledby='pos-credito-title'] select").Change("31000000-0000-0000-0000-000000000001"));
        await Tocar(app, "Registrar venta a crédito");
        Confirmada(app);
        Assert.DoesNotContain("Actualiza el catálogo de caja", app.Markup);
        lock (datos)
        {
            Assert.Equal("Ramiro Ruiz", Assert.Single(datos.VentasPos).Ticket.Cliente);
            Assert.Equal(976.80m, datos.Contactos["clientes"][0].CreditoDisponible);
        }
    }

    /// <summary>
    /// The online payment leads to the checkout address of the payment stand-in, which stays pending:
    /// no sale is recorded. In the phone POS mode, whose guard on leaving keeps a sale from being left
    /// behind, the way out of the app to the checkout passes.
    /// </summary>
    [Fact]
    public async Task El_pago_en_linea_lleva_a_un_checkout_que_queda_pendiente()
    {
        await using var programa = await Programa.Iniciar();
        var datos = programa.Datos;
        var ctx = await Tienda(programa);
        // The company's Mercado Pago account, connected on the provider's page, with its online checkout on.
        using var navegador = new HttpClient();
        (await navegador.GetAsync((await ctx.Services.GetRequiredService<PosApiClient>().PointConnect()).Url)).EnsureSuccessStatusCode();
        lock (datos) datos.MercadoPago.CheckoutActivo = true;
        ctx.Services.GetRequiredService<ModoVisualizacionService>().Cambiar(ModoVisualizacion.MovilPos);
        var app = Turno(ctx);
        await Escanear(app, "7501000000017");
        app.WaitForAssertion(() => app.Find("select[aria-label='Cobro en línea']").Change("CHECKOUT"));
        await Cobrar(app);
        var navegacion = ctx.Services.GetRequiredService<NavigationManager>();
        app.WaitForAssertion(() => Assert.Contains("/mercadopago/checkout/", navegacion.Uri));
        Assert.Contains("Pago pendiente", await navegador.GetStringAsync(navegacion.Uri));
        lock (datos) Assert.Equal(("PENDIENTE", 23.20m, 0), (Assert.Single(datos.CheckoutsVenta).Estado, datos.CheckoutsVenta[0].Total, datos.VentasPos.Count));
    }

    /// <summary>A soda scanned and its discount of 5 asked for, with its reason.</summary>
    static async Task Descuento(IRenderedComponent<Routes> app)
    {
        await Escanear(app, "7501000000017");
        await Tocar(app, "Descuento / cortesía");
        app.WaitForAssertion(() => app.Find(".pos-adjustment-fields input[type=number]").Input("5"));
        await app.InvokeAsync(() => app.Find(".pos-adjustment-fields input[maxlength='300']").Change("Cliente frecuente"));
    }
}
