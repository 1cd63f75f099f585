/*
 * Gates a page's content behind the company's module license. Resolver maps the route in Ruta to a
 * module key and display name. Validar decides whether that module may be used, and
 * BuildRenderTree then shows one of four things: a checking message, an error with retry, a
 * ContratarModulo offer, or the wrapped ChildContent. Validation runs when Ruta changes and again
 * on retry, while the client's RestriccionPlan event can switch the view to blocked at any time
 * through Bloquear. Every one of these paths bumps the shared revision counter, so a Validar that
 * finishes late discards its result instead of overwriting newer state.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SelneVik.Shared.Clients;
using SelneVik.Shared.Dto;

namespace SelneVik.Shared.Components;

public class ModuloProtegido : ComponentBase, IDisposable
{
    [Inject] private PosApiClient Api { get; set; } = null!;
    [Parameter, EditorRequired] public string Ruta { get; set; } = "";
    private string? moduleKey;
    private string moduleName = "Módulo";
    [Parameter] public bool MostrarSuscripcion { get; set; } = false;
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public EventCallback<string> AbrirContratacion { get; set; }

    private bool validando = true;
    private string? errorValidacion;
    private string? estado;
    private string? ultimaRuta;
    private bool autorizado;
    private bool licenciaVencida;
    private bool disposed;
    private int revision;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (validando)
        {
            builder.AddMarkupContent(0, "<main class=\"module-check\" role=\"status\">Validando los módulos de tu paquete…</main>");
            return;
        }
        if (errorValidacion != null)
        {
            builder.OpenElement(1, "section");
            builder.AddAttribute(2, "class", "module-blocked");
            builder.AddAttribute(3, "role", "alert");
            builder.AddMarkupContent(4, "<h1>No se pudo validar el paquete</h1>");
            builder.OpenElement(5, "p");
            builder.AddContent(6, errorValidacion);
            builder.CloseElement();
            builder.OpenElement(7, "button");
            builder.AddAttribute(8, "class", "btn");
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RevalidarAcceso));
            builder.AddContent(10, "Reintentar");
            builder.CloseElement();
            builder.CloseElement();
            return;
        }
        if (!autorizado)
        {
            builder.OpenComponent<ContratarModulo>(11);
            builder.AddComponentParameter(12, "Clave", moduleKey);
            builder.AddComponentParameter(13, "Nombre", moduleName);
            builder.AddComponentParameter(14, "Mensaje", estado);
            builder.AddComponentParameter(15, "LicenciaVencida", licenciaVencida);
            builder.AddComponentParameter(16, "Revalidar", EventCallback.Factory.Create(this, RevalidarAcceso));
            builder.AddComponentParameter(17, "AbrirContratacion", EventCallback.Factory.Create<string>(this, AbrirContratacion));
            // Keying on the module key plus the expiry flag makes Blazor build a fresh
            // ContratarModulo whenever either changes, instead of reusing an instance with old
            // internal state.
            builder.SetKey((moduleKey, licenciaVencida));
            builder.CloseComponent();
            return;
        }
        builder.AddContent(18, ChildContent);
    }

    protected override void OnInitialized()
    {
        // Subscribed once per instance; the matching unsubscribe in Dispose must stay paired, or
        // the client's event keeps a reference to this component after it is removed.
        Api.RestriccionPlan += Bloquear;
    }

    protected override async Task OnParametersSetAsync()
    {
        // Parameters are set again on every parent render, so validation runs only when Ruta
        // actually differs. The expired-license flag is reset because it belonged to the previous
        // route.
        if (ultimaRuta == Ruta) return;
        ultimaRuta = Ruta;
        var quien = Resolver(Ruta); (moduleKey,moduleName)=quien;
        licenciaVencida = false;
        await Validar();
    }

    private void Bloquear(AvisoRestriccionPlan aviso)
    {
        if (disposed) return;
        var ruta = Uri.TryCreate(Ruta, UriKind.Absolute, out var uri) ? uri.AbsolutePath : Ruta.Split('?', '#')[0];
        ruta = ruta.TrimEnd('/').ToLowerInvariant();
        if (ruta is "/suscripcion" or "/subscripcion") return;
        // InvokeAsync runs the update on the component's dispatcher, as StateHasChanged requires.
        // disposed is checked again because disposal can happen before this runs, and incrementing
        // revision voids any validation still in flight.
        _ = InvokeAsync(() =>
        {
            if (disposed) return;
            revision++;
            autorizado = false;
            validando = false;
            errorValidacion = null;
            licenciaVencida = aviso.LicenciaVencida;
            estado = aviso.Mensaje;
            // Without a module in the notice, the route's key and name are kept; underscores
            // become spaces for display, so "PEDIDOS_QR" shows as "PEDIDOS QR".
            if (!string.IsNullOrWhiteSpace(aviso.Modulo))
            {
                moduleKey = aviso.Modulo;
                moduleName = aviso.Modulo.Replace('_', ' ');
            }
            StateHasChanged();
        });
    }

    private Task RevalidarAcceso() => Validar(recargar: true);

    private async Task Validar(bool recargar = false)
    {
        // Captures a new revision and copies moduleKey, because Bloquear may change both during
        // the awaits below.
        var actual = ++revision;
        var key = moduleKey;
        autorizado = false;
        validando = true;
        errorValidacion = null;
        try
        {
            string? motivo = null;
            bool permitido;
            // Checks run in order. An expired license blocks unless the subscription now allows
            // operating, and a route with no key is always allowed. POS and RESTAURANTE pass
            // without a server call when the client reports local operation; otherwise
            // capabilities decide.
            if (licenciaVencida && !(await Api.Suscripcion()).PuedeOperar)
            { permitido = false; motivo = "Renueva tu suscripción para continuar."; }
            else if (key == null) permitido = true;
            else if (key == "POS" && Api.OperacionLocalActiva && Api.PosLocalDisponible) permitido = true;
            else if (key == "RESTAURANTE" && Api.RestauranteEnModoLocal) permitido = true;
            else
            {
                var caps = recargar ? await Api.RecargarCapacidades() : await Api.GetCapacidades();
                // The formulas page resolves to INVENTARIO but is matched by name so an available
                // RESTAURANTE or INVENTARIO unlocks it, and PEDIDOS_QR accepts POS or RESTAURANTE.
                // Both leave motivo null, so the generic requires-contract message is used.
                if (Resolver(Ruta).name == "Fórmulas y recetas")
                    permitido = caps.Any(x => x.Clave is "RESTAURANTE" or "INVENTARIO" && x.Disponible);
                else if (key == "PEDIDOS_QR")
                    permitido = caps.Any(x => x.Clave is "POS" or "RESTAURANTE" && x.Disponible);
                else
                {
                var modulo = caps.FirstOrDefault(x => x.Clave.Equals(key, StringComparison.OrdinalIgnoreCase));
                permitido = modulo?.Disponible ?? false;
                // A module absent from the capabilities, or neither in the plan nor added for the
                // company, is reported as not licensed. If it is in the plan or added, the message
                // depends on HabilitadoSucursal: license-level when true, branch-disabled when
                // false.
                motivo = modulo is null
                    ? $"{moduleName} no forma parte de la licencia contratada."
                    : modulo.IncluidoEnPlan || modulo.AdicionalEmpresa
                        ? modulo.HabilitadoSucursal ? "La licencia vigente no habilita este módulo." : $"{moduleName} está desactivado para la sucursal seleccionada."
                        : $"{moduleName} no forma parte de la licencia contratada.";
                }
            }
            // A stale or disposed run exits here; finally still runs but skips clearing validando
            // for the same reason.
            if (disposed || actual != revision) return;
            autorizado = permitido;
            estado = permitido ? null : motivo ?? $"{moduleName} requiere contratación.";
            if (permitido) licenciaVencida = false;
        }
        catch (Exception ex)
        {
            // Exceptions feed the error view with its retry button, again only for the current
            // run.
            if (!disposed && actual == revision) errorValidacion = ex.Message;
        }
        finally
        {
            if (!disposed && actual == revision) validando = false;
        }
    }

    public void Dispose()
    {
        disposed = true;
        revision++;
        Api.RestriccionPlan -= Bloquear;
    }

    private static (string? key,string name) Resolver(string ruta)
    {
        string path = ruta;
        if (Uri.TryCreate(ruta, UriKind.Absolute, out var uri)) path = uri.AbsolutePath;
        path = "/" + path.Split('?', '#')[0].Trim('/').ToLowerInvariant();
        if (path.StartsWith("/planeacion/", StringComparison.Ordinal)) return ("PLANEACION","Planeación");
        if (path.StartsWith("/restaurante/", StringComparison.Ordinal)) return ("RESTAURANTE","Restaurante");
        if (path.StartsWith("/pedidos-qr/", StringComparison.Ordinal)) return ("PEDIDOS_QR","Pedidos QR");
        if (path == "/mercado-pago" || path.StartsWith("/mercado-pago/", StringComparison.Ordinal)) return ("POS","Mercado Pago Point");
        return path switch
        {
            "/" or "/pos" or "/caja" or "/bascula" => ("POS", "Punto de venta y caja"),
            "/catalogos" or "/productos" or "/inventario" => ("INVENTARIO", "Inventario y catálogo de productos"),
            "/compras" => ("COMPRAS", "Compras"),
            "/ventas" or "/analisis/ventas" => ("REPORTES", "Ventas e historial"),
            "/dashboard" or "/cortes" or "/portal" or "/acceso" or "/reportes" => ("REPORTES", "Reportes y resumen del negocio"),
            "/restaurante" or "/restaurante/configuracion" => ("RESTAURANTE", "Restaurante"),
            "/pedidos-qr" => ("PEDIDOS_QR", "Pedidos QR para recoger"),
            "/planeacion" => ("PLANEACION", "Planeación y rentabilidad"),
            "/formulas" => ("INVENTARIO", "Fórmulas y recetas"),
            "/finanzas" => ("FINANZAS", "Finanzas y gastos"),
            "/iq" => ("PRITERIA_IQ", "PRITERIA IQ"),
            "/facturacion" => ("FACTURACION", "Facturación electrónica"),
            "/crecimiento" => ("CRECIMIENTO", "Clientes y eventos"),
            "/turnos" => (null, ""),
            _ => (null, "")
        };
    }
}
