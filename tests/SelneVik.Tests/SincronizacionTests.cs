using Microsoft.Maui.Networking;
using SelneVik.Contracts;
using SelneVik.Plataforma;
using static SelneVik.Tests.PosTests;
using static SelneVik.Tests.RestauranteTests;

namespace SelneVik.Tests;

[Collection(nameof(Programa))]
public class SincronizacionTests
{
    /// <summary>
    /// With the till prepared and the network down, two sodas are sold at / on the device and the
    /// sync menu counts them pending. Back online, /sincronizacion sends them and the API holds each
    /// once, also when the same sale is sent again.
    /// </summary>
    [Fact]
    public async Task Sin_red_dos_ventas_quedan_pendientes_y_al_volver_se_envian_una_vez()
    {
        await using var programa = await Programa.Iniciar();
        var datos = programa.Datos;
        var ctx = await Tienda(programa);
        var app = Turno(ctx);

        Esenciales.Red = NetworkAccess.None;
        for (var i = 0; i < 2; i++)
        {
            await Vender(app, "50");
            app.WaitForAssertion(() => Assert.Contains("guardada en este equipo", app.Find(".ps-done").TextContent));
            Pulsar(app, "Nueva venta");
        }
        app.WaitForAssertion(() => Assert.Equal("2 operaciones pendientes", app.Find(".sync-badge").GetAttribute("aria-label")));
        await app.InvokeAsync(() => app.Find(".sync-toggle").Click());
        Assert.Matches(@"Operación local[\s\S]*Sin conexión hasta[\s\S]*2 ventas por enviar · \D?46\.40", app.Find("#pos-sync-details").TextContent);
        Assert.Empty(datos.VentasPos);

        Esenciales.Red = NetworkAccess.Internet;
        Ir(app, "/sincronizacion");
        Pulsar(app, "Sincronizar pendientes");
        app.WaitForAssertion(() => Assert.Equal(2, app.FindAll("td").Count(td => td.TextContent == "SINCRONIZADA")));
        var local = ctx.Services.GetRequiredService<IOperacionPuntoVenta>();
        await ctx.Services.GetRequiredService<PosApiClient>().SincronizarLocal(local.Ventas[0].Venta);
        lock (datos) Assert.Equal(local.Ventas.Select(v => v.Venta.Id).Order(), datos.VentasPos.Select(v => v.Id).Order());
    }

    /// <summary>
    /// A table served and charged with the network down is found nowhere online by
    /// /sincronizacion/restaurante once the network is back, and is uploaded from there: the sale
    /// reaches the API and the table is free.
    /// </summary>
    [Fact]
    public async Task Una_cuenta_cobrada_sin_red_se_coteja_y_se_sube()
    {
        await using var programa = await Programa.Iniciar();
        var datos = programa.Datos;
        var ctx = programa.Pantalla();
        await PrepararSinConexion(ctx, datos);

        Esenciales.Red = NetworkAccess.None;
        var app = ctx.Render<Routes>();
        Servir(app);
        Ir(app, "/sincronizacion/restaurante");
        app.WaitForAssertion(() => Assert.Contains("1 pendiente", app.Find(".reconcile-count").TextContent));

        Esenciales.Red = NetworkAccess.Internet;
        Pulsar(app, "Revisar cuenta");
        app.WaitForAssertion(() => Assert.Contains("No hay en línea una cuenta ni un ticket que le correspondan.", app.Markup));
        Pulsar(app, "No existe en línea · subir cuenta");
        app.WaitForAssertion(() => Assert.Contains("La cuenta local se subió correctamente", app.Markup));
        Assert.Contains("0 pendientes", app.Find(".reconcile-count").TextContent);
        lock (datos)
        {
            Assert.Equal(110.20m, Assert.Single(datos.VentasPos).Ticket.Total);
            Assert.Equal("LIBRE", datos.Mesa(datos.Mesas.Single(m => m.Nombre == "Mesa 2")).Estado);
        }
    }

    /// <summary>
    /// A table's account kept on the device and charged there offline, while another till had
    /// already charged it online: /sincronizacion/restaurante finds the online ticket for the same
    /// amount and relates the two, so the device's sale takes that ticket and the API holds one sale.
    /// A second table charged offline whose upload fails meanwhile is not offered that ticket.
    /// </summary>
    [Fact]
    public async Task Una_cuenta_cobrada_tambien_en_linea_se_relaciona_con_su_ticket()
    {
        await using var programa = await Programa.Iniciar();
        var datos = programa.Datos;
        var otra = programa.Pantalla();
        var caja = await Entrar(otra, "cajero@selnevik.test", "Cajero#2026pos");
        var (sucursal, mesa) = (datos.Sucursales[0].Id, datos.Mesas.Single(m => m.Nombre == "Mesa 2").Id);
        var cuenta = (await caja.AbrirMesaRestaurante(new AbrirMesaRequest(sucursal, mesa, 2)))!;
        await caja.AgregarProductosComanda(cuenta.Id, sucursal, [new(Enchiladas, 1, null)]);
        await caja.EnviarComandaACocina(cuenta.Id, sucursal);
        var ctx = programa.Pantalla();
        await PrepararSinConexion(ctx, datos);
        await caja.CobrarComanda(cuenta.Id, sucursal, new CobrarComandaRequest(datos.Cajas[0].Id, [new("EFECTIVO", 110.20m, 110.20m)]));

        Esenciales.Red = NetworkAccess.None;
        var app = ctx.Render<Routes>();
        Pulsar(app, "Mesa 2", Espera);
        Pulsar(app, "Cobrar");
        app.WaitForAssertion(() => app.Find(".restaurant-checkout input[inputmode=decimal]:not([aria-label])").Change("110.20"));
        Pulsar(app, "Cobrar $110.20");
        Pulsar(app, "No imprimir", Espera);
        foreach (var boton in new[] { "Mesa 1", "Abrir mesa", "Todos", "Enchiladas verdes", "Enviar a cocina", "Cobrar", "Cobrar $110.20", "No imprimir" })
            Pulsar(app, boton, Espera);
        Ir(app, "/sincronizacion/restaurante");
        Esenciales.Red = NetworkAccess.Internet;
        void Fila(string mesa, string boton) => app.WaitForAssertion(() => app.FindAll("tbody tr")
            .Single(f => f.QuerySelector("strong")?.TextContent == mesa).QuerySelectorAll("button").Single(b => b.TextContent.StartsWith(boton)).Click());
        Fila("Mesa 2", "Revisar cuenta");
        app.WaitForAssertion(() => Assert.Contains("Confirmar relación con C1-000001", app.Markup));
        // Mesa 1's upload fails: Mesa 2's answer does not stay offered for it.
        Esenciales.Red = NetworkAccess.None;
        Fila("Mesa 1", "No existe en línea · subir");
        app.WaitForAssertion(() => Assert.DoesNotContain("Confirmar relación", app.Markup));
        Esenciales.Red = NetworkAccess.Internet;
        Fila("Mesa 2", "Revisar cuenta");
        Pulsar(app, "Confirmar relación con C1-000001");
        app.WaitForAssertion(() => Assert.Contains("Cuenta resuelta con el ticket C1-000001.", app.Markup));
        Assert.Equal("C1-000001", ctx.Services.GetRequiredService<IOperacionPuntoVenta>().Ventas.Single(v => v.Central is not null).Central?.Folio);
        lock (datos) Assert.Single(datos.VentasPos);
    }

    /// <summary>
    /// The permit never outlasts the licence: on a till prepared while the company is paid for a few
    /// more seconds, a sale made offline in time is kept, and one made once that end has passed is
    /// refused with the device's message (the screen asks to renew the shift, the sync menu says the
    /// permit expired). The device's offline sign-in (what Entrar falls back to when the server can't
    /// be reached) opens with the right password in time, and with none once the permit has ended.
    /// Signed in again with the licence lapsed, only billing and /sincronizacion show, and the sale
    /// made in time is still sent from there.
    /// </summary>
    [Fact]
    public async Task Pasado_el_fin_del_permiso_la_venta_sin_red_se_rechaza_y_la_previa_se_envia()
    {
        await using var programa = await Programa.Iniciar();
        var datos = programa.Datos;
        datos.MarcarPagada(TimeSpan.FromSeconds(9));
        var ctx = await Tienda(programa);
        var app = Turno(ctx);
        var local = ctx.Services.GetRequiredService<IOperacionPuntoVenta>();
        var acceso = ctx.Services.GetRequiredService<ILocalAccess>();
        Esenciales.Red = NetworkAccess.None;
        await Vender(app, "50");
        Pulsar(app, "Nueva venta");
        Assert.NotNull(await acceso.Entrar(Admin, AdminPassword));
        Assert.Null(await acceso.Entrar(Admin, "otra"));

        await Esperar(() => DateTime.UtcNow >= local.Snapshot.Hasta);
        Assert.Null(await acceso.Entrar(Admin, AdminPassword));
        await Vender(app, "50");
        app.WaitForAssertion(() => Assert.Contains("La autorización local venció o la fecha del equipo cambió. Conecta el POS para preparar nuevamente el turno.", app.Markup));
        Assert.Contains("Turno por renovar", app.Markup);
        Assert.Single(local.Ventas);
        await app.InvokeAsync(() => app.Find(".sync-toggle").Click());
        Assert.Contains("Permiso local vencido", app.Find("#pos-sync-details").TextContent);

        Esenciales.Red = NetworkAccess.Internet;
        await ctx.Services.GetRequiredService<PosApiClient>().Salir();
        await Entrar(ctx);
        app.WaitForAssertion(() => Assert.Contains("Puedes enviar las ventas realizadas dentro de tu permiso local previo", app.Markup));
        Pulsar(app, "Sincronizar pendientes");
        app.WaitForAssertion(() => { lock (datos) Assert.Equal(local.Ventas[0].Venta.Id, Assert.Single(datos.VentasPos).Id); });
    }
}
