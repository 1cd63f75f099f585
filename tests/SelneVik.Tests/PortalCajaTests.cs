using SelneVik.Shared.Components;
using static SelneVik.Tests.PosTests;

namespace SelneVik.Tests;

/// <summary>
/// The portal's screens over what the app's tills do (cuts, the daily summary, the closing policy,
/// the product catalog), each through its page of the example host; the app shares its API stand-in.
/// </summary>
[Collection(nameof(Programa))]
public class PortalCajaTests
{
    /// <summary>
    /// One soda sold in cash at the app's POS: /cortes shows its module's gate until the test's own
    /// call contracts Reportes, then register 1's cut with the sale; /resumen-correo refuses an
    /// invalid address, saves its settings (UTC, 07:30) and its preview of today holds the sale.
    /// </summary>
    [Fact]
    public async Task La_venta_del_turno_se_ve_en_su_corte_y_en_el_resumen_del_dia()
    {
        await using var programa = await Programa.Iniciar();
        await using var portal = await PortalEjemplo.Iniciar(servidor: programa.Servidor);
        var datos = programa.Datos;
        var pos = Turno(await Tienda(programa));
        await Vender(pos, "23.20");
        Confirmada(pos);

        var (_, cortes) = await portal.Entrar("/cortes");
        cortes.WaitForAssertion(() => Assert.Contains("Reportes y resumen del negocio no forma parte de la licencia contratada.", cortes.Markup));
        datos.ContratarModulo("REPORTES");
        cortes.FindAll("button").Single(b => b.TextContent.Contains("verificar")).Click();
        cortes.WaitForAssertion(() => cortes.Find("select").Change(datos.Cajas[0].Id.ToString()));
        cortes.WaitForAssertion(() => Assert.Contains("1 tickets vigentes", cortes.Find(".cash-summary-total").TextContent));
        Assert.Contains("$23.20", cortes.Find(".cash-summary-total").TextContent);

        var (_, correo) = await portal.Entrar("/resumen-correo");
        correo.WaitForAssertion(() => correo.Find("input[type=checkbox]").Change(true));
        correo.Find("input[maxlength]").Change("dueno.lupe.test");
        correo.Find("form").Submit();
        correo.WaitForAssertion(() => Assert.Contains("«dueno.lupe.test» no es un correo válido.", correo.Find("[role=alert]").TextContent));
        correo.Find("input[maxlength]").Change("dueno@lupe.test, gerente@lupe.test");
        correo.Find("select").Change("UTC");
        correo.Find("input[type=time]").Change("07:30:00");
        correo.Find("form").Submit();
        correo.WaitForAssertion(() => Assert.Contains("Preferencias guardadas.", correo.Markup));
        correo.Find("input[type=date]").Change(DateTime.UtcNow.ToString("yyyy-MM-dd"));
        correo.FindAll("button").Single(b => b.TextContent == "Ver resumen").Click();
        correo.WaitForAssertion(() => Assert.Contains("<td>C1-000001</td><td>Caja 1</td><td>EFECTIVO</td><td>$23.20</td>", correo.Find("iframe").GetAttribute("srcdoc")));
        Assert.Contains("(UTC) para dueno@lupe.test, gerente@lupe.test", correo.Find("iframe").GetAttribute("srcdoc"));
        lock (datos) Assert.Equal((true, 450), (datos.PreferenciasCorreo.Activo, datos.PreferenciasCorreo.MinutoDelDia));
    }

    /// <summary>/politica-cierre allows closing with open accounts; a new session reads it back.</summary>
    [Fact]
    public async Task La_politica_de_cierre_se_cambia_y_se_conserva()
    {
        await using var portal = await PortalEjemplo.Iniciar();
        var (_, pagina) = await portal.Entrar("/politica-cierre");
        // Changed once the saved policy has loaded (the screen's second render), polled: that render
        // can land while a render-driven check is still running.
        await Esperar(() => pagina.FindComponent<PoliticaCierreCaja>().RenderCount > 1);
        pagina.Find(".cash-config-option input").Change(true);
        pagina.Find(".cash-config-actions button").Click();
        pagina.WaitForAssertion(() => Assert.Contains("Guardado.", pagina.Markup));

        var (_, otra) = await portal.Entrar("/politica-cierre");
        otra.WaitForAssertion(() => Assert.True(otra.Find(".cash-config-option input").HasAttribute("checked")));
    }

    /// <summary>
    /// /catalogos (CatalogosEmpresa with its sections): an empty barcode isn't looked up; a product
    /// created with a final price of 29 and a barcode keeps 25 before tax, and the app's POS finds it
    /// by that barcode.
    /// </summary>
    [Fact]
    public async Task Un_producto_creado_en_el_catalogo_se_encuentra_por_su_codigo_en_el_pos()
    {
        await using var programa = await Programa.Iniciar();
        await using var portal = await PortalEjemplo.Iniciar(servidor: programa.Servidor);
        var datos = programa.Datos;
        var (_, catalogo) = await portal.Entrar("/catalogos");
        catalogo.WaitForAssertion(() => catalogo.FindAll("button").Single(b => b.TextContent == "Ver y crear productos").Click());
        catalogo.WaitForAssertion(() => catalogo.FindAll("button").Single(b => b.TextContent.Contains("Nuevo producto")).Click());
        await catalogo.InvokeAsync(() => catalogo.Find(".barcode-input-row button").Click());
        Assert.Contains("Captura o escanea un código de barras antes de consultar.", catalogo.Markup);
        await catalogo.InvokeAsync(() =>
        {
            catalogo.Find("input[placeholder='Ej. Harina de trigo']").Change("Galletas de avena");
            catalogo.Find("input[placeholder='Ej. HAR-001']").Change("GAL-001");
            catalogo.Find(".product-final-price input").Change("29");
            catalogo.Find(".barcode-input-row input").Change("7501234567895");
        });
        catalogo.FindAll("form").Single(f => f.TextContent.Contains("Guardar producto")).Submit();
        catalogo.WaitForAssertion(() => Assert.Contains("Producto guardado.", catalogo.Markup));
        var producto = datos.Productos.Single(p => p.Nombre == "Galletas de avena");
        Assert.Equal(25m, producto.Precio);

        // The catalog enters no stock: 10 were entered in Inventario before the till is prepared.
        lock (datos) datos.Existencias.Single(e => e.ProductoId == producto.Id).Cantidad = 10;
        var pos = Turno(await Tienda(programa));
        await Escanear(pos, "7501234567895");
        pos.WaitForAssertion(() => Assert.Contains("$29.00", pos.Find(".ps-total summary").TextContent));
        Assert.Contains("Galletas de avena", pos.Markup);
    }
}
