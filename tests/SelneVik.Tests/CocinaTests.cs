using System.Text.RegularExpressions;
using SelneVik.ApiServer;
using SelneVik.Contracts;
using SelneVik.Dispositivos;

namespace SelneVik.Tests;

[Collection(nameof(Programa))]
public class CocinaTests
{
    /// <summary>
    /// With kitchen tracking and kitchen QR codes on for the branch, tacos and enchiladas sent to the
    /// kitchen show on the display; the tacos are marked ready, then delivered from the deliveries
    /// tab; the QR printed on the enchiladas' ticket, scanned on the display, marks them ready; a code
    /// of no kitchen order is refused.
    /// </summary>
    [Fact]
    public async Task Una_orden_de_cocina_se_marca_lista_se_entrega_y_su_qr_la_marca_lista()
    {
        await using var programa = await Programa.Iniciar();
        await using var impresora = ImpresoraRed.Iniciar(Path.GetTempFileName());
        var datos = programa.Datos;
        SeguimientoYQr(datos);
        var (_, pantalla) = await programa.Abrir("/restaurante", impresora.Puerto);

        Pulsar(pantalla, "Mesa 1", Espera);
        Pulsar(pantalla, "Abrir mesa");
        Pulsar(pantalla, "Tacos al pastor (3)");
        Pulsar(pantalla, "Agregar");
        Pulsar(pantalla, "Todos");
        Pulsar(pantalla, "Enchiladas verdes");
        pantalla.WaitForAssertion(() => Assert.Contains("Enchiladas verdes", pantalla.Find(".restaurant-lines").TextContent));
        Pulsar(pantalla, "Enviar a cocina");
        var ticket = new Regex(@"Enchiladas verdes.*?(https://[^?]+\?orden=[0-9A-F]+)", RegexOptions.Singleline);
        await Esperar(() => ticket.IsMatch(Impreso(impresora)));
        var qr = ticket.Match(Impreso(impresora)).Groups[1].Value;

        Pulsar(pantalla, "Cocina");
        pantalla.WaitForAssertion(() => pantalla.FindAll(".kds-board li").Single(l => l.TextContent.Contains("Tacos al pastor")).QuerySelector("button")!.Click());
        Pulsar(pantalla, "Entregas");
        pantalla.WaitForAssertion(() => Assert.Contains("Tacos al pastor", pantalla.Find(".kitchen-list").TextContent));
        Pulsar(pantalla, "Entregado");
        pantalla.WaitForAssertion(() => Assert.Contains("No hay productos listos para entregar.", pantalla.Markup));
        Assert.Equal("ENTREGADO", Linea("Tacos al pastor (3)").Estado);

        Pulsar(pantalla, "Cocina");
        Escanear(qr);
        pantalla.WaitForAssertion(() => Assert.Contains("Listo por QR: 1 × Enchiladas verdes.", pantalla.Markup));
        Assert.Equal("LISTO", Linea("Enchiladas verdes").Estado);
        Escanear("https://ejemplo.test/menu?orden=1");
        pantalla.WaitForAssertion(() => Assert.Contains("El código no corresponde a una orden de cocina.", pantalla.Find(".restaurant-alert.error").TextContent));

        ComandaLineaDto Linea(string producto)
        {
            lock (datos) return datos.Comandas.Single().Cuenta.Lineas.Single(l => l.Producto == producto);
        }
        // A reading is taken once the previous one has finished (the button leaves "Leyendo…").
        void Escanear(string lectura) => pantalla.WaitForAssertion(() =>
        {
            Assert.False(pantalla.Find(".kds-scan button").HasAttribute("disabled"));
            pantalla.Find(".kds-scan input").Input(lectura);
            pantalla.Find(".kds-scan").Submit();
        });
    }

    /// <summary>The kitchen QR opened at /restaurante/cocina-escanear marks its line ready; a second reading says it already was.</summary>
    [Fact]
    public async Task El_lector_de_cocina_marca_lista_la_orden_de_su_qr()
    {
        await using var programa = await Programa.Iniciar();
        var datos = programa.Datos;
        var sucursal = SeguimientoYQr(datos);
        var ctx = programa.Pantalla();
        var api = await Entrar(ctx);
        var cuenta = (await api.AbrirMesaRestaurante(new AbrirMesaRequest(sucursal, datos.Mesas[0].Id, 2)))!;
        cuenta = (await api.AgregarProductosComanda(cuenta.Id, sucursal, [new(Enchiladas, 2, null)]))!;
        await api.EnviarComandaACocina(cuenta.Id, sucursal);
        var qr = (await api.CrearCocinaQr(sucursal, cuenta.Id, cuenta.Lineas[0].Id))!.Url;

        ctx.Services.GetRequiredService<NavigationManager>().NavigateTo(qr[qr.IndexOf("/restaurante")..]);
        var pantalla = ctx.Render<Routes>();
        pantalla.WaitForAssertion(() => Assert.Contains("ORDEN LISTA · 2 × Enchiladas verdes", pantalla.Find("[role=status]").TextContent));
        lock (datos) Assert.Equal("LISTO", datos.Comandas.Single().Cuenta.Lineas.Single().Estado);
        pantalla.Find("input").Input(qr);
        pantalla.Find("form").Submit();
        pantalla.WaitForAssertion(() => Assert.Contains("Ya estaba lista · 2 × Enchiladas verdes", pantalla.Find("[role=status]").TextContent));
    }

    /// <summary>Kitchen tracking and kitchen QR codes on for the branch, as its restaurant set-up saves them.</summary>
    static Guid SeguimientoYQr(DatosApi datos)
    {
        var sucursal = datos.Sucursales[0].Id;
        datos.SeguimientoCocina[sucursal] = datos.SeguimientoCocina[sucursal] with { Habilitado = true };
        datos.CocinaQr[sucursal] = new CocinaQrConfig(true);
        return sucursal;
    }
}
