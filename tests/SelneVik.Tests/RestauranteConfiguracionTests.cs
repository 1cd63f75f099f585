/*
 * Exercises the restaurant set-up and its effects through Programa, the program's own wiring,
 * rendering the configuration, restaurant and availability screens as separate Routes trees over
 * one shared Datos. A change made in one tree is checked in another, so each step waits for the
 * screen to catch up, some with Espera passed as the wait. Enviar types into a form and submits it
 * once the form is idle, and Fila finds the availability row for Enchiladas verdes.
 */
using SelneVik.Shared.Dto;

namespace SelneVik.Tests;

[Collection(nameof(Programa))]
public class RestauranteConfiguracionTests
{
    /// <summary>
    /// The set-up through the program's own wiring: an area with two tables and a kitchen zone with water
    /// assigned; the restaurant screen shows the tables, and the water sent to the kitchen from one of them
    /// waits in that zone's queue.
    /// </summary>
    [Fact]
    public async Task Un_area_con_mesas_y_una_zona_con_su_producto_llegan_al_restaurante_y_a_cocina()
    {
        await using var programa = await Programa.Iniciar();
        var (_, config) = await programa.Abrir("/restaurante/configuracion");

        Enviar(config, ".create-area", "#new-area", "Patio");
        config.WaitForAssertion(() => Assert.Contains("Patio", config.Find(".area-list").TextContent));
        // The area's id is read from the data so the table form points at Patio; the step retries
        // until the new area is in both the data and the select.
        config.WaitForAssertion(() => config.Find(".create-table select").Change(programa.Datos.Areas.Single(a => a.Nombre == "Patio").Id.ToString()));
        Enviar(config, ".create-table", ".create-table input:not([type=number])", "Patio 1");
        Enviar(config, ".create-table", ".create-table input:not([type=number])", "Patio 2");
        // The last table group is Patio's, and both tables follow its heading in the order they
        // were created.
        config.WaitForAssertion(() => Assert.Matches(@"(?s)Patio\s*Patio 1.*Patio 2", config.FindAll(".table-group").Last().TextContent));
        Pulsar(config, "Pedidos y cocina");
        Pulsar(config, "Confirmar preparación y entrega", opcion: true);
        Pulsar(config, "Guardar preferencias");
        Pulsar(config, "Zonas de preparación");
        Enviar(config, ".zone-create", ".zone-create input", "Barra");
        // Only Agua natural 1 L is ticked, which is why the assign button below reads Asignar 1
        // productos.
        config.WaitForAssertion(() => config.FindAll(".zone-bulk-product").Single(l => l.TextContent.Contains("Agua natural 1 L")).QuerySelector("input")!.Change(true));
        config.WaitForAssertion(() => config.Find(".zone-bulk-destination select").Change(programa.Datos.ZonasCocina.Single(z => z.Nombre == "Barra").Id.ToString()));
        Pulsar(config, "Asignar 1 productos");
        // The Barra row now lists the water, so the assignment is stored before the restaurant
        // screen opens.
        config.WaitForAssertion(() => Assert.Contains("Agua natural 1 L", config.FindAll(".zone-row").Single(z => z.TextContent.Contains("Barra")).TextContent));

        var (_, pantalla) = await programa.Abrir("/restaurante");
        // The seeded tables show too, so only names starting with Patio are compared, in order.
        pantalla.WaitForAssertion(() => Assert.Equal(["Patio 1", "Patio 2"], pantalla.FindAll(".classic-table-card strong").Select(m => m.TextContent).Where(m => m.StartsWith("Patio"))), Espera);
        Pulsar(pantalla, "Patio 2");
        Pulsar(pantalla, "Abrir mesa");
        Pulsar(pantalla, "Todos");
        Pulsar(pantalla, "Agua natural 1 L");
        Pulsar(pantalla, "Enviar a cocina");
        Pulsar(pantalla, "No imprimir");
        Pulsar(pantalla, "Cocina");
        Pulsar(pantalla, "Barra");
        // Exactly one card waits in the Barra queue, naming table Patio 2, one water and the zone.
        pantalla.WaitForAssertion(() => Assert.Matches(@"(?s)Patio 2.*1 × Agua natural 1 L\s*Barra", Assert.Single(pantalla.FindAll(".kds-card")).TextContent));
    }

    /// <summary>
    /// A quantity of zero adds nothing and says why. A product paused for the branch is refused when the
    /// open restaurant screen adds it to an account, shows as paused once the products reload, and is
    /// added again after it is resumed.
    /// </summary>
    [Fact]
    public async Task Un_producto_pausado_o_en_cantidad_cero_no_se_agrega()
    {
        await using var programa = await Programa.Iniciar();
        var (_, pantalla) = await programa.Abrir("/restaurante");
        Pulsar(pantalla, "Mesa 2", Espera);
        // Quantity 0 is set before a product is pressed, so the press below meets the zero check.
        pantalla.WaitForAssertion(() => pantalla.Find(".product-quantity input").Change("0"));
        Pulsar(pantalla, "Todos");
        Pulsar(pantalla, "Enchiladas verdes");
        pantalla.WaitForAssertion(() => Assert.Contains("Indica una cantidad mayor que cero para agregar el producto.", pantalla.Find(".restaurant-alert.error").TextContent));
        // The refusal leaves Comandas empty: nothing was sent for the table.
        Assert.Empty(programa.Datos.Comandas);
        // Quantity returns to 1 and the table is opened, so the later presses add to a real
        // account.
        await pantalla.InvokeAsync(() => pantalla.Find(".product-quantity input").Change("1"));
        Pulsar(pantalla, "Abrir mesa");
        Pulsar(pantalla, "Todos");

        var (_, disponibilidad) = await programa.Abrir("/restaurante/disponibilidad");
        // This is a second render over the same data, so the pause made here reaches the
        // restaurant screen already open.
        disponibilidad.WaitForAssertion(() => Fila(disponibilidad).QuerySelectorAll("button").Single(b => b.TextContent == "Marcar agotado").Click());
        disponibilidad.WaitForAssertion(() => disponibilidad.Find(".pause-editor").Submit());
        disponibilidad.WaitForAssertion(() => Assert.Contains("Agotado manualmente", Fila(disponibilidad).TextContent));

        Pulsar(pantalla, "Enchiladas verdes");
        pantalla.WaitForAssertion(() => Assert.Contains("Enchiladas verdes está pausado en esta sucursal.", pantalla.Find(".restaurant-alert.error").TextContent));
        Pulsar(pantalla, "Todos");
        pantalla.WaitForAssertion(() => Assert.Contains("Pausado", pantalla.FindAll(".product-button[disabled]").Single(b => b.TextContent.Contains("Enchiladas verdes")).TextContent));

        Pulsar(disponibilidad, "Reactivar producto");
        disponibilidad.WaitForAssertion(() => Assert.Contains("Enchiladas verdes quedó reactivado.", disponibilidad.Markup));
        Pulsar(pantalla, "Todos");
        Pulsar(pantalla, "Enchiladas verdes");
        pantalla.WaitForAssertion(() => Assert.Contains("Enchiladas verdes", pantalla.Find(".restaurant-lines").TextContent));
    }

    /// <summary>With 500 products selected for a zone, a 501st is refused and the panel says why.</summary>
    [Fact]
    public async Task No_se_seleccionan_mas_de_500_productos_para_una_zona()
    {
        await using var programa = await Programa.Iniciar();
        var datos = programa.Datos;
        // 500 extra products with distinct codes X-001 to X-500 are added under the data lock
        // before the page opens, so with the seeded ones there are more than 500 to choose from.
        lock (datos)
            datos.Productos.AddRange(Enumerable.Range(1, 500).Select(i => new Producto { Id = Guid.NewGuid(), CodigoInterno = $"X-{i:000}", Nombre = $"Extra {i:000}", Precio = 10 }));
        var (_, config) = await programa.Abrir("/restaurante/configuracion");

        Pulsar(config, "Zonas de preparación", Espera);
        // Selecting results stops at the 500 cap, leaving some products unselected for the next
        // step.
        Pulsar(config, "Seleccionar resultados (máx. 500)");
        config.WaitForAssertion(() => Assert.Contains("500 seleccionados", config.Find(".zone-bulk-heading").TextContent));
        // Ticking the first unselected product would make 501.
        config.FindAll(".zone-bulk-product:not(.selected) input").First().Change(true);

        config.WaitForAssertion(() => Assert.Equal("Puedes asignar hasta 500 productos por operación.", config.Find(".config-alert").TextContent));
        // The refused tick leaves the count at 500.
        Assert.Contains("500 seleccionados", config.Find(".zone-bulk-heading").TextContent);
    }

    /// <summary>Types the value into the form's field and submits the form once the panel is not busy.</summary>
    static void Enviar(IRenderedComponent<Routes> p, string formulario, string campo, string valor) => p.WaitForAssertion(() =>
    {
        // Disabled buttons mean the form is still busy; the assertion then fails and
        // WaitForAssertion retries the whole step, typing and submitting only once the form is
        // idle.
        Assert.Empty(p.FindAll($"{formulario} button[disabled]"));
        p.Find(campo).Input(valor);
        p.Find(formulario).Submit();
    }, Espera);

    /// <summary>
    /// Single requires exactly one availability row naming Enchiladas verdes, and it throws until
    /// that row has rendered.
    /// </summary>
    static AngleSharp.Dom.IElement Fila(IRenderedComponent<Routes> p) => p.FindAll(".pause-row").Single(f => f.TextContent.Contains("Enchiladas verdes"));
}
