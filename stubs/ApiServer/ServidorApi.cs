// Stand-in for the API server that PosApiClient calls (not in the code): a small ASP.NET Core
// minimal-API server on 127.0.0.1 with its data in memory, seeded from datos.json. Program.Main
// and the tests start it through ServidorApi.Iniciar.
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace SelneVik.ApiServer;

public sealed class ServidorApi : IAsyncDisposable
{
    public const int PuertoPredeterminado = 5080;

    public WebApplication App { get; }
    public DatosApi Datos { get; }
    /// <summary>Base address with a trailing slash, e.g. http://127.0.0.1:5080/.</summary>
    public Uri Direccion { get; }

    ServidorApi(WebApplication app, DatosApi datos, Uri direccion) { App = app; Datos = datos; Direccion = direccion; }

    /// <summary>
    /// Starts the stand-in on 127.0.0.1 at the given port (0 takes a free one), seeded from the given
    /// data file or the datos.json beside the assembly.
    /// </summary>
    public static async Task<ServidorApi> Iniciar(int puerto = PuertoPredeterminado, string? archivoDatos = null)
    {
        var datos = DatosApi.Cargar(archivoDatos ?? Path.Combine(AppContext.BaseDirectory, "datos.json"));
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls($"http://127.0.0.1:{puerto}");
        builder.Services.AddSingleton(datos);
        builder.Services.AddSignalR();
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
        var app = builder.Build();
        app.Use(Autenticar);
        app.MapAcceso();
        app.MapFacturacion();
        app.MapEstructura();
        app.MapCaja();
        app.MapInventario();
        app.MapCatalogo();
        app.MapPos();
        app.MapPosOperaciones();
        app.MapActualizaciones();
        app.MapMercadoPago();
        app.MapRestaurante();
        app.MapCocina();
        app.MapRestauranteConfiguracion();
        app.MapSincronizacion();
        app.MapPlataforma();
        app.MapUsuarios();
        app.MapEmpresa();
        app.MapIq();
        app.MapPlaneacion();
        app.MapTurnos();
        app.MapCorreo();
        await app.StartAsync();
        var direccion = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new ServidorApi(app, datos, new Uri(direccion.TrimEnd('/') + "/"));
    }

    /// <summary>
    /// Every api route but sign-in and the update feed needs a live bearer token (the SignalR hubs may also send it as
    /// access_token); without one the reply is 401.
    /// </summary>
    static async Task Autenticar(HttpContext contexto, RequestDelegate siguiente)
    {
        var ruta = contexto.Request.Path;
        if ((!ruta.StartsWithSegments("/api") && !ruta.StartsWithSegments("/hubs")) || ruta.Equals("/api/acceso/entrar", StringComparison.OrdinalIgnoreCase)
            || ruta.StartsWithSegments("/api/actualizaciones"))
        {
            await siguiente(contexto);
            return;
        }
        var encabezado = contexto.Request.Headers.Authorization.ToString();
        var token = encabezado.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? encabezado[7..].Trim()
            : ruta.StartsWithSegments("/hubs") ? contexto.Request.Query["access_token"].ToString() : "";
        var datos = contexto.RequestServices.GetRequiredService<DatosApi>();
        UsuarioDatos? usuario;
        lock (datos) usuario = token.Length == 0 ? null : datos.UsuarioDeToken(token);
        if (usuario == null)
        {
            await Licencia.Error(StatusCodes.Status401Unauthorized, "NO_AUTENTICADO", "Tu sesión terminó. Inicia sesión de nuevo.").ExecuteAsync(contexto);
            return;
        }
        contexto.Items[typeof(UsuarioDatos)] = usuario;
        contexto.Items["token"] = token;
        await siguiente(contexto);
    }

    public async ValueTask DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
    }
}

public static class ContextoApi
{
    /// <summary>The signed-in user of an authenticated request.</summary>
    public static UsuarioDatos Usuario(this HttpContext contexto) => (UsuarioDatos)contexto.Items[typeof(UsuarioDatos)]!;
    public static string Token(this HttpContext contexto) => (string)contexto.Items["token"]!;
}
