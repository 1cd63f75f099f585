using SelneVik.Shared.Clients;
using SelneVik.Shared.Services;

namespace SelneVik.Portal;

public static class Portal
{
    /// <summary>The portal's web app; the settings (ServidorApi, Urls) come from appsettings.json, the command line or the given pairs.</summary>
    public static WebApplication Crear(string[] args, IDictionary<string, string?>? ajustes = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        // Outside a published folder the library's and framework's files are served from where the build keeps them.
        builder.WebHost.UseStaticWebAssets();
        if (ajustes != null) builder.Configuration.AddInMemoryCollection(ajustes);
        var servidor = builder.Configuration["ServidorApi"] ?? throw new InvalidOperationException("Falta el ajuste ServidorApi.");
        builder.Services.AddRazorComponents().AddInteractiveServerComponents();
        // As MauiProgram registers them, without the device's local operation.
        builder.Services.AddScoped<ToastService>();
        builder.Services.AddScoped(sp => new PosApiClient(
            new HttpClient { BaseAddress = new Uri(servidor.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(30) },
            null, sp.GetRequiredService<ToastService>()));
        var app = builder.Build();
        app.UseAntiforgery();
        app.MapStaticAssets(Path.Combine(AppContext.BaseDirectory, "SelneVik.Portal.staticwebassets.endpoints.json"));
        app.MapRazorComponents<Anfitrion>().AddInteractiveServerRenderMode();
        return app;
    }
}
