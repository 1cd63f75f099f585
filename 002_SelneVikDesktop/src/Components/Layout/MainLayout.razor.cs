/*
 * Builds the app's outer shell by hand with a RenderTreeBuilder. It draws an optional update card,
 * the display-mode selector, a collapsible side menu, the routed page inside a module guard, and
 * bottom navigation bars for phone or tablet layouts. On start it subscribes to the display-mode
 * service's events, registers the Android back handler, loads the company's module capabilities
 * and checks for an update in the background, and Dispose undoes the hooks and subscriptions.
 * Disponible turns the loaded modules, or the local-operation flags, into the yes/no answers that
 * decide which links, bars and CSS classes appear. Update checking and installing share one
 * cancellation source and a _disposed flag, so late results are dropped once the layout is gone.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;
using SelneVik.Desktop.Services;
using SelneVik.Shared.Components;
using SelneVik.Shared.Dto;

namespace SelneVik.Desktop.Components.Layout;

public class MainLayout : LayoutComponentBase, IDisposable
{
    /// <summary>
    /// Cancelled in Dispose, which stops both the background update check and a running download.
    /// Nothing else resets it, so it lasts for the component's whole life.
    /// </summary>
    private readonly CancellationTokenSource _updateLifetime = new();

    /// <summary>
    /// Receives VolverAndroid as its alternative back action in OnInitializedAsync.
    /// </summary>
    [Inject] private RetrocesoRestauranteAndroid Retroceso { get; set; } = default!;

    [Inject] private ModoVisualizacionService Modo { get; set; } = default!;
    [Inject] private DesktopUpdateService Updates { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private SelneVik.Shared.Clients.PosApiClient Api { get; set; } = default!;
    /// <summary>
    /// Capability modules from the API. The list stays empty when local operation is active at
    /// start or when the request fails, and Disponible then answers from the local flags alone.
    /// </summary>
    private List<CapacidadModulo> modulos = [];
    /// <summary>
    /// Captured only while Modo.Soportado renders the selector. It stays null otherwise, and
    /// PedirSelector then does nothing.
    /// </summary>
    private ModoVisualizacionSelector? selectorModo;
    /// <summary>
    /// Non-null while an update is offered; it is what makes BuildRenderTree draw the update card,
    /// and DismissUpdate clears it.
    /// </summary>
    private PosUpdateInfo? _update;
    private string? _updateError;
    /// <summary>
    /// True from the start of InstallUpdate until a failure. It disables every button on the card
    /// and blocks a second install.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Latest stage and percentage reported by the installer. When it is null, the card shows the
    /// default stage text and an indeterminate progress bar.
    /// </summary>
    private PosUpdateProgress? _updateProgress;
    /// <summary>
    /// Set first thing in Dispose, so queued update callbacks, progress reports and the
    /// cancellation filter in InstallUpdate all see the layout as gone.
    /// </summary>
    private bool _disposed;

    private bool _menuColapsado;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The card uses sequence numbers 0–66 and the rest of the tree continues from 67, so
        // numbers stay unique whether or not the card is present.
        if (_update is not null)
            RenderUpdateCard(builder, _update);

        if (Modo.Soportado)
        {
            // Permitido and PosPermitido come from the same module checks as the menu. The
            // reference capture lets PedirSelector call Abrir on the selector later.
            builder.OpenComponent<ModoVisualizacionSelector>(67);
            builder.AddComponentParameter(68, "Permitido", Disponible("RESTAURANTE"));
            builder.AddComponentParameter(69, "PosPermitido", Disponible("POS"));
            builder.AddComponentReferenceCapture(70, value => selectorModo = (ModoVisualizacionSelector)value);
            builder.CloseComponent();
        }

        builder.OpenElement(71, "div");
        // Each optional class is either its name or empty, joined with spaces. For example, a
        // collapsed menu in tablet restaurant mode gives "shell native-app-shell menu-colapsado
        // tablet-restaurant-shell ", and the extra spaces are harmless in a class list.
        // restaurante-movil-pagina needs a non-tablet restaurant phone whose path is restaurante
        // or restaurante/disponibilidad.
        builder.AddAttribute(72, "class", "shell native-app-shell "
            + (_menuColapsado ? "menu-colapsado" : "") + " "
            + (EsMovil ? "mobile-restaurant-shell" : "") + " "
            + (EsTabletRestaurante ? "tablet-restaurant-shell" : "") + " "
            + (EsMovilRestaurante && !Modo.Tablet && (EnRestauranteMovil || EnDisponibilidadMovil) ? "restaurante-movil-pagina" : ""));
        builder.OpenComponent<PosToastHost>(73);
        builder.CloseComponent();
        builder.AddMarkupContent(74, "\r\n    ");

        RenderMenu(builder);

        if (EsMovil)
            RenderMobileHeader(builder);

        RenderContent(builder);

        // POS phones get the sell/cash/more bar.
        if (EsMovilPos)
            RenderMobilePosNav(builder);

        // On a restaurant tablet the bottom bar is left out while the path is exactly restaurante.
        if (EsTabletRestaurante && !EnRestauranteMovil)
            RenderTabletNav(builder);

        if (EsMovilRestaurante)
            RenderMobileRestaurantNav(builder);

        builder.CloseElement();
    }

    private void RenderUpdateCard(RenderTreeBuilder builder, PosUpdateInfo update)
    {
        builder.OpenElement(0, "aside");
        builder.AddAttribute(1, "class", "desktop-update-card");
        builder.AddAttribute(2, "aria-labelledby", "desktop-update-title");
        builder.AddAttribute(3, "aria-busy", _updating);

        builder.OpenElement(4, "header");
        builder.AddMarkupContent(5, "<span class=\"update-card-icon\" aria-hidden=\"true\"><svg width=\"22\" height=\"22\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.8\" viewBox=\"0 0 24 24\"><path d=\"M12 3v12m-5-5 5 5 5-5M4 16v5h16v-5\"></path></svg></span>");
        builder.OpenElement(6, "div");
        builder.AddMarkupContent(7, "<span class=\"update-card-kicker\">SELNEVIK · ESCRITORIO</span>");
        builder.OpenElement(8, "h2");
        builder.AddAttribute(9, "id", "desktop-update-title");
        builder.AddContent(10, _updating ? "Actualizando tu POS" : "Hay una nueva versión");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "type", "button");
        builder.AddAttribute(13, "class", "update-card-close");
        builder.AddAttribute(14, "aria-label", "Recordar la actualización más tarde");
        // Blazor omits a disabled attribute whose value is false, so the button is disabled only
        // during an install.
        builder.AddAttribute(15, "disabled", _updating);
        // Closing and "Más tarde" both just clear _update. No new check runs until the layout is
        // initialized again.
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissUpdate));
        builder.AddMarkupContent(17, "<svg width=\"22\" height=\"22\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.8\" viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"m6 6 12 12M18 6 6 18\"></path></svg>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(18, "\r\n            ");

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "update-card-versions");
        builder.OpenElement(21, "div");
        builder.AddMarkupContent(22, "<span>Versión instalada</span>");
        builder.OpenElement(23, "strong");
        builder.AddContent(24, AppVersion);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(25, "<svg width=\"22\" height=\"22\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.8\" viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M4 12h16m-6-6 6 6-6 6\"></path></svg>");
        builder.OpenElement(26, "div");
        builder.AddMarkupContent(27, "<span>Nueva versión</span>");
        builder.OpenElement(28, "strong");
        builder.AddContent(29, update.Version);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(30, "\r\n            ");
        builder.AddMarkupContent(31, "<p class=\"update-card-description\">Mantén tu equipo al día con las mejoras de SELNEVIK.</p>");

        if (_updating)
        {
            // The percentage is optional: when the installer reports none, the % figure is skipped
            // and the progress element gets no value.
            var porcentaje = _updateProgress?.Porcentaje;
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "update-card-progress");
            builder.AddAttribute(34, "role", "status");
            builder.AddAttribute(35, "aria-live", "polite");
            builder.OpenElement(36, "div");
            builder.OpenElement(37, "span");
            builder.AddContent(38, _updateProgress?.Etapa ?? "Preparando actualización");
            builder.CloseElement();
            if (porcentaje is int valor)
            {
                builder.OpenElement(39, "strong");
                builder.AddContent(40, valor);
                builder.AddContent(41, "%");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(42, "\r\n                    ");
            builder.OpenElement(43, "progress");
            builder.AddAttribute(44, "max", "100");
            // A null value leaves the attribute out, which makes the HTML progress element
            // indeterminate. The invariant culture keeps the number's formatting independent of
            // the device locale.
            builder.AddAttribute(45, "value", porcentaje?.ToString(CultureInfo.InvariantCulture));
            builder.AddAttribute(46, "aria-label", "Progreso de actualización");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Shown after a failed install; InstallUpdate clears it at the start of each new attempt.
        if (_updateError is not null)
        {
            builder.OpenElement(47, "p");
            builder.AddAttribute(48, "class", "update-card-error");
            builder.AddAttribute(49, "role", "alert");
            builder.AddContent(50, _updateError);
            builder.CloseElement();
        }

        builder.AddMarkupContent(51, "<div class=\"update-card-notice\"><svg width=\"22\" height=\"22\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.8\" viewBox=\"0 0 24 24\" aria-hidden=\"true\"><circle cx=\"12\" cy=\"12\" r=\"9\"></circle><path d=\"M12 7v6m0 4h.01\"></path></svg><span>Termina y guarda tu operación antes de instalar. El POS se cerrará y volverá a abrir al finalizar.</span></div>\r\n            ");

        builder.OpenElement(52, "footer");
        builder.OpenElement(53, "button");
        builder.AddAttribute(54, "type", "button");
        builder.AddAttribute(55, "class", "update-card-later");
        builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissUpdate));
        builder.AddAttribute(57, "disabled", _updating);
        builder.AddMarkupContent(58, "Más tarde");
        builder.CloseElement();
        builder.OpenElement(59, "button");
        builder.AddAttribute(60, "type", "button");
        builder.AddAttribute(61, "class", "update-card-install");
        builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, InstallUpdate));
        builder.AddAttribute(63, "disabled", _updating);
        // The label follows the state: in progress, retry after a failure, or a fresh offer.
        builder.AddContent(64, _updating
            ? "Actualización en curso…"
            : _updateError is not null ? "Reintentar actualización" : "Descargar e instalar");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(65, "\r\n            ");
        builder.AddMarkupContent(66, "<small class=\"update-card-trust\">Descarga desde PRITERIA · Verificación de integridad antes de instalar</small>");

        builder.CloseElement();
    }

    private void RenderMenu(RenderTreeBuilder builder)
    {
        builder.OpenElement(75, "nav");
        builder.AddAttribute(76, "class", "topbar " + (_menuColapsado ? "menu-colapsado" : ""));

        builder.OpenElement(77, "button");
        builder.AddAttribute(78, "type", "button");
        builder.AddAttribute(79, "class", "menu-toggle");
        builder.AddAttribute(80, "aria-label", _menuColapsado ? "Mostrar menú de navegación" : "Ocultar menú de navegación");
        builder.AddAttribute(81, "title", _menuColapsado ? "Mostrar menú" : "Ocultar menú");
        builder.AddAttribute(82, "aria-expanded", !_menuColapsado);
        // An event callback created with this component as receiver re-renders it afterwards, so
        // flipping the flag is enough to redraw both the menu and the shell classes.
        builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _menuColapsado = !_menuColapsado));
        builder.AddMarkupContent(84, "<svg width=\"22\" height=\"22\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.8\" viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M4 6h16M4 12h16M4 18h16\"></path></svg>");
        builder.CloseElement();
        builder.AddMarkupContent(85, "\r\n        ");
        builder.AddMarkupContent(86, "<div class=\"nav-brand\"><img src=\"_content/SelneVik.Shared/logo.png\" alt=\"SELNEVIK\"><span>OPERACIÓN DIARIA</span></div>");

        // Shown only for POS without restaurant. With the restaurant module, an empty root path is
        // redirected to restaurante in OnInitializedAsync, except in POS phone mode.
        if (MostrarPuntoDeVenta)
        {
            builder.OpenComponent<NavLink>(87);
            builder.AddComponentParameter(88, "class", "nav-link");
            builder.AddComponentParameter(89, "href", "");
            builder.AddComponentParameter(90, "Match", NavLinkMatch.All);
            builder.AddAttribute(91, "ChildContent", (RenderFragment)(b => b.AddContent(92, "Punto de venta")));
            builder.CloseComponent();
        }

        // Cash handling needs the POS module plus either the cash permission or platform admin on
        // the current session. A null session hides the link.
        if (Disponible("POS")
            && (Api.Sesion?.PuedeGestionarCaja == true || Api.Sesion?.EsAdminPlataforma == true))
            AddNavLink(builder, 93, "caja", "Turno y cierre de caja");

        if (Disponible("RESTAURANTE"))
            AddNavLink(builder, 98, "restaurante", "Mesas y cocina");

        // Inventory needs both the module and either the inventory permission or platform admin.
        if (Disponible("INVENTARIO") && PuedeModificarInventario)
            AddNavLink(builder, 103, "inventario", "Entradas y salidas de inventario");

        if (Disponible("POS"))
            AddNavLink(builder, 108, "mercado-pago", "Mercado Pago");

        // Printers and guided setup appear for every company, even when no modules were loaded.
        AddNavLink(builder, 113, "impresoras", "Configuración de impresoras");

        if (Disponible("POS"))
            AddNavLink(builder, 118, "bascula", "Configuración de báscula");

        // Past the last block in use (232–237), so these sequence numbers stay unique.
        if (Disponible("RESTAURANTE"))
        {
            AddNavLink(builder, 238, "restaurante/configuracion", "Configuración de restaurante");
            AddNavLink(builder, 243, "restaurante/disponibilidad", "Disponibilidad del menú");
        }

        AddNavLink(builder, 248, "configuracion-guiada", "Configuración guiada");

        if (Modo.Soportado)
        {
            // Offered only when the device supports display modes, which is the same condition
            // under which the selector itself is rendered.
            builder.OpenElement(123, "button");
            builder.AddAttribute(124, "type", "button");
            builder.AddAttribute(125, "class", "nav-link mobile-mode-nav");
            builder.AddAttribute(126, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Modo.AbrirSelector));
            builder.AddMarkupContent(127, "Modo de visualización");
            builder.CloseElement();
        }

        builder.OpenComponent<SyncStatus>(128);
        builder.CloseComponent();
        builder.AddMarkupContent(129, "\r\n        ");

        builder.OpenElement(130, "div");
        builder.AddAttribute(131, "class", "nav-footer");
        builder.AddMarkupContent(132, "<strong>Todo listo para vender.</strong>Ventas e inventario conectados a tu empresa.");
        builder.OpenElement(133, "small");
        builder.AddAttribute(134, "class", "app-version");
        builder.AddMarkupContent(135, "Versión instalada ");
        // Version and build strings come from the MAUI app info of the running package.
        builder.AddContent(136, AppVersion);
        builder.AddMarkupContent(137, " · código ");
        builder.AddContent(138, AppBuild);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderMobileHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(139, "header");
        builder.AddAttribute(140, "class", "mobile-shell-header");
        builder.OpenElement(141, "div");
        builder.OpenElement(142, "strong");
        // The titles follow the mode: EsMovilPos selects the POS texts, and anything else gets the
        // restaurant texts.
        builder.AddContent(143, EsMovilPos ? "Punto de venta" : "Restaurante");
        builder.CloseElement();
        builder.OpenElement(144, "span");
        builder.AddContent(145, EsMovilPos ? "Venta en mostrador" : "Servicio de restaurante");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(146, "button");
        builder.AddAttribute(147, "type", "button");
        builder.AddAttribute(148, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Modo.AbrirSelector));
        builder.AddAttribute(149, "aria-label", "Cambiar modo de visualización");
        builder.OpenComponent<IconoRestauranteMovil>(150);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(151, "main");
        builder.AddAttribute(152, "class", "content");
        builder.OpenComponent<ModoPruebaBanner>(153);
        builder.CloseComponent();
        builder.OpenComponent<AvisoCapacidadEmpresa>(154);
        builder.CloseComponent();
        // The routed page is nested in GlobalErrorBoundary and then ModuloProtegido. The test-mode
        // banner and capacity notice sit outside that boundary.
        builder.OpenComponent<GlobalErrorBoundary>(155);
        builder.AddAttribute(156, "ChildContent", (RenderFragment)(limite =>
        {
            limite.OpenComponent<ModuloProtegido>(157);
            // Layouts re-render when the router hands them a new Body, so Ruta follows the current
            // address after each navigation.
            limite.AddComponentParameter(158, "Ruta", Navigation.Uri);
            limite.AddComponentParameter(159, "AbrirContratacion", EventCallback.Factory.Create<string>(this, AbrirContratacion));
            limite.AddAttribute(160, "ChildContent", (RenderFragment)(modulo => modulo.AddContent(161, Body)));
            limite.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void RenderMobilePosNav(RenderTreeBuilder builder)
    {
        builder.OpenElement(162, "nav");
        builder.AddAttribute(163, "class", "mobile-shell-nav");
        builder.AddAttribute(164, "aria-label", "Navegación móvil POS");

        builder.OpenComponent<NavLink>(165);
        builder.AddComponentParameter(166, "href", "");
        // Match All makes Vender active only on the empty root path, not on every page beneath it.
        builder.AddComponentParameter(167, "Match", NavLinkMatch.All);
        builder.AddAttribute(168, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<IconoRestauranteMovil>(169);
            b.AddComponentParameter(170, "Nombre", "producto");
            b.CloseComponent();
            b.AddContent(171, "Vender");
        }));
        builder.CloseComponent();

        // AddIconNavLink takes six sequence numbers, so 172 and 178 keep this bar within 172–183,
        // and the tablet bar starts at 184.
        AddIconNavLink(builder, 172, "caja", "caja", "Caja", enSpan: false);
        AddIconNavLink(builder, 178, "pos/mas", "mas", "Más", enSpan: false);

        builder.CloseElement();
    }

    private void RenderTabletNav(RenderTreeBuilder builder)
    {
        builder.OpenElement(184, "nav");
        builder.AddAttribute(185, "class", "tablet-bottom-nav");
        builder.AddAttribute(186, "aria-label", "Navegación del restaurante");

        // These are plain anchors rather than NavLink, so these two entries never get an active
        // class. The cocina entry passes the mobile view in the query string.
        builder.OpenElement(187, "a");
        builder.AddAttribute(188, "href", "restaurante");
        builder.OpenComponent<IconoRestauranteMovil>(189);
        builder.AddComponentParameter(190, "Nombre", "mesas");
        builder.CloseComponent();
        builder.AddMarkupContent(191, "<span>Mesas y cuentas</span>");
        builder.CloseElement();

        builder.OpenElement(192, "a");
        builder.AddAttribute(193, "href", "restaurante?movil=cocina");
        builder.OpenComponent<IconoRestauranteMovil>(194);
        builder.AddComponentParameter(195, "Nombre", "cocina");
        builder.CloseComponent();
        builder.AddMarkupContent(196, "<span>Cocina</span>");
        builder.CloseElement();

        if (Disponible("POS"))
            AddIconNavLink(builder, 197, "caja", "caja", "Caja", enSpan: true);

        AddIconNavLink(builder, 203, "restaurante/mas", "mas", "Más", enSpan: true);

        builder.CloseElement();
    }

    private void RenderMobileRestaurantNav(RenderTreeBuilder builder)
    {
        builder.OpenElement(209, "nav");
        builder.AddAttribute(210, "class", "mobile-shell-nav");
        builder.AddAttribute(211, "aria-label", "Navegación móvil");

        builder.OpenElement(212, "button");
        builder.AddAttribute(213, "type", "button");
        // Mesas counts as active on the restaurante page for any view except PEDIDOS, so the two
        // buttons are never active together.
        builder.AddAttribute(214, "class", EnRestauranteMovil && Modo.VistaRestaurante != "PEDIDOS" ? "active" : "");
        builder.AddAttribute(215, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavegarMovil("MESAS")));
        builder.OpenComponent<IconoRestauranteMovil>(216);
        builder.AddComponentParameter(217, "Nombre", "mesas");
        builder.CloseComponent();
        builder.AddContent(218, "Mesas y cuentas");
        builder.CloseElement();

        builder.OpenElement(219, "button");
        builder.AddAttribute(220, "type", "button");
        builder.AddAttribute(221, "class", EnRestauranteMovil && Modo.VistaRestaurante == "PEDIDOS" ? "active" : "");
        builder.AddAttribute(222, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavegarMovil("PEDIDOS")));
        builder.OpenComponent<IconoRestauranteMovil>(223);
        builder.AddComponentParameter(224, "Nombre", "pedidos");
        builder.CloseComponent();
        builder.AddContent(225, "Pedidos");
        builder.CloseElement();

        if (Disponible("POS"))
            AddIconNavLink(builder, 226, "caja", "caja", "Caja", enSpan: false);

        AddIconNavLink(builder, 232, "restaurante/mas", "mas", "Más", enSpan: false);

        builder.CloseElement();
    }

    /// <summary>
    /// Uses sequence numbers seq to seq+4, which is why callers in RenderMenu step by five (93, 98,
    /// 103 …). Reusing a number inside another block would confuse the renderer's diff.
    /// </summary>
    private static void AddNavLink(RenderTreeBuilder builder, int seq, string href, string texto)
    {
        builder.OpenComponent<NavLink>(seq);
        builder.AddComponentParameter(seq + 1, "class", "nav-link");
        builder.AddComponentParameter(seq + 2, "href", href);
        builder.AddAttribute(seq + 3, "ChildContent", (RenderFragment)(b => b.AddContent(seq + 4, texto)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses seq to seq+5, so callers step by six. With enSpan the text is written as raw markup
    /// inside a span, as the tablet bar uses it; otherwise it is added as encoded text next to the
    /// icon.
    /// </summary>
    private static void AddIconNavLink(RenderTreeBuilder builder, int seq, string href, string icono, string texto, bool enSpan)
    {
        builder.OpenComponent<NavLink>(seq);
        builder.AddComponentParameter(seq + 1, "href", href);
        builder.AddAttribute(seq + 2, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<IconoRestauranteMovil>(seq + 3);
            b.AddComponentParameter(seq + 4, "Nombre", icono);
            b.CloseComponent();
            if (enSpan)
                b.AddMarkupContent(seq + 5, "<span>" + texto + "</span>");
            else
                b.AddContent(seq + 5, texto);
        }));
        builder.CloseComponent();
    }

    private bool VolverAndroid()
    {
        // Returns false, leaving the back press to the platform, outside mobile modes or when
        // already on the mode's home path: "" for POS and "restaurante" otherwise. For example, on
        // "caja?x=1" in restaurant mode the path becomes "caja", so it navigates to restaurante
        // and reports the press as handled. The comparison is exact, unlike EnRestauranteMovil.
        if (!EsMovil || Navigation.ToBaseRelativePath(Navigation.Uri).Split('?', '#')[0].Trim('/')
            == (EsMovilPos ? "" : "restaurante")) return false;
        // Navigation is posted through InvokeAsync so it runs on the component's dispatcher. It is
        // not awaited because the caller needs the bool at once.
        _ = InvokeAsync(() => Navigation.NavigateTo(EsMovilPos ? "/" : "restaurante"));
        return true;
    }

    /// <summary>
    /// Reduces the address to a bare path: base-relative, with the query and fragment cut off and
    /// slashes trimmed, so "restaurante/?movil=cocina" becomes "restaurante".
    /// </summary>
    private bool EnRestauranteMovil =>
        Navigation.ToBaseRelativePath(Navigation.Uri).Split('?', '#')[0].Trim('/')
            .Equals("restaurante", StringComparison.OrdinalIgnoreCase);

    private bool EnDisponibilidadMovil =>
        Navigation.ToBaseRelativePath(Navigation.Uri).Split('?', '#')[0].Trim('/')
            .Equals("restaurante/disponibilidad", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Mode flags count only when the matching module is available, so a phone in restaurant mode
    /// without that module gets the non-mobile shell.
    /// </summary>
    private bool EsMovilRestaurante => Modo.Movil && Disponible("RESTAURANTE");
    private bool EsTabletRestaurante => Modo.Tablet && Disponible("RESTAURANTE");
    private bool EsMovilPos => Modo.MovilPos && Disponible("POS");
    private bool EsMovil => EsMovilRestaurante || EsMovilPos;

    /// <summary>
    /// Mode events may arrive outside the renderer's dispatcher, so the re-render is queued through
    /// InvokeAsync.
    /// </summary>
    private void ActualizarModo() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Does nothing when the selector was never rendered and so never captured.
    /// </summary>
    private void PedirSelector() => InvokeAsync(async () =>
    {
        if (selectorModo is not null) await selectorModo.Abrir();
    });

    private void NavegarMovil(string vista)
    {
        // On the restaurante page the view is switched in place. From anywhere else it navigates
        // with the view lowercased in the query, e.g. PEDIDOS gives restaurante?movil=pedidos.
        if (Navigation.ToBaseRelativePath(Navigation.Uri).Split('?', '#')[0].Trim('/') == "restaurante")
            Modo.MostrarVista(vista);
        else
            Navigation.NavigateTo("restaurante?movil=" + vista.ToLowerInvariant());
    }

    /// <summary>The subscription portal is on the server that servidor.txt names.</summary>
    private Task AbrirContratacion(string ruta) =>
        Microsoft.Maui.ApplicationModel.Launcher.Default.OpenAsync(
            new Uri(Api.ApiBaseAddress, ruta.TrimStart('/')));

    private string AppVersion => Microsoft.Maui.ApplicationModel.AppInfo.Current.VersionString;
    private string AppBuild => Microsoft.Maui.ApplicationModel.AppInfo.Current.BuildString;

    protected override async Task OnInitializedAsync()
    {
        // The order matters: the root redirect below depends on Disponible, so it must come after
        // modulos is loaded.
        Modo.Cambio += ActualizarModo;
        Modo.SelectorSolicitado += PedirSelector;
        Retroceso.Alternativo = VolverAndroid;
        if (!Api.OperacionLocalActiva)
        {
            // Any failure leaves an empty list, and the menu then keeps only its unconditional
            // links.
            try { modulos = await Api.GetCapacidades(); }
            catch { modulos = []; }
        }
        // An empty path is redirected to restaurante when that module is available, unless in POS
        // phone mode. replace: true keeps the empty root out of the history.
        if (Navigation.ToBaseRelativePath(Navigation.Uri).Split('?', '#')[0].Trim('/').Length == 0
            && Disponible("RESTAURANTE") && !EsMovilPos)
            Navigation.NavigateTo("restaurante", replace: true);
        // Started without awaiting, so initialization and the first render do not wait on the
        // network. The method swallows its own exceptions.
        _ = CheckForUpdatesAsync();
    }

    private async Task CheckForUpdatesAsync()
    {
        try
        {
            var update = await Updates.CheckAsync(_updateLifetime.Token);
            // Disposal can happen during the check, so _disposed is tested after the await and
            // again inside the dispatched call before any state is touched.
            if (_disposed || update is null) return;
            await InvokeAsync(() =>
            {
                if (_disposed) return;
                _update = update;
                StateHasChanged();
            });
        }
        catch
        {
            // La actualización nunca debe impedir que el POS continúe operando.
        }
    }

    /// <summary>
    /// The click's event callback re-renders the layout, so clearing the offer removes the card.
    /// </summary>
    private void DismissUpdate() => _update = null;

    private async Task InstallUpdate()
    {
        // Repeated clicks during an install are ignored, and each new attempt starts without the
        // previous error or progress.
        if (_update is null || _updating) return;
        _updating = true;
        _updateError = null;
        _updateProgress = null;
        // Reports are forwarded to the dispatcher. Reports that arrive after disposal, or after a
        // failure reset _updating, are dropped, so a late report cannot bring the bar back.
        var progress = new Progress<PosUpdateProgress>(p =>
        {
            if (_disposed) return;
            _ = InvokeAsync(() =>
            {
                if (_disposed || !_updating) return;
                _updateProgress = p;
                StateHasChanged();
            });
        });
        try
        {
            // A run that completes without an exception leaves _updating set, so the card stays
            // busy with its buttons disabled.
            await Updates.DownloadAndInstallAsync(_update, _updateLifetime.Token, progress);
        }
        catch (OperationCanceledException) when (_disposed)
        {
            // Cierre de la ventana: no se muestra error ni se modifica estado.
        }
        catch (Exception ex)
        {
            // A failure turns the card back into an offer, showing the message and a retry label.
            _updateError = "No se pudo instalar: " + ex.Message;
            _updating = false;
            _updateProgress = null;
        }
    }

    public void Dispose()
    {
        // Delegate equality compares target and method, so only this instance's handler is
        // removed. A handler set by anything else is left in place.
        if (Retroceso.Alternativo == (Func<bool>)VolverAndroid)
            Retroceso.Alternativo = null;
        Modo.Cambio -= ActualizarModo;
        Modo.SelectorSolicitado -= PedirSelector;
        // _disposed is set before Cancel, so the when (_disposed) filter in InstallUpdate already
        // sees true when the download reacts to cancellation.
        _disposed = true;
        _updateLifetime.Cancel();
        _updateLifetime.Dispose();
    }

    /// <summary>
    /// In local operation, POS and RESTAURANTE come from the API's local flags. Any key, including
    /// those two, can also be satisfied by an available module with that key, matched ignoring
    /// case. The local check compares exactly, so callers pass keys in upper case. When local
    /// operation was active at start, modulos is empty, so keys such as INVENTARIO are never
    /// available.
    /// </summary>
    private bool Disponible(string clave) =>
        (Api.OperacionLocalActiva
            && ((clave == "POS" && Api.PosLocalDisponible)
                || (clave == "RESTAURANTE" && Api.RestauranteLocalDisponible)))
        || modulos.Any(x => x.Clave.Equals(clave, StringComparison.OrdinalIgnoreCase) && x.Disponible);

    /// <summary>
    /// A null session yields false on both sides.
    /// </summary>
    private bool PuedeModificarInventario => Api.Sesion?.EsAdminPlataforma == true
        || Api.Sesion?.PuedeModificarInventario == true;

    /// <summary>
    /// True only for companies that have POS without the restaurant module.
    /// </summary>
    private bool MostrarPuntoDeVenta => Disponible("POS") && !Disponible("RESTAURANTE");
}
