using SelneVik.Contracts;
using SelneVik.Dispositivos;
using SelneVik.Shared.Components;

namespace SelneVik.Tests;

[Collection(nameof(Programa))]
public class RestauranteTests
{
    /// <summary>
    /// The desktop restaurant through the program's own wiring: a table opened for 2, tacos with an
    /// extra and enchiladas sent to the kitchen (each zone's ticket printed), charged in cash (the
    /// ticket printed); the table is free again, the sale is in the server and the stock went down.
    /// </summary>
    [Fact]
    public async Task Una_mesa_se_abre_se_envia_a_cocina_y_se_cobra_en_efectivo()
    {
        await using var programa = await Programa.Iniciar();
        await using var impresora = ImpresoraRed.Iniciar(Path.GetTempFileName());
        var datos = programa.Datos;
        datos.AbrirTurno(datos.Cajas[0], 0, null, DateTime.UtcNow); // a register whose shift was opened earlier
        var (_, pantalla) = await programa.Abrir("/restaurante", impresora.Puerto);

        Pulsar(pantalla, "Mesa 1", Espera);
        Pulsar(pantalla, "Quitar una persona");
        Pulsar(pantalla, "Quitar una persona");
        pantalla.WaitForAssertion(() => Assert.Equal("2", pantalla.Find(".selector-cubiertos output").TextContent));
        Pulsar(pantalla, "Abrir mesa");
        Pulsar(pantalla, "Tacos al pastor (3)");
        Pulsar(pantalla, "Queso extra", opcion: true);
        Pulsar(pantalla, "Agregar");
        pantalla.WaitForAssertion(() => Assert.Contains("$100.92", pantalla.Find(".restaurant-lines").TextContent));
        Pulsar(pantalla, "Todos");
        Pulsar(pantalla, "Enchiladas verdes");
        pantalla.WaitForAssertion(() => Assert.Contains("Enchiladas verdes", pantalla.Find(".restaurant-lines").TextContent));
        // 75 + 12 and 95 at 16%: 100.92 + 110.20, of which 29.12 is VAT.
        pantalla.WaitForAssertion(() => Assert.Matches(@"Subtotal\s*\$182\.00\s*IVA 16%\s*\$29\.12\s*Total\s*\$211\.12", pantalla.Find(".restaurant-totals").TextContent));
        Pulsar(pantalla, "Enviar a cocina");
        await Esperar(() => Impreso(impresora) is var texto && texto.Contains("Zona: Parrilla") && texto.Contains("Zona: Cocina caliente"));
        Pulsar(pantalla, "Cobrar");
        pantalla.WaitForAssertion(() => pantalla.Find(".restaurant-checkout input[inputmode=decimal]:not([aria-label])").Change("300"));
        pantalla.WaitForAssertion(() => Assert.Contains("$88.88", pantalla.Find(".restaurant-checkout").TextContent));
        Pulsar(pantalla, "Cobrar $211.12");
        Pulsar(pantalla, "Imprimir ticket", Espera);
        await Esperar(() => Impreso(impresora).Contains("C1-000001"));

        lock (datos)
        {
            Assert.Equal("LIBRE", datos.Mesa(datos.Mesas.Single(m => m.Nombre == "Mesa 1")).Estado);
            var venta = Assert.Single(datos.VentasPos).Ticket;
            Assert.Equal((211.12m, 88.88m), (venta.Total, venta.Cambio));
            Assert.Equal(39, datos.Existencias.Single(e => e.ProductoId == Tacos).Cantidad);
        }
        pantalla.WaitForAssertion(() => Assert.Contains("Libre", pantalla.FindAll(".classic-table-card").First(b => b.TextContent.Contains("Mesa 1")).TextContent));
    }

    /// <summary>
    /// Prepared for local work, the restaurant serves a table on the device alone (opened, sent to the
    /// kitchen, charged); the server learns of it only when the pending accounts are sent.
    /// </summary>
    [Fact]
    public async Task Sin_conexion_la_mesa_se_cobra_en_el_equipo_y_se_envia_despues()
    {
        await using var programa = await Programa.Iniciar();
        var datos = programa.Datos;
        var ctx = programa.Pantalla();
        var preparar = await PrepararSinConexion(ctx, datos);
        preparar.FindAll("button").Single(b => b.TextContent == "Continuar sin conexión").Click();
        var pantalla = ctx.Render<Routes>();

        pantalla.WaitForAssertion(() => Assert.Contains("Sin conexión: trabajas con la copia de este equipo.", pantalla.Markup), Espera);
        Servir(pantalla);
        lock (datos) Assert.Empty(datos.VentasPos);

        Pulsar(pantalla, "Enviar pendientes");
        await Esperar(() => { lock (datos) return datos.VentasPos.Count == 1; });
        lock (datos)
        {
            Assert.Equal(110.20m, datos.VentasPos[0].Ticket.Total);
            Assert.Equal("LIBRE", datos.Mesa(datos.Mesas.Single(m => m.Nombre == "Mesa 2")).Estado);
            Assert.Equal(29, datos.Existencias.Single(e => e.ProductoId == Enchiladas).Cantidad);
        }
    }

    /// <summary>A table opened on another device shows as taken here at once, through the branch's hub.</summary>
    [Fact]
    public async Task Una_mesa_abierta_en_otro_equipo_se_ve_ocupada_al_momento()
    {
        await using var programa = await Programa.Iniciar();
        var (_, pantalla) = await programa.Abrir("/restaurante");
        pantalla.WaitForAssertion(() => Assert.Contains("Libres (3)", pantalla.Markup), Espera);
        // The screen joins its branch's group right after its first load.
        await Task.Delay(500);

        var api = await Entrar(programa.Pantalla());
        var mesa = programa.Datos.Mesas.Single(m => m.Nombre == "Terraza 1");
        await api.AbrirMesaRestaurante(new AbrirMesaRequest(mesa.SucursalId, mesa.Id, 3));

        pantalla.WaitForAssertion(() => Assert.Contains("Ocupadas (1)", pantalla.Markup));
    }

    /// <summary>Mesa 2 opened, enchiladas sent to the kitchen and the account charged, with no ticket printed.</summary>
    internal static void Servir(IRenderedComponent<Routes> pantalla)
    {
        foreach (var boton in new[] { "Mesa 2", "Abrir mesa", "Todos", "Enchiladas verdes", "Enviar a cocina", "Cobrar", "Cobrar $110.20", "No imprimir" })
            Pulsar(pantalla, boton, Espera);
    }

    /// <summary>Signed in with Caja 1's shift open, the branch's restaurant is kept on this device for local work.</summary>
    internal static async Task<IRenderedComponent<RestauranteSinConexionConfiguracion>> PrepararSinConexion(BunitContext ctx, SelneVik.ApiServer.DatosApi datos)
    {
        await Entrar(ctx);
        datos.AbrirTurno(datos.Cajas[0], 0, null, DateTime.UtcNow);
        var preparar = ctx.Render<RestauranteSinConexionConfiguracion>(p => p.Add(x => x.SucursalId, datos.Sucursales[0].Id));
        preparar.Find("button").Click();
        preparar.WaitForAssertion(() => Assert.Contains("Restaurante guardado en este equipo", preparar.Markup));
        return preparar;
    }
}
