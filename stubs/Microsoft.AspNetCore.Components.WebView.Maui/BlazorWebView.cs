// Stand-in for the package Microsoft.AspNetCore.Components.WebView.Maui (BlazorWebView, RootComponent,
// AddMauiBlazorWebView), which is not served for plain net10.0. Instead of a native web view, the
// stand-in serves the app's host page on 127.0.0.1 and renders each root component interactively
// (Blazor Server) with the services that MauiProgram registered; a browser shows it.
using System.Collections.ObjectModel;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2021/maui", "Microsoft.AspNetCore.Components.WebView.Maui")]

namespace Microsoft.AspNetCore.Components.WebView
{
    public class BlazorWebViewInitializedEventArgs : EventArgs;
}

namespace Microsoft.AspNetCore.Components.WebView.Maui
{
    public class RootComponent
    {
        public string? Selector { get; set; }
        public Type? ComponentType { get; set; }
        public IDictionary<string, object?>? Parameters { get; set; }
    }

    public class BlazorWebView : View
    {
        public string? HostPage { get; set; }
        public ObservableCollection<RootComponent> RootComponents { get; } = [];
        public event EventHandler<BlazorWebViewInitializedEventArgs>? BlazorWebViewInitialized;
        /// <summary>Ends when the host stops (Ctrl+C).</summary>
        public Task Cierre { get; private set; } = Task.CompletedTask;

        /// <summary>
        /// Starts serving the host page at url (port 0 picks a free one) and returns the address.
        /// applicationName names the project whose static web assets (the host page's folder) are served.
        /// </summary>
        public async Task<string> IniciarAsync(IServiceProvider servicios, string url, string applicationName)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                ApplicationName = applicationName,
                ContentRootPath = AppContext.BaseDirectory
            });
            builder.WebHost.UseStaticWebAssets();
            builder.WebHost.UseUrls(url);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            CopiarServicios(servicios, builder.Services);
            builder.Services.AddSingleton(this);
            builder.Services.AddRazorComponents().AddInteractiveServerComponents();

            var app = builder.Build();
            // The host page asks for the web view's script; in a browser the Blazor Web script plays it.
            app.Use((contexto, siguiente) =>
            {
                if (contexto.Request.Path == "/_framework/blazor.webview.js")
                    contexto.Request.Path = "/_framework/blazor.web.js";
                return siguiente(contexto);
            });
            // Files first: every other path gets the host page, as in a web view.
            app.UseStaticFiles();
            app.UseRouting();
            app.UseAntiforgery();
            app.MapRazorComponents<PaginaAnfitriona>().AddInteractiveServerRenderMode();
            await app.StartAsync();
            Cierre = app.WaitForShutdownAsync();
            BlazorWebViewInitialized?.Invoke(this, new());
            return app.Urls.First();
        }

        /// <summary>
        /// Singletons resolve from the app's own container, so the web view and the window share them;
        /// scoped and transient ones are registered again so each circuit gets its own. MAUI's own,
        /// logging, options and configuration registrations are left to the web host.
        /// </summary>
        static void CopiarServicios(IServiceProvider servicios, IServiceCollection destino)
        {
            foreach (var d in servicios.GetRequiredService<ServiciosApp>().Coleccion)
            {
                var espacio = d.ServiceType.Namespace ?? "";
                if (espacio.StartsWith("Microsoft.Maui") || espacio.StartsWith("Microsoft.Extensions")
                    || d.ServiceType == typeof(ServiciosApp))
                    continue;
                if (d.Lifetime == ServiceLifetime.Singleton && !d.ServiceType.IsGenericTypeDefinition && !d.IsKeyedService)
                    destino.AddSingleton(d.ServiceType, _ => servicios.GetRequiredService(d.ServiceType));
                else
                    destino.Add(d);
            }
        }
    }

    /// <summary>The registrations of the app, kept when MauiProgram calls AddMauiBlazorWebView.</summary>
    public sealed record ServiciosApp(IServiceCollection Coleccion);

    public static class BlazorWebViewServiceCollectionExtensions
    {
        public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services) =>
            services.AddSingleton(new ServiciosApp(services));
    }
}
