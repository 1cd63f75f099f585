// Stand-in for the device platform's start of the app (what the MAUI workload's Windows/Android host
// does): installs the Essentials stand-ins, calls MauiProgram.CreateMauiApp, creates the window
// through IApplication and starts MainPage's BlazorWebView, which a browser then shows.
using System.Globalization;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Maui.Networking;
using SelneVik.Desktop;

namespace SelneVik.Plataforma;

public static class Inicio
{
    /// <summary>
    /// dotnet run -- [--puerto 5090] [--datos carpeta] [--sin-red]
    /// </summary>
    public static async Task Main(string[] args)
    {
        string Opcion(string nombre, string valor) => args.SkipWhile(x => x != nombre).Skip(1).FirstOrDefault() ?? valor;
        if (args.Contains("--sin-red")) Esenciales.Red = NetworkAccess.None;
        // The devices the app is made for run in Mexican Spanish; the web view's sessions take it too.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("es-MX");
        var direccion = await IniciarAsync(Opcion("--datos", Path.Combine(AppContext.BaseDirectory, "datos")), int.Parse(Opcion("--puerto", "5090")));
        Console.WriteLine($"SELNEVIK: abre {direccion} en el navegador. Ctrl+C termina.");
        await vista!.Cierre;
    }

    /// <summary>
    /// Starts the app with its data in the folder datos and returns the address of its web view;
    /// port 0 takes a free one.
    /// </summary>
    public static async Task<string> IniciarAsync(string datos, int puerto = 0)
    {
        Esenciales.Instalar(datos);
        var app = MauiProgram.CreateMauiApp();
        var aplicacion = app.Services.GetRequiredService<IApplication>();
        IPlatformApplication.Current = new AplicacionPlataforma(app.Services, aplicacion);
        var ventana = (Window)aplicacion.CreateWindow(null);
        vista = ventana.Page!.GetVisualTreeDescendants().OfType<BlazorWebView>().First();
        return await vista.IniciarAsync(app.Services, $"http://127.0.0.1:{puerto}", typeof(Inicio).Assembly.GetName().Name!);
    }

    static BlazorWebView? vista;

    sealed record AplicacionPlataforma(IServiceProvider Services, IApplication Application) : IPlatformApplication;
}
