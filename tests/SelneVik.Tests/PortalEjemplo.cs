using Microsoft.AspNetCore.Builder;
using SelneVik.ApiServer;
using SelneVik.Portal;

namespace SelneVik.Tests;

/// <summary>
/// The example portal host (examples/SelneVik.Portal) started in-process beside the API stand-in, its
/// setting pointed at it; its routes render with bunit over the services the host registered.
/// </summary>
public sealed class PortalEjemplo : IAsyncDisposable
{
    public ServidorApi Servidor { get; private init; } = null!;
    public DatosApi Datos => Servidor.Datos;
    public WebApplication App { get; private init; } = null!;
    readonly List<IDisposable> abiertos = [];

    bool servidorPropio;

    /// <summary>Starts the portal beside a new API stand-in, or beside the given one (the app's, which stops it).</summary>
    public static async Task<PortalEjemplo> Iniciar(bool pagada = true, ServidorApi? servidor = null)
    {
        var propio = servidor == null;
        servidor ??= await ServidorApi.Iniciar(0);
        if (pagada) servidor.Datos.MarcarPagada();
        var app = Portal.Portal.Crear([], new Dictionary<string, string?> { ["ServidorApi"] = servidor.Direccion.AbsoluteUri, ["Urls"] = "http://127.0.0.1:0" });
        await app.StartAsync();
        return new PortalEjemplo { Servidor = servidor, App = app, servidorPropio = propio };
    }

    /// <summary>Rutas at the given path, signed in through Acceso's form with the given credentials.</summary>
    public async Task<(BunitContext Ctx, IRenderedComponent<Rutas> Rutas)> Entrar(string ruta, string email = Admin, string password = AdminPassword)
    {
        var ctx = Pantalla(App.Services, abiertos);
        ctx.Services.GetRequiredService<NavigationManager>().NavigateTo(ruta);
        Formulario(ctx, email, password);
        var rutas = ctx.Render<Rutas>();
        await rutas.Find("form").SubmitAsync();
        rutas.WaitForAssertion(() => Assert.DoesNotContain("Bienvenido de nuevo", rutas.Markup));
        return (ctx, rutas);
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var x in Enumerable.Reverse(abiertos)) x.Dispose();
        await App.StopAsync();
        await App.DisposeAsync();
        if (servidorPropio) await Servidor.DisposeAsync();
    }
}
