// Part of the stand-in for Microsoft.AspNetCore.Components.WebView.Maui: renders the BlazorWebView's
// host page as the document, with each root component in the element its selector names ("#id").
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Hosting;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

[Route("/{*Ruta}")]
public sealed class PaginaAnfitriona : ComponentBase
{
    [Parameter] public string? Ruta { get; set; }
    [Inject] BlazorWebView Vista { get; set; } = default!;
    [Inject] IWebHostEnvironment Entorno { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The host page lies in the web root, which is the folder HostPage names ("wwwroot/index.html").
        var archivo = Entorno.WebRootFileProvider.GetFileInfo(Path.GetFileName(Vista.HostPage ?? "index.html"));
        using var lector = new StreamReader(archivo.CreateReadStream());
        var html = lector.ReadToEnd();
        foreach (var raiz in Vista.RootComponents)
        {
            // The component replaces the content of the element with that id.
            var marca = $"id=\"{raiz.Selector!.TrimStart('#')}\"";
            var inicio = html.IndexOf('>', html.IndexOf(marca, StringComparison.Ordinal)) + 1;
            var fin = html.IndexOf("</", inicio, StringComparison.Ordinal);
            builder.AddMarkupContent(0, html[..inicio]);
            builder.OpenComponent(1, raiz.ComponentType!);
            foreach (var (nombre, valor) in raiz.Parameters ?? new Dictionary<string, object?>())
                builder.AddComponentParameter(2, nombre, valor);
            builder.AddComponentRenderMode(RenderMode.InteractiveServer);
            builder.CloseComponent();
            html = html[fin..];
        }
        builder.AddMarkupContent(3, html);
    }
}
