using SelneVik.Dispositivos;
using static SelneVik.Tests.PosTests;

namespace SelneVik.Tests;

[Collection(nameof(Programa))]
public class DispositivosTests
{
    /// <summary>
    /// On a fresh device (no printer settings, no Windows spooler) /impresoras lists the page; a
    /// network printer with no address is refused; one added with the stand-in's port prints the
    /// test ticket, whose ESC/POS bytes reach the stand-in.
    /// </summary>
    [Fact]
    public async Task Una_impresora_de_red_agregada_imprime_la_prueba()
    {
        await using var programa = await Programa.Iniciar();
        programa.PlanDeTienda();
        await using var impresora = ImpresoraRed.Iniciar(Path.GetTempFileName());
        var (_, app) = await programa.Abrir("/impresoras");

        Boton(app, "Agregar impresora de red", Espera).Click();
        Boton(app, "Agregar impresora").Click();
        app.WaitForAssertion(() => Assert.Contains("Captura nombre y dirección de la impresora.", app.Find(".message.error").TextContent));
        app.Find("input[placeholder='Impresora cocina']").Change("Mostrador");
        app.Find("input[placeholder='192.168.1.50 o MAC']").Change("127.0.0.1");
        app.Find(".mobile-card input[type=number]").Change(impresora.Puerto.ToString());
        Boton(app, "Agregar impresora").Click();
        app.WaitForAssertion(() => Assert.Contains("Mostrador", app.Find("#printer-ticket select").TextContent));

        app.Find("#printer-ticket button").Click();
        app.WaitForAssertion(() => Assert.Contains("Prueba enviada a la impresora de tickets y cuentas.", app.Markup));
        await Esperar(() => Impreso(impresora).Contains("PRUEBA DE IMPRESI"));
        Assert.Equal(new byte[] { 0x1B, 0x40 }, impresora.Recibido().Take(2));
    }

    /// <summary>
    /// /bascula: an enabled TCP scale with no host is refused; saved with the stand-in's port it
    /// reads the stable weight the stand-in serves (ASCII_ST, streamed unasked).
    /// </summary>
    [Fact]
    public async Task La_bascula_guardada_lee_el_peso_de_la_bascula_de_red()
    {
        await using var programa = await Programa.Iniciar();
        programa.PlanDeTienda();
        await using var bascula = BasculaTcp.Iniciar(2.345m, "ASCII_ST");
        var (_, app) = await programa.Abrir("/bascula");

        app.WaitForElement("input[type=checkbox]", Espera).Change(true);
        Boton(app, "Guardar configuración").Click();
        app.WaitForAssertion(() => Assert.Equal("Captura la IP o nombre de red y el puerto TCP indicado en el manual de la báscula.", app.Find("[role=alert]").TextContent));
        app.Find("input[placeholder='192.168.1.80']").Change("127.0.0.1");
        app.Find("input[type=number]").Change(bascula.Puerto.ToString());
        app.FindAll("select")[1].Change("ASCII_ST");
        Boton(app, "Guardar configuración").Click();
        app.WaitForAssertion(() => Assert.Contains("Configuración de báscula guardada en este dispositivo.", app.Markup));

        Boton(app, "Probar lectura").Click();
        app.WaitForAssertion(() => Assert.Contains("Peso estable: 2.345 kg", app.Find("[role=status]").TextContent));
    }
}
