using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.Maui.Networking;
using SelneVik.ApiServer;
using SelneVik.Desktop;
using SelneVik.Dispositivos;
using SelneVik.Plataforma;
using SelneVik.Shared.Printing;

namespace SelneVik.Tests;

/// <summary>The tests that start the program share the platform's static Essentials: they run one at a time.</summary>
[CollectionDefinition(nameof(Programa), DisableParallelization = true)]
public sealed class ProgramaColeccion;

/// <summary>
/// The program as the stand-in platform starts it (Essentials, servidor.txt, MauiProgram.CreateMauiApp),
/// against the API stand-in in-process on a free port; components render with bunit over the services
/// that MauiProgram registered, one scope per screen as a web view session has.
/// </summary>
public sealed class Programa : IAsyncDisposable
{
    public const string Admin = "admin@selnevik.test", AdminPassword = "Admin#2026pos";
    // Seeded in stubs/ApiServer/datos.json.
    public static readonly Guid Caja1 = Guid.Parse("b0000000-0000-0000-0000-000000000001"), Refresco = Producto(1), Agua = Producto(2),
        Frijol = Producto(3), Tacos = Producto(4), Enchiladas = Producto(5);
    static Guid Producto(int n) => Guid.Parse($"10000000-0000-0000-0000-{n:D12}");
    public ServidorApi Servidor { get; private init; } = null!;
    public DatosApi Datos => Servidor.Datos;
    public MauiApp App { get; private init; } = null!;
    readonly List<IDisposable> abiertos = [];

    // Screens load from the API stand-in, slower on a busy machine: waits default to five seconds, ten for a first load or an upload.
    static Programa() => BunitContext.DefaultWaitTimeout = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan Espera = TimeSpan.FromSeconds(10);

    /// <summary>Starts the API stand-in and the program; <paramref name="pagada"/> is the test's own call that marks the company paid.</summary>
    public static async Task<Programa> Iniciar(bool pagada = true)
    {
        var servidor = await ServidorApi.Iniciar(0);
        if (pagada) servidor.Datos.MarcarPagada();
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "servidor.txt"), servidor.Direccion.AbsoluteUri);
        Esenciales.Red = NetworkAccess.Internet;
        Esenciales.Instalar(Directory.CreateTempSubdirectory("selnevik-").FullName);
        return new Programa { Servidor = servidor, App = MauiProgram.CreateMauiApp() };
    }

    /// <summary>The company's plan switched to the shop's.</summary>
    public void PlanDeTienda() => Datos.Empresa.PlanId = Datos.Planes.First(p => p.Tipo == "POS").Id;

    /// <summary>A screen: a bunit context over a new scope of the program's services (bunit's own JS and navigation).</summary>
    public BunitContext Pantalla() => Pantalla(App.Services, abiertos);

    /// <summary>A bunit context over a new scope of a host's services; both are disposed with the host.</summary>
    public static BunitContext Pantalla(IServiceProvider servicios, List<IDisposable> abiertos)
    {
        var scope = servicios.CreateScope();
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddFallbackServiceProvider(scope.ServiceProvider);
        abiertos.Add(ctx);
        abiertos.Add(scope);
        return ctx;
    }

    /// <summary>Signs in through the screen's own PosApiClient, as Acceso's form does.</summary>
    public static async Task<PosApiClient> Entrar(BunitContext ctx, string email = Admin, string password = AdminPassword)
    {
        var api = ctx.Services.GetRequiredService<PosApiClient>();
        await api.Entrar(email, password);
        return api;
    }

    /// <summary>A new screen signed in as the admin with the program's router at the route (and the network printer at the port).</summary>
    public async Task<(BunitContext Ctx, IRenderedComponent<Routes> App)> Abrir(string ruta = "/", int? impresora = null)
    {
        var ctx = Pantalla();
        await Entrar(ctx);
        if (impresora is { } puerto) await Impresora(ctx, puerto);
        ctx.Services.GetRequiredService<NavigationManager>().NavigateTo(ruta);
        return (ctx, ctx.Render<Routes>());
    }

    /// <summary>Navigates the screen's router to the route.</summary>
    public static void Ir<T>(IRenderedComponent<T> pantalla, string ruta) where T : IComponent => pantalla.Services.GetRequiredService<NavigationManager>().NavigateTo(ruta);

    /// <summary>Ticket and kitchen print on the network printer at the port, as the printer settings page stores it.</summary>
    public static Task Impresora(BunitContext ctx, int puerto) => ctx.Services.GetRequiredService<IImpresionPos>().GuardarConfiguracion(new()
    {
        ImpresoraTicket = "red", ImpresoraCocina = "red", ImpresorasMoviles = [new() { Id = "red", Direccion = "127.0.0.1", Puerto = puerto }]
    });

    /// <summary>
    /// What the host page's priteriaLogin.read gives Acceso for its form: the reply is typed by
    /// Acceso's own private record, so bunit's handler is set up for that type.
    /// </summary>
    public static void Formulario(BunitContext ctx, string email, string password)
    {
        var tipo = typeof(SelneVik.Shared.Components.Acceso).GetNestedType("CredencialesFormulario", BindingFlags.NonPublic)!;
        var setup = typeof(BunitJSInteropSetupExtensions).GetMethod(nameof(BunitJSInteropSetupExtensions.Setup), [typeof(BunitJSInterop), typeof(string), typeof(InvocationMatcher)])!.MakeGenericMethod(tipo);
        var handler = setup.Invoke(null, [ctx.JSInterop, "priteriaLogin.read", new InvocationMatcher(_ => true)])!;
        handler.GetType().GetMethod("SetResult")!.Invoke(handler, [JsonSerializer.Deserialize(JsonSerializer.Serialize(new { Email = email, Password = password }), tipo)]);
    }

    /// <summary>What the upload in the background or a device does is waited for up to ten seconds, and must then hold.</summary>
    public static async Task Esperar(Func<bool> condicion)
    {
        for (var i = 0; i < 100 && !condicion(); i++) await Task.Delay(100);
        Assert.True(condicion());
    }

    /// <summary>What the network printer stand-in has received, as text.</summary>
    public static string Impreso(ImpresoraRed impresora) => Encoding.Latin1.GetString(impresora.Recibido());

    /// <summary>
    /// Clicks the enabled button that starts with the text (or has it as its label), or ticks the
    /// option whose label has it, once the screen shows it and is not busy.
    /// </summary>
    public static void Pulsar<T>(IRenderedComponent<T> pantalla, string texto, TimeSpan? espera = null, bool opcion = false) where T : IComponent =>
        pantalla.WaitForAssertion(() =>
        {
            var elemento = opcion ? pantalla.FindAll("label").FirstOrDefault(l => l.TextContent.Contains(texto))?.QuerySelector("input")
                : pantalla.FindAll("button").FirstOrDefault(b => !b.HasAttribute("disabled") && (b.TextContent.Trim().StartsWith(texto) || b.GetAttribute("aria-label") == texto));
            Assert.Empty(pantalla.FindAll(".restaurante-operativo[aria-busy]"));
            Assert.NotNull(elemento);
            if (opcion) elemento.Change(true); else elemento.Click();
        }, espera);

    public async ValueTask DisposeAsync()
    {
        foreach (var x in Enumerable.Reverse(abiertos)) x.Dispose();
        await App.DisposeAsync();
        await Servidor.DisposeAsync();
    }
}
