/*
 * Builds the app's root render tree: the Android update notice first, then the shared Acceso
 * component set up for desktop. Acceso receives two fragments. The no-license fragment holds an
 * explanatory paragraph and the Sincronizacion page. The normal content is a Router over this
 * assembly that shows each matched page inside MainLayout. Startup marks are recorded when the
 * component initializes and again after its first render.
 */
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using SelneVik.Desktop.Components.Layout;
using SelneVik.Desktop.Components.Pages;
using SelneVik.Shared.Clients;

namespace SelneVik.Desktop.Components;

/// <summary>
/// Enrutador de SELNEVIK escritorio con la MISMA puerta de licencia que la web: con la
/// licencia vigente entra todo; si venció, solo Sincronización.
/// </summary>
public class Routes : ComponentBase
{
    [Inject] private PosApiClient Api { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AndroidUpdateNotice>(0);
        builder.CloseComponent();
        builder.OpenComponent<SelneVik.Shared.Components.Acceso>(2);
        builder.AddComponentParameter(3, "EsEscritorio", true);
        builder.AddAttribute(4, "ContenidoSinLicencia", (RenderFragment)(sinLicencia =>
        {
            sinLicencia.AddMarkupContent(5, "<p>Puedes enviar las ventas realizadas dentro de tu permiso local previo, aunque la licencia haya vencido.</p>");
            sinLicencia.OpenComponent<Sincronizacion>(6);
            sinLicencia.CloseComponent();
        }));
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(contenido =>
        {
            contenido.OpenComponent<Router>(8);
            contenido.AddComponentParameter(9, "AppAssembly", typeof(Routes).Assembly);
            contenido.AddAttribute(10, "Found", (RenderFragment<RouteData>)(routeData => ruta =>
            {
                ruta.OpenComponent<RouteView>(11);
                ruta.AddComponentParameter(12, "RouteData", routeData);
                ruta.AddComponentParameter(13, "DefaultLayout", typeof(MainLayout));
                // Keying RouteView on the session's company and user ids makes Blazor rebuild the
                // page and its layout when either id changes, instead of reusing component state
                // from the previous session. With no session the key is (null, null).
                ruta.SetKey((Api.Sesion?.EmpresaId, Api.Sesion?.UsuarioId));
                ruta.CloseComponent();
            }));
            contenido.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// "routes-init" is recorded before any rendering, while "routes-primer-render" follows only
    /// after the first render.
    /// </summary>
    protected override void OnInitialized() => Services.ArranquePos.Marcar("routes-init");

    protected override void OnAfterRender(bool firstRender)
    {
        if (firstRender) Services.ArranquePos.Marcar("routes-primer-render");
    }
}
