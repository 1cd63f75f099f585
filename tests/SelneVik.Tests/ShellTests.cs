using Microsoft.Maui.Storage;
using SelneVik.ApiServer;
using SelneVik.Shared.Dto;

namespace SelneVik.Tests;

/// <summary>The app's shell (MainLayout): menu by contracted module, module gates, update card, small pages.</summary>
[Collection(nameof(Programa))]
public class ShellTests
{

    [Fact]
    public async Task Con_el_plan_de_tienda_el_menu_no_lleva_al_restaurante_y_restaurante_ofrece_contratarlo()
    {
        await using var programa = await Programa.Iniciar();
        programa.PlanDeTienda();
        var (_, routes) = await programa.Abrir();

        routes.WaitForAssertion(() => Assert.Contains("Turno y cierre de caja", routes.Find("nav.topbar").TextContent), Espera);
        var menu = routes.Find("nav.topbar").TextContent;
        Assert.Contains("Punto de venta", menu);
        Assert.Contains("Mercado Pago", menu);
        Assert.DoesNotContain("Mesas y cocina", menu);
        await routes.Find("button.menu-toggle").ClickAsync();
        routes.WaitForAssertion(() => Assert.Contains("menu-colapsado", routes.Find("nav.topbar").ClassName));

        Ir(routes, "/restaurante");
        routes.WaitForAssertion(() =>
        {
            Assert.Contains("Agrega Restaurante", routes.Markup);
            Assert.Equal("$200.00", routes.Find(".module-offer-price strong").TextContent);
            Assert.Contains("Contratar Restaurante", routes.Markup);
        }, Espera);
        // The platform's launcher writes the address it opens outside the app: the portal on the API's machine.
        var salida = new StringWriter();
        var consola = Console.Out;
        Console.SetOut(salida);
        try { await routes.Find(".module-offer .btn").ClickAsync(); }
        finally { Console.SetOut(consola); }
        Assert.Contains($"Abrir: {programa.Servidor.Direccion}suscripcion?modulo=RESTAURANTE", salida.ToString());
    }

    /// <summary>
    /// Paid, but no plan nor module: the root is blocked with the offer, the plan's limits are exceeded.
    /// A page that needs no module is blocked when a call made from it is refused for its module.
    /// </summary>
    [Fact]
    public async Task Sin_nada_contratado_la_raiz_muestra_la_oferta_y_un_modulo_rechazado_bloquea_la_pagina()
    {
        await using var programa = await Programa.Iniciar();
        programa.Datos.Empresa.PlanId = null;
        programa.Datos.Empresa.ModoPrueba = true;
        var (ctx, routes) = await programa.Abrir();

        routes.WaitForAssertion(() =>
        {
            Assert.Contains("Agrega Punto de venta y caja", routes.Markup);
            Assert.Contains("Revisa la capacidad de tu plan", routes.Markup);
        }, Espera);
        Assert.Contains("PRUEBA · Sin valor fiscal", routes.Markup);
        Assert.Equal(["Configuración de impresoras", "Configuración guiada"], routes.FindAll("nav.topbar a.nav-link").Select(a => a.TextContent));

        Ir(routes, "/pos/mas");
        routes.WaitForAssertion(() => Assert.Contains("Configuración y sesión", routes.Markup), Espera);
        var rechazo = await Assert.ThrowsAsync<ApiError>(() => ctx.Services.GetRequiredService<PosApiClient>().PointPending());
        Assert.Equal("MODULO_NO_CONTRATADO", rechazo.Code);
        routes.WaitForAssertion(() =>
        {
            Assert.Contains("Tu paquete no incluye el módulo Punto de venta.", routes.Find(".module-offer").TextContent);
            Assert.DoesNotContain("Configuración y sesión", routes.Markup);
        });
    }

    /// <summary>
    /// With the restaurant the root leads to it, and the menu's link leads to the menu's availability;
    /// Más shows the session and the version, and the portal's pages lead to the portal.
    /// </summary>
    [Fact]
    public async Task Con_el_restaurante_la_raiz_lleva_a_restaurante_y_mas_muestra_la_sesion()
    {
        await using var programa = await Programa.Iniciar();
        var (ctx, routes) = await programa.Abrir();
        var navegacion = ctx.Services.GetRequiredService<NavigationManager>();
        routes.WaitForAssertion(() => Assert.EndsWith("/restaurante", navegacion.Uri), Espera);

        // The link shows once the layout has read the company's modules.
        string? enlace = null;
        routes.WaitForAssertion(() => enlace = routes.FindAll("nav.topbar a.nav-link").Single(a => a.TextContent == "Disponibilidad del menú").GetAttribute("href"), Espera);
        navegacion.NavigateTo(enlace!);
        routes.WaitForAssertion(() => Assert.Contains("Marcar agotado", routes.Markup), Espera);

        navegacion.NavigateTo("/pos/mas");
        routes.WaitForAssertion(() =>
        {
            Assert.Equal("Lupe Administradora", routes.Find(".mobile-session strong").TextContent);
            Assert.Equal("Versión 1.0.0 · código 0", routes.Find(".mobile-session small").TextContent);
        }, Espera);
        foreach (var pagina in new[] { "/productos", "/catalogos", "/turnos", "/usuarios" })
        {
            navegacion.NavigateTo(pagina);
            routes.WaitForAssertion(() => Assert.Contains("Administración en el portal web", routes.Markup), Espera);
        }
    }

    /// <summary>
    /// A version published by the stand-in shows its card; installing downloads its file with progress
    /// and checks it, and starting the installer needs Windows.
    /// </summary>
    [Fact]
    public async Task Una_version_publicada_se_descarga_con_progreso()
    {
        await using var programa = await Programa.Iniciar();
        var instalador = new byte[600_000];
        Random.Shared.NextBytes(instalador);
        programa.Datos.VersionesEscritorio.Add(new VersionEscritorio("1.1.0", instalador));
        var (_, routes) = await programa.Abrir("/pos/mas");
        var pantallas = new List<string>();
        routes.OnMarkupUpdated += (_, _) => pantallas.Add(routes.Markup);

        routes.WaitForAssertion(() => Assert.Contains("1.1.0", routes.Find(".update-card-versions").TextContent), Espera);
        await routes.Find(".update-card-install").ClickAsync();
        routes.WaitForAssertion(() => Assert.Equal("No se pudo instalar: el instalador solo se ejecuta en Windows.",
            routes.Find(".update-card-error").TextContent), Espera);
        Assert.Contains(pantallas, p => p.Contains("Descargando actualización") && p.Contains("%</strong>"));
        Assert.Equal(instalador, File.ReadAllBytes(Path.Combine(FileSystem.CacheDirectory, "SelneVik-1.1.0-setup.exe")));
    }
}
