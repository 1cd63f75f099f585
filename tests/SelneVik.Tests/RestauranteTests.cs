using System.Text;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using SelneVik.Contracts;
using SelneVik.Desktop.Components;
using SelneVik.Dispositivos;
using SelneVik.Shared.Components;
using SelneVik.Shared.Printing;

namespace SelneVik.Tests;

[Collection(nameof(Programa))]
public class RestauranteTests
{
    const string Mesa1 = "21000000-0000-0000-0000-000000000001";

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
        var datos = programa.Servidor.Datos;
        using var ctx = programa.Pantalla();
        datos.AbrirTurno(datos.Cajas[0], 0, null, DateTime.UtcNow); // a register whose shift was opened earlier
        var pantalla = await Restaurante(ctx, impresora.Puerto);

        Pulsar(pantalla, "Mesa 1", TimeSpan.FromSeconds(10));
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
        pantalla.WaitForAssertion(() => { var texto = Encoding.Latin1.GetString(impresora.Recibido()); Assert.Contains("Zona: Parrilla", texto); Assert.Contains("Zona: Cocina caliente", texto); }, TimeSpan.FromSeconds(10));
        Pulsar(pantalla, "Cobrar");
        pantalla.WaitForAssertion(() => pantalla.Find(".restaurant-checkout input[inputmode=decimal]:not([aria-label])").Change("300"));
        pantalla.WaitForAssertion(() => Assert.Contains("$88.88", pantalla.Find(".restaurant-checkout").TextContent));
        Pulsar(pantalla, "Cobrar $211.12");
        Pulsar(pantalla, "Imprimir ticket", TimeSpan.FromSeconds(10));
        pantalla.WaitForAssertion(() => Assert.Contains("C1-000001", Encoding.Latin1.GetString(impresora.Recibido())), TimeSpan.FromSeconds(10));

        lock (datos)
        {
            Assert.Equal("LIBRE", datos.Mesa(datos.Mesas.Single(m => m.Id == Guid.Parse(Mesa1))).Estado);
            var venta = Assert.Single(datos.VentasPos).Ticket;
            Assert.Equal(211.12m, venta.Total);
            Assert.Equal(88.88m, venta.Cambio);
            Assert.Equal(39, datos.Existencias.Single(e => e.ProductoId == Guid.Parse("10000000-0000-0000-0000-000000000004")).Cantidad);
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
        var datos = programa.Servidor.Datos;
        using var ctx = programa.Pantalla();
        var preparar = await PrepararSinConexion(ctx, datos);
        preparar.FindAll("button").Single(b => b.TextContent == "Continuar sin conexión").Click();
        var pantalla = ctx.Render<Routes>();

        pantalla.WaitForAssertion(() => Assert.Contains("Sin conexión: trabajas con la copia de este equipo.", pantalla.Markup), TimeSpan.FromSeconds(10));
        Pulsar(pantalla, "Mesa 2", TimeSpan.FromSeconds(10));
        Pulsar(pantalla, "Abrir mesa");
        Pulsar(pantalla, "Todos");
        Pulsar(pantalla, "Enchiladas verdes");
        Pulsar(pantalla, "Enviar a cocina");
        Pulsar(pantalla, "Cobrar");
        Pulsar(pantalla, "Cobrar $110.20");
        Pulsar(pantalla, "No imprimir", TimeSpan.FromSeconds(10));
        lock (datos) Assert.Empty(datos.VentasPos);

        Pulsar(pantalla, "Enviar pendientes");
        pantalla.WaitForAssertion(() => { lock (datos) Assert.Equal(110.20m, Assert.Single(datos.VentasPos).Ticket.Total); }, TimeSpan.FromSeconds(10));
        lock (datos)
        {
            Assert.Equal("LIBRE", datos.Mesa(datos.Mesas.Single(m => m.Nombre == "Mesa 2")).Estado);
            Assert.Equal(29, datos.Existencias.Single(e => e.ProductoId == Guid.Parse("10000000-0000-0000-0000-000000000005")).Cantidad);
        }
    }

    /// <summary>A table opened on another device shows as taken here at once, through the branch's hub.</summary>
    [Fact]
    public async Task Una_mesa_abierta_en_otro_equipo_se_ve_ocupada_al_momento()
    {
        await using var programa = await Programa.Iniciar();
        using var ctx = programa.Pantalla();
        var pantalla = await Restaurante(ctx);
        pantalla.WaitForAssertion(() => Assert.Contains("Libres (3)", pantalla.Markup), TimeSpan.FromSeconds(10));
        // The screen joins its branch's group right after its first load.
        await Task.Delay(500);

        using var otro = programa.Pantalla();
        var api = await Programa.Entrar(otro);
        var mesa = programa.Servidor.Datos.Mesas.Single(m => m.Nombre == "Terraza 1");
        await api.AbrirMesaRestaurante(new AbrirMesaRequest(mesa.SucursalId, mesa.Id, 3));

        pantalla.WaitForAssertion(() => Assert.Contains("Ocupadas (1)", pantalla.Markup), TimeSpan.FromSeconds(5));
    }

    /// <summary>A quantity of zero adds nothing and says why.</summary>
    [Fact]
    public async Task Una_cantidad_de_cero_no_se_agrega()
    {
        await using var programa = await Programa.Iniciar();
        using var ctx = programa.Pantalla();
        var pantalla = await Restaurante(ctx);

        Pulsar(pantalla, "Mesa 2", TimeSpan.FromSeconds(10));
        pantalla.WaitForAssertion(() => pantalla.Find(".product-quantity input").Change("0"));
        Pulsar(pantalla, "Todos");
        Pulsar(pantalla, "Enchiladas verdes");
        pantalla.WaitForAssertion(() => Assert.Contains("Indica una cantidad mayor que cero para agregar el producto.", pantalla.Find(".restaurant-alert.error").TextContent));
        Assert.Empty(programa.Servidor.Datos.Comandas);
    }

    /// <summary>
    /// Signed in, the screen opens on /restaurante (or another route) through the program's router; with a
    /// port, ticket and kitchen print on the network printer there, as the printer settings save it.
    /// </summary>
    internal static async Task<IRenderedComponent<Routes>> Restaurante(BunitContext ctx, int? puerto = null, string ruta = "/restaurante")
    {
        await Programa.Entrar(ctx);
        if (puerto is { } p)
            await ctx.Services.GetRequiredService<IImpresionPos>().GuardarConfiguracion(new ConfiguracionImpresionPos
            {
                ImpresoraTicket = "red", ImpresoraCocina = "red",
                ImpresorasMoviles = [new ImpresoraMovil { Id = "red", Direccion = "127.0.0.1", Puerto = p }]
            });
        ctx.Services.GetRequiredService<NavigationManager>().NavigateTo(ruta);
        return ctx.Render<Routes>();
    }

    /// <summary>Signed in with Caja 1's shift open, the branch's restaurant is kept on this device for local work.</summary>
    internal static async Task<IRenderedComponent<RestauranteSinConexionConfiguracion>> PrepararSinConexion(BunitContext ctx, SelneVik.ApiServer.DatosApi datos)
    {
        await Programa.Entrar(ctx);
        datos.AbrirTurno(datos.Cajas[0], 0, null, DateTime.UtcNow);
        var preparar = ctx.Render<RestauranteSinConexionConfiguracion>(p => p.Add(x => x.SucursalId, datos.Sucursales[0].Id));
        preparar.Find("button").Click();
        preparar.WaitForAssertion(() => Assert.Contains("Restaurante guardado en este equipo", preparar.Markup), TimeSpan.FromSeconds(5));
        return preparar;
    }

    /// <summary>
    /// Clicks the enabled button that starts with the text (or has it as its label), or ticks the
    /// option whose label has it, once the screen shows it and is not busy.
    /// </summary>
    internal static void Pulsar<T>(IRenderedComponent<T> pantalla, string texto, TimeSpan? espera = null, bool opcion = false) where T : Microsoft.AspNetCore.Components.IComponent =>
        pantalla.WaitForAssertion(() =>
        {
            var elemento = opcion ? pantalla.FindAll("label").FirstOrDefault(l => l.TextContent.Contains(texto))?.QuerySelector("input")
                : pantalla.FindAll("button").FirstOrDefault(b => !b.HasAttribute("disabled") && (b.TextContent.Trim().StartsWith(texto) || b.GetAttribute("aria-label") == texto));
            Assert.Empty(pantalla.FindAll(".restaurante-operativo[aria-busy]"));
            Assert.NotNull(elemento);
            if (opcion) elemento.Change(true); else elemento.Click();
        }, espera ?? TimeSpan.FromSeconds(5));
}
