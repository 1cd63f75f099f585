/*
 * Builds the MAUI app and its service container. The API address is read once from servidor.txt
 * and shared by the local access layer, the HTTP client and LocalPos; a missing or invalid file
 * throws and aborts startup.
 */
using SelneVik.Desktop.Services;
using SelneVik.Offline;
using SelneVik.Shared.Clients;
using SelneVik.Shared.Printing;
using SelneVik.Shared.Scales;
using SelneVik.Shared.Services;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.DependencyInjection;

namespace SelneVik.Desktop;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        ArranquePos.Marcar("maui-inicio");
        var builder = MauiApp.CreateBuilder(useDefaults: true);
        builder
            .UseMauiApp<App>();

        builder.Services.AddMauiBlazorWebView();
        builder.Services.AddSingleton<WindowsImpresionPos>();
        // Resolves to the same WindowsImpresionPos singleton, so the interface and the concrete
        // type share one instance and its state.
        builder.Services.AddSingleton<IImpresionPos>(static sp => sp.GetRequiredService<WindowsImpresionPos>());
        builder.Services.AddSingleton<DesktopUpdateService>();
        builder.Services.AddSingleton<PlayUpdateService>();
        builder.Services.AddScoped<ModoVisualizacionService>();
        builder.Services.AddSingleton<RetrocesoRestauranteAndroid>();
        builder.Services.AddSingleton<BasculaService>();
        builder.Services.AddSingleton<IBasculaPos>(static sp => sp.GetRequiredService<BasculaService>());

        // La URL de la API sale del archivo servidor.txt junto al ejecutable.
        string server = ResolveApiUrl();
        // Built on first resolution, with pos-local.db under the app data directory as its path.
        builder.Services.AddSingleton(_ => new SqlitePosStore(
            Path.Combine(FileSystem.AppDataDirectory, "pos-local.db")));
        builder.Services.AddSingleton<ILocalSecrets, SelneVik.Desktop.Offline.MauiLocalSecrets>();
        // The store is passed as a getter; the last delegate reports offline whenever network
        // access is anything other than Internet.
        builder.Services.AddSingleton<ILocalAccess>(sp => new LocalAccess(
            () => sp.GetRequiredService<SqlitePosStore>(), sp.GetRequiredService<ILocalSecrets>(),
            server, null, () => Connectivity.Current.NetworkAccess != NetworkAccess.Internet));
        builder.Services.AddScoped<ToastService>();
        // Each scope gets its own HttpClient built from the resolved server address.
        builder.Services.AddScoped(sp => new PosApiClient(
            CreateHttpClient(server), sp.GetRequiredService<ILocalAccess>(), sp.GetRequiredService<ToastService>()));
        builder.Services.AddScoped(sp => new SelneVik.Offline.LocalPos(
            sp.GetRequiredService<PosApiClient>(), sp.GetRequiredService<SqlitePosStore>(), server));
        builder.Services.AddScoped<IOperacionPuntoVenta>(sp => sp.GetRequiredService<SelneVik.Offline.LocalPos>());

        return builder.Build();
    }

    private static string ResolveApiUrl()
    {
        string configPath = Path.Combine(AppContext.BaseDirectory, "servidor.txt");
        if (!File.Exists(configPath))
            throw new InvalidOperationException($"Falta el archivo de configuración: {configPath}");

        string value = File.ReadAllText(configPath).Trim();
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new InvalidOperationException($"Indica una URL HTTP o HTTPS válida en {configPath}");

        return uri.AbsoluteUri;
    }

    private static HttpClient CreateHttpClient(string server) => new()
    {
        BaseAddress = new Uri(server.TrimEnd('/') + "/"),
        Timeout = TimeSpan.FromSeconds(30)
    };
}
