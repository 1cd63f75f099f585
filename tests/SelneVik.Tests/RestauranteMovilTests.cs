namespace SelneVik.Tests;

[Collection(nameof(Programa))]
public class RestauranteMovilTests
{
    /// <summary>
    /// Switched to the phone mode from the screen's own selector, a table chosen but not opened takes no
    /// products; opened, a soda and enchiladas go into the draft on the device, and the reviewed order
    /// is saved on the account and sent to the kitchen.
    /// </summary>
    [Fact]
    public async Task En_el_telefono_una_mesa_sin_abrir_no_toma_productos_y_abierta_su_pedido_se_envia()
    {
        await using var programa = await Programa.Iniciar();
        var datos = programa.Datos;
        var (_, pantalla) = await programa.Abrir("/restaurante");
        await Modo(pantalla, "Móvil", ".restaurante-movil");

        Pulsar(pantalla, "Mesa 1", Espera);
        Pulsar(pantalla, "Productos");
        Pulsar(pantalla, "Todos");
        Pulsar(pantalla, "Enchiladas verdes");
        pantalla.WaitForAssertion(() => Assert.Contains("Primero abre una mesa, una cuenta por persona o inicia un pedido para llevar.", pantalla.Find(".restaurant-alert.error").TextContent));
        Assert.Empty(datos.Comandas);
        Pulsar(pantalla, "Mesas");
        Pulsar(pantalla, "Mesa 1");
        Pulsar(pantalla, "Abrir mesa");
        Pulsar(pantalla, "Todos");
        Pulsar(pantalla, "Refresco de cola 600 ml");
        Pulsar(pantalla, "Enchiladas verdes");
        pantalla.WaitForAssertion(() => Assert.Equal(2, pantalla.FindAll(".mobile-draft li").Count));
        lock (datos) Assert.Empty(datos.Comandas.Single().Cuenta.Lineas);
        Pulsar(pantalla, "Revisar pedido");
        Pulsar(pantalla, "Confirmar y enviar a cocina");

        await Esperar(() => { lock (datos) return datos.Comandas.Single().Cuenta.Lineas.Select(l => $"{l.Producto}:{l.Estado}").Order()
            .SequenceEqual(["Enchiladas verdes:ENVIADO", "Refresco de cola 600 ml:PENDIENTE"]); });
    }

    /// <summary>A second save tapped while the first still runs posts nothing: the account holds the draft once.</summary>
    [Fact]
    public async Task En_el_telefono_un_segundo_guardado_durante_el_primero_no_se_envia()
    {
        await using var programa = await Programa.Iniciar();
        var datos = programa.Datos;
        var (_, pantalla) = await programa.Abrir("/restaurante");
        await Modo(pantalla, "Móvil", ".restaurante-movil");
        Pulsar(pantalla, "Mesa 1", Espera);
        Pulsar(pantalla, "Abrir mesa");
        Pulsar(pantalla, "Todos");
        Pulsar(pantalla, "Enchiladas verdes");
        pantalla.WaitForAssertion(() => Assert.Single(pantalla.FindAll(".mobile-draft li")));

        var restaurante = pantalla.FindComponent<SelneVik.Shared.Components.RestauranteOperativo>().Instance;
        var (primero, segundo) = await pantalla.InvokeAsync(() => (restaurante.GuardarBorradorMovil(), restaurante.GuardarBorradorMovil()));
        Assert.False(await segundo);
        Assert.True(await primero);
        lock (datos) Assert.Equal("Enchiladas verdes", datos.Comandas.Single().Cuenta.Lineas.Single().Producto);
    }

    /// <summary>On the tablet, a table is opened, enchiladas are added to its account and sent to the kitchen.</summary>
    [Fact]
    public async Task En_la_tablet_se_agrega_un_producto_a_la_cuenta_y_se_envia()
    {
        await using var programa = await Programa.Iniciar();
        var datos = programa.Datos;
        var (_, pantalla) = await programa.Abrir("/restaurante");
        await Modo(pantalla, "Tablet", ".restaurante-tablet");

        Pulsar(pantalla, "Mesa 2", Espera);
        pantalla.WaitForAssertion(() => pantalla.FindAll("button.tablet-primary").Single(b => b.TextContent == "Abrir mesa").Click());
        Pulsar(pantalla, "Todos");
        Pulsar(pantalla, "Enchiladas verdes");
        Pulsar(pantalla, "Enviar a cocina (1)", Espera);

        await Esperar(() => { lock (datos) return datos.Comandas.SingleOrDefault()?.Cuenta.Lineas.Select(l => $"{l.Producto}:{l.Estado}").SequenceEqual(["Enchiladas verdes:ENVIADO"]) == true; });
    }

    /// <summary>
    /// Chooses the mode in the screen's own selector and waits for the screen to show it; the selector
    /// offers the modes only when the screen was not busy as it opened, so it is opened until one is chosen.
    /// </summary>
    static async Task Modo(IRenderedComponent<Routes> pantalla, string modo, string vista)
    {
        for (var i = 0; i < 20 && pantalla.FindAll(vista).Count == 0; i++)
        {
            Pulsar(pantalla, "Cambiar modo", Espera);
            await pantalla.InvokeAsync(() => pantalla.FindAll(".mobile-mode-option:not([disabled])").FirstOrDefault(b => b.QuerySelector("strong")?.TextContent == modo)?.Click());
            await Task.Delay(250);
        }
        pantalla.WaitForElement(vista);
        await Task.Delay(500);
    }
}
