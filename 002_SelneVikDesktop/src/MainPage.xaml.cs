/*
 * Hosts the Blazor web view, calling ArranquePos.Marcar with a label before and after setup and
 * once the web view initializes; on Android the back button goes to a registered service first.
 */
using SelneVik.Desktop.Components;
using SelneVik.Desktop.Services;
using SelneVik.Offline;
using SelneVik.Shared.Clients;
using SelneVik.Shared.Printing;
using SelneVik.Shared.Scales;
using SelneVik.Shared.Services;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.DependencyInjection;


namespace SelneVik.Desktop;

public partial class MainPage : ContentPage
{
    public MainPage()
    {
        ArranquePos.Marcar("pagina-inicio");
        InitializeComponent();
        blazorWebView.BlazorWebViewInitialized += static (_, _) => ArranquePos.Marcar("webview-inicializado");
        ArranquePos.Marcar("pagina-creada");
    }

    private void ReintentarInicioLocal(object? sender, EventArgs args)
    {
    }

    protected override bool OnBackButtonPressed()
    {
        // If the platform is not Android or the service cannot be resolved, default handling runs;
        // only a true result from Procesar consumes the press.
        if (OperatingSystem.IsAndroid() && IPlatformApplication.Current?.Services.GetService<RetrocesoRestauranteAndroid>()?.Procesar() == true)
        {
            return true;
        }

        return base.OnBackButtonPressed();
    }
}
