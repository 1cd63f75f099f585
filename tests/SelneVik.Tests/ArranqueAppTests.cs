namespace SelneVik.Tests;

[Collection(nameof(Programa))]
public class ArranqueAppTests
{
    /// <summary>
    /// Starts the app as the platform does (Essentials, CreateMauiApp, window, web view) and reads the
    /// page its web view serves: Routes renders Acceso's sign-in form inside #app, and the host page's
    /// script is there to make it interactive.
    /// </summary>
    [Fact]
    public async Task La_app_arranca_en_el_formulario_de_acceso()
    {
        var direccion = await SelneVik.Plataforma.Inicio.IniciarAsync(Directory.CreateTempSubdirectory().FullName);
        using var http = new HttpClient { BaseAddress = new Uri(direccion) };

        var html = await http.GetStringAsync("/");
        var app = html[html.IndexOf("<div id=\"app\">", StringComparison.Ordinal)..];
        Assert.Contains("<form data-priteria-login data-login-ready=\"false\"", app);
        Assert.Contains("data-login-email", app);
        Assert.Contains("data-login-password", app);
        Assert.True((await http.GetAsync("_framework/blazor.webview.js")).IsSuccessStatusCode);
    }
}
