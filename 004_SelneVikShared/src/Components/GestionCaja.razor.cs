/*
 * Renders the point-of-sale screen for cash-register shifts and sends its server calls through
 * PosApiClient. BuildRenderTree draws one of two states from the same fields. While _resumen is
 * null it shows a branch and register picker with an opening form; once a summary is loaded it
 * shows the open-shift dashboard with totals, cash movements, partial cuts and the closing count.
 * The opening, movement, cut and close handlers share one guard: return if _busy, set it,
 * validate, call the API (after a ConfirmacionCaja prompt for all but the cut), store the result
 * and report through _error or _ok, then clear _busy in finally. CargarCajasAsync reloads the
 * register list and reselects an open register; opening and closing both end by calling it.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using SelneVik.Shared.Clients;
using SelneVik.Shared.Dto;
using SelneVik.Shared.Printing;

namespace SelneVik.Shared.Components;

/// <summary>
/// Builds its markup by hand in BuildRenderTree instead of from a template, so every element,
/// attribute and text node is added through RenderTreeBuilder calls with fixed sequence numbers.
/// </summary>
public class GestionCaja : ComponentBase
{
    /// <summary>
    /// Attribute name stamped on every element so the component's scoped styles match. The markup
    /// literals below hardcode the same value, so changing it means changing both.
    /// </summary>
    private const string Scope = "b-feszr08aka";

    /// <summary>
    /// Printing service used for the cut ticket. It also supplies the local configuration that
    /// picks which register to prepare for offline work.
    /// </summary>
    [Inject] private IImpresionPos Impresion { get; set; } = null!;
    /// <summary>
    /// JavaScript interop, used only to reach the browser clipboard when copying the authorization
    /// code.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;
    /// <summary>
    /// Server client that supplies branches, registers, summaries and all shift operations. Its
    /// Sesion drives the permission check, and its local-mode flags decide whether a register gets
    /// prepared for offline operation.
    /// </summary>
    [Inject] private PosApiClient Api { get; set; } = null!;

    /// <summary>
    /// Target of both "Volver al POS" links, in the restricted view and in the normal header.
    /// </summary>
    [Parameter] public string VolverUrl { get; set; } = "/pos";

    /// <summary>
    /// Confirmation dialog instance, filled by the component reference capture at the end of
    /// BuildRenderTree. Handlers dereference it with ! because they can only run after a render has
    /// captured it.
    /// </summary>
    private ConfirmacionCaja? _confirmacion;

    /// <summary>
    /// Reentrancy flag for the register-choice, opening, movement, cut and close handlers. A second
    /// click that arrives while one of them awaits the server returns immediately instead of
    /// sending a duplicate request.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// True while CargarCajasAsync runs. It shows the loading line, disables the fieldset and stops
    /// a nested reload from starting.
    /// </summary>
    private bool _cargando;
    /// <summary>
    /// Active tab of the shift dashboard, compared by its literal text: "Resumen", "Movimientos" or
    /// "Cerrar caja". LimpiarCaptura resets it to "Resumen".
    /// </summary>
    private string _vista = "Resumen";
    /// <summary>
    /// Only branches marked Activa are kept, in the order the server returned them; the first one
    /// becomes the initial selection.
    /// </summary>
    private List<Sucursal> _sucursales = new();
    /// <summary>
    /// Active registers of the selected branch. It is replaced on every reload, so CajaInfo
    /// instances held in other fields may be older copies with a stale Estatus.
    /// </summary>
    private List<CajaInfo> _cajas = new();
    /// <summary>
    /// Branch whose registers are listed. Guid.Empty means none was chosen, and CargarCajasAsync
    /// then asks for registers with a null branch.
    /// </summary>
    private Guid _sucursalId;
    private CajaInfo? _seleccionada;          // caja con turno abierto que se está operando
    /// <summary>
    /// Set only by AbrirAsync and cleared on cancel, on confirmation and on reload, so it and
    /// _seleccionada are never both set by these handlers.
    /// </summary>
    private CajaInfo? _abrirCajaSel;           // caja cerrada sobre la que se está capturando apertura
    /// <summary>
    /// Summary of the selected open shift. Non-null switches the page from the picker to the
    /// dashboard. Each API call that changes the shift replaces it with the server's updated copy.
    /// </summary>
    private ResumenCaja? _resumen;
    /// <summary>
    /// Opening float offered in the opening form. LimpiarCaptura does not reset it, so an edited
    /// value carries over to the next register opened.
    /// </summary>
    private decimal _fondo = 500m;
    /// <summary>
    /// Amount for the next cash movement. MovimientoAsync rejects zero or negative values and
    /// resets it to 0 after a successful post.
    /// </summary>
    private decimal _movMonto;
    /// <summary>
    /// Counted cash for the close. Null means the field is empty, which keeps the close button
    /// disabled and hides the difference preview.
    /// </summary>
    private decimal? _contado;
    private string? _movNota;
    private string? _notasCierre;
    /// <summary>
    /// At most one error and one success banner are shown. Most handlers clear _error before
    /// calling the server, and SeleccionarAsync clears both.
    /// </summary>
    private string? _error, _ok;
    private decimal? _diferencia;

    /// <summary>
    /// Sequence numbers must stay literal and unique per source position, because the renderer
    /// diffs renders by them. New elements need fresh numbers rather than renumbering the existing
    /// ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(titulo => titulo.AddMarkupContent(2, "SELNEVIK — Turno y cierre de caja")));
        builder.CloseComponent();

        // Evaluated on every render from the current session, so a session change takes effect on
        // the next render. The confirmation component below is rendered in both branches.
        if (!PuedeGestionarCaja)
        {
            builder.OpenElement(3, "section");
            builder.AddAttribute(4, "class", "cash-workspace cash-access-denied");
            builder.AddAttribute(5, Scope);
            builder.OpenElement(6, "header");
            builder.AddAttribute(7, "class", "cash-page-head");
            builder.AddAttribute(8, Scope);
            builder.AddMarkupContent(9, "<div b-feszr08aka><span class=\"cash-eyebrow\" b-feszr08aka>CONTROL DE EFECTIVO</span><h1 b-feszr08aka>Turno y cierre de caja</h1><p b-feszr08aka>Este módulo está protegido por permisos.</p></div>");
            builder.OpenElement(10, "a");
            builder.AddAttribute(11, "class", "btn ghost cash-back");
            builder.AddAttribute(12, "href", VolverUrl);
            builder.AddAttribute(13, Scope);
            builder.AddMarkupContent(14, "← Volver al POS");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(15, "\r\n    ");
            builder.AddMarkupContent(16, "<div class=\"alerta\" role=\"alert\" b-feszr08aka><strong b-feszr08aka>Acceso restringido</strong><br b-feszr08aka>Tu usuario puede operar ventas, pero no tiene permiso para abrir, mover efectivo, hacer cortes o cerrar caja. Solicita a un administrador que active “Puede gestionar apertura, movimientos y cierre de caja” en tu usuario.</div>");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(17, "section");
            builder.AddAttribute(18, "class", "cash-workspace");
            builder.AddAttribute(19, Scope);
            builder.OpenElement(20, "header");
            builder.AddAttribute(21, "class", "cash-page-head");
            builder.AddAttribute(22, Scope);
            builder.AddMarkupContent(23, "<div b-feszr08aka><span class=\"cash-eyebrow\" b-feszr08aka>CONTROL OPERATIVO</span><h1 b-feszr08aka>Gestión de caja</h1><p b-feszr08aka>Monitorea el turno, registra movimientos y realiza el cierre de caja.</p></div>\r\n    ");
            builder.OpenElement(24, "a");
            builder.AddAttribute(25, "class", "btn ghost cash-back");
            builder.AddAttribute(26, "href", VolverUrl);
            builder.AddAttribute(27, Scope);
            builder.AddMarkupContent(28, "← Volver al POS");
            builder.CloseElement();
            builder.CloseElement();

            // Error banner, rendered as plain text content, so messages coming from exceptions are
            // escaped rather than treated as markup.
            if (_error != null)
            {
                builder.OpenElement(29, "div");
                builder.AddAttribute(30, "class", "alerta");
                builder.AddAttribute(31, "role", "alert");
                builder.AddAttribute(32, Scope);
                builder.AddContent(33, _error);
                builder.CloseElement();
            }
            if (_ok != null)
            {
                builder.OpenElement(34, "div");
                builder.AddAttribute(35, "class", "okmsg");
                builder.AddAttribute(36, "role", "status");
                builder.AddAttribute(37, Scope);
                builder.AddContent(38, _ok);
                builder.CloseElement();
            }
            // Shown next to, not instead of, the current content, so the old list stays visible
            // but disabled while reloading.
            if (_cargando)
                builder.AddMarkupContent(39, "<p role=\"status\" class=\"cash-loading\" b-feszr08aka>Cargando cajas y turno…</p>");

            // A disabled fieldset disables every form control inside it. That blocks all inputs
            // and buttons on the page while a handler or reload is in flight; the back links are
            // anchors and stay active.
            builder.OpenElement(40, "fieldset");
            builder.AddAttribute(41, "disabled", _busy || _cargando);
            builder.AddAttribute(42, "class", "cash-page-fields");
            builder.AddAttribute(43, Scope);

            // Picker state: no summary is loaded, either because no open register was found or
            // because a closed one is being prepared for opening.
            if (_resumen == null)
            {
                builder.OpenElement(44, "section");
                builder.AddAttribute(45, "class", "cash-registers");
                builder.AddAttribute(46, Scope);
                builder.OpenElement(47, "div");
                builder.AddAttribute(48, "class", "cash-registers-head");
                builder.AddAttribute(49, Scope);
                builder.AddMarkupContent(50, "<div b-feszr08aka><span class=\"cash-eyebrow\" b-feszr08aka>CONTEXTO DE OPERACIÓN</span><h2 b-feszr08aka>Sucursal y caja</h2><p b-feszr08aka>Selecciona el turno que deseas monitorear.</p></div>\r\n        ");
                builder.OpenElement(51, "div");
                builder.AddAttribute(52, "class", "cash-branch");
                builder.AddAttribute(53, Scope);
                builder.OpenElement(54, "label");
                builder.AddAttribute(55, Scope);
                builder.AddContent(56, "Sucursal");
                builder.OpenElement(57, "select");
                // The branch select is bound by Guid. The binder parses the chosen option's value
                // back into a Guid before the handler stores it and reloads the registers of that
                // branch.
                builder.AddAttribute(58, "value", BindConverter.FormatValue(_sucursalId));
                // Changing branch goes straight into CargarCajasAsync, which drops the current
                // selection and summary before listing the new branch's registers.
                builder.AddAttribute(59, "onchange", EventCallback.Factory.CreateBinder<Guid>(this, async (Guid v) => { _sucursalId = v; await CargarCajasAsync(); }, _sucursalId));
                // Marks that the onchange binder updates the value attribute, so the renderer
                // keeps the select in sync with _sucursalId after the event.
                builder.SetUpdatesAttributeName("value");
                builder.AddAttribute(60, Scope);
                foreach (var s in _sucursales)
                {
                    builder.OpenElement(61, "option");
                    builder.AddAttribute(62, "value", s.Id);
                    builder.AddAttribute(63, Scope);
                    builder.AddContent(64, s.Nombre);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(65, "button");
                builder.AddAttribute(66, "type", "button");
                builder.AddAttribute(67, "class", "btn ghost");
                // Manual refresh; it keeps the current register selected if that register is still
                // open.
                builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CargarCajasAsync));
                builder.AddAttribute(69, Scope);
                builder.AddContent(70, "Actualizar");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(71, "\r\n    ");

                builder.OpenElement(72, "div");
                builder.AddAttribute(73, "class", "cash-register-list");
                builder.AddAttribute(74, Scope);
                // One button per register. Clicking it either loads the shift summary (open) or
                // stages the opening form (anything else).
                foreach (var c in _cajas)
                {
                    // Highlights the register being operated or the one staged for opening,
                    // whichever matches.
                    var elegida = _seleccionada?.Id == c.Id || _abrirCajaSel?.Id == c.Id;
                    // Only the exact status text "ABIERTA" counts as open; every other status is
                    // drawn and handled as closed.
                    var abierta = c.Estatus == "ABIERTA";
                    builder.OpenElement(75, "button");
                    builder.AddAttribute(76, "type", "button");
                    builder.AddAttribute(77, "class", "cash-register " + (elegida ? "selected" : ""));
                    builder.AddAttribute(78, "aria-pressed", elegida);
                    // The lambda captures the per-iteration loop variable, so each button passes
                    // its own register to ElegirCajaAsync.
                    builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ElegirCajaAsync(c)));
                    builder.AddAttribute(80, Scope);
                    builder.OpenElement(81, "span");
                    builder.AddAttribute(82, "class", "cash-register-top");
                    builder.AddAttribute(83, Scope);
                    builder.OpenElement(84, "strong");
                    builder.AddAttribute(85, Scope);
                    builder.AddContent(86, c.Nombre);
                    builder.CloseElement();
                    builder.OpenElement(87, "span");
                    builder.AddAttribute(88, "class", "cash-state " + (abierta ? "open" : "closed"));
                    builder.AddAttribute(89, Scope);
                    builder.AddContent(90, abierta ? "Abierta" : "Cerrada");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(91, "\r\n            ");
                    builder.OpenElement(92, "span");
                    builder.AddAttribute(93, "class", "cash-register-code");
                    builder.AddAttribute(94, Scope);
                    // A blank or whitespace key shows a placeholder text instead of an empty
                    // "Clave:" label.
                    builder.AddContent(95, string.IsNullOrWhiteSpace(c.Clave) ? "Sin clave asignada" : "Clave: " + c.Clave);
                    builder.CloseElement();
                    builder.AddMarkupContent(96, "\r\n            ");
                    builder.OpenElement(97, "span");
                    builder.AddAttribute(98, "class", "cash-register-action");
                    builder.AddAttribute(99, Scope);
                    builder.AddContent(100, elegida ? "Seleccionada" : abierta ? "Ver turno →" : "Preparar apertura →");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();

                // Empty message for a branch with no active registers. Without registers, the hint
                // further down is also suppressed.
                if (_cajas.Count == 0)
                    builder.AddMarkupContent(101, "<p class=\"cash-empty\" b-feszr08aka>No hay cajas disponibles en esta sucursal.</p>");

                // Opening form for the register staged by AbrirAsync. Nothing is sent to the
                // server until Confirmar apertura is clicked.
                if (_abrirCajaSel != null)
                {
                    builder.OpenElement(102, "div");
                    builder.AddAttribute(103, "class", "cash-open-box");
                    builder.AddAttribute(104, Scope);
                    builder.OpenElement(105, "div");
                    builder.AddAttribute(106, Scope);
                    builder.OpenElement(107, "h3");
                    builder.AddAttribute(108, Scope);
                    builder.AddContent(109, "Abrir ");
                    builder.AddContent(110, _abrirCajaSel.Nombre);
                    builder.CloseElement();
                    builder.AddMarkupContent(111, "<p b-feszr08aka>Captura el efectivo inicial que dejarás en el cajón.</p>");
                    builder.CloseElement();
                    builder.AddMarkupContent(112, "\r\n            ");
                    builder.OpenElement(113, "label");
                    builder.AddAttribute(114, Scope);
                    builder.AddMarkupContent(115, "Fondo inicial · MXN");
                    builder.OpenElement(116, "input");
                    builder.AddAttribute(117, "type", "number");
                    builder.AddAttribute(118, "min", "0");
                    builder.AddAttribute(119, "step", "0.01");
                    builder.AddAttribute(120, "inputmode", "decimal");
                    // The invariant culture matches the dot-decimal text a number input produces,
                    // so 1500.50 round-trips regardless of the user's culture.
                    builder.AddAttribute(121, "value", BindConverter.FormatValue(_fondo, CultureInfo.InvariantCulture));
                    // Updates only _fondo. The negative check and the confirmation happen later in
                    // ConfirmarAperturaAsync.
                    builder.AddAttribute(122, "onchange", EventCallback.Factory.CreateBinder(this, (decimal v) => _fondo = v, _fondo, CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.AddAttribute(123, Scope);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(124, "\r\n            ");
                    builder.OpenElement(125, "div");
                    builder.AddAttribute(126, "class", "cash-actions");
                    builder.AddAttribute(127, Scope);
                    builder.OpenElement(128, "button");
                    builder.AddAttribute(129, "type", "button");
                    builder.AddAttribute(130, "class", "btn");
                    builder.AddAttribute(131, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmarAperturaAsync));
                    builder.AddAttribute(132, Scope);
                    builder.AddContent(133, "Confirmar apertura");
                    builder.CloseElement();
                    builder.OpenElement(134, "button");
                    builder.AddAttribute(135, "type", "button");
                    builder.AddAttribute(136, "class", "btn ghost");
                    // Cancel just unstages the register; the typed float stays in _fondo.
                    builder.AddAttribute(137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _abrirCajaSel = null; }));
                    builder.AddAttribute(138, Scope);
                    builder.AddContent(139, "Cancelar");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // Dashboard state for the open shift in _resumen. The register select below reads
            // _seleccionada, which every flow that loads a summary also sets.
            if (_resumen != null)
            {
                builder.OpenElement(140, "div");
                builder.AddAttribute(141, "class", "cash-proposal-toolbar");
                builder.AddAttribute(142, Scope);
                builder.OpenElement(143, "label");
                builder.AddAttribute(144, Scope);
                builder.AddContent(145, "Sucursal");
                builder.OpenElement(146, "select");
                builder.AddAttribute(147, "value", BindConverter.FormatValue(_sucursalId));
                // Same branch binder as in the picker. Switching branch from the dashboard drops
                // the summary and returns to the picker unless the new branch has an open
                // register.
                builder.AddAttribute(148, "onchange", EventCallback.Factory.CreateBinder<Guid>(this, async (Guid v) => { _sucursalId = v; await CargarCajasAsync(); }, _sucursalId));
                builder.SetUpdatesAttributeName("value");
                builder.AddAttribute(149, Scope);
                foreach (var s in _sucursales)
                {
                    builder.OpenElement(150, "option");
                    builder.AddAttribute(151, "value", s.Id);
                    builder.AddAttribute(152, Scope);
                    builder.AddContent(153, s.Nombre);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(154, "label");
                builder.AddAttribute(155, Scope);
                builder.AddContent(156, "Caja");
                builder.OpenElement(157, "select");
                // Only open registers are listed, so the value matches an option while the
                // selected register is open.
                builder.AddAttribute(158, "value", _seleccionada!.Id);
                // Switching registers here goes through ElegirCajaAsync, which clears typed
                // movement and close fields when the register actually changes.
                builder.AddAttribute(159, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, CambiarCajaDesdeBarra));
                builder.AddAttribute(160, Scope);
                foreach (var abierta in _cajas.Where(x => x.Estatus == "ABIERTA"))
                {
                    builder.OpenElement(161, "option");
                    builder.AddAttribute(162, "value", abierta.Id);
                    builder.AddAttribute(163, Scope);
                    builder.AddContent(164, abierta.Nombre);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(165, "<span class=\"cash-state open\" b-feszr08aka>● Turno abierto</span>");
                builder.OpenElement(166, "div");
                builder.AddAttribute(167, "class", "cash-toolbar-actions");
                builder.AddAttribute(168, Scope);
                builder.OpenElement(169, "button");
                builder.AddAttribute(170, "type", "button");
                builder.AddAttribute(171, "class", "btn ghost");
                // Toolbar shortcut that only switches the tab; no server call happens until a
                // movement button is pressed.
                builder.AddAttribute(172, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _vista = "Movimientos"; }));
                builder.AddAttribute(173, Scope);
                builder.AddMarkupContent(174, "＋ Nuevo movimiento");
                builder.CloseElement();
                builder.OpenElement(175, "button");
                builder.AddAttribute(176, "type", "button");
                builder.AddAttribute(177, "class", "btn ghost");
                // Also disabled while a handler is busy, on top of the fieldset, because printing
                // reads the same summary that handlers replace.
                builder.AddAttribute(178, "disabled", _busy);
                builder.AddAttribute(179, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ImprimirCorteAsync));
                builder.AddAttribute(180, Scope);
                builder.AddMarkupContent(181, "▣ Imprimir corte");
                builder.CloseElement();
                // The sales-history link is offered only when printing is not native.
                if (!Impresion.EsNativa)
                    builder.AddMarkupContent(182, "<a class=\"btn ghost\" href=\"/ventas\" b-feszr08aka>◷ Ver historial</a>");
                builder.OpenElement(183, "button");
                builder.AddAttribute(184, "type", "button");
                builder.AddAttribute(185, "class", "btn");
                builder.AddAttribute(186, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _vista = "Cerrar caja"; }));
                builder.AddAttribute(187, Scope);
                builder.AddMarkupContent(188, "✓ Iniciar cierre");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(189, "\r\n");

                builder.OpenElement(190, "div");
                builder.AddAttribute(191, "class", "cash-kpi-strip");
                builder.AddAttribute(192, "aria-label", "Indicadores del turno");
                builder.AddAttribute(193, Scope);
                builder.OpenElement(194, "article");
                builder.AddAttribute(195, Scope);
                builder.AddMarkupContent(196, "<span b-feszr08aka>Ventas del turno</span>");
                builder.OpenElement(197, "strong");
                builder.AddAttribute(198, Scope);
                builder.AddContent(199, "$");
                // Payment-method totals include tips, so tips are subtracted for the sales figure
                // and listed separately. For example, with cash 1000, card 500, transfer 0, other
                // 0 and tips 50, it shows $1,450.00 and " · propinas $50.00".
                builder.AddContent(200, Fmt(TotalVentas - _resumen.PropinasCobradas));
                builder.CloseElement();
                builder.OpenElement(201, "small");
                builder.AddAttribute(202, Scope);
                builder.AddContent(203, _resumen.TicketsVendidos);
                builder.AddContent(204, " tickets");
                builder.AddContent(205, _resumen.PropinasCobradas > 0 ? " · propinas $" + Fmt(_resumen.PropinasCobradas) : "");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(206, "article");
                builder.AddAttribute(207, Scope);
                builder.AddMarkupContent(208, "<span b-feszr08aka>Efectivo esperado</span>");
                builder.OpenElement(209, "strong");
                builder.AddAttribute(210, Scope);
                builder.AddContent(211, "$");
                // Expected cash comes from the server summary as is; the caption below is fixed
                // text and takes no part in the calculation.
                builder.AddContent(212, Fmt(_resumen.EfectivoEsperado));
                builder.CloseElement();
                builder.AddMarkupContent(213, "<small b-feszr08aka>Fondo + ventas − retiros</small>");
                builder.CloseElement();
                builder.OpenElement(214, "article");
                builder.AddAttribute(215, Scope);
                builder.AddMarkupContent(216, "<span b-feszr08aka>Ingresos / retiros</span>");
                builder.OpenElement(217, "strong");
                builder.AddAttribute(218, "class", "cash-kpi-positive");
                builder.AddAttribute(219, Scope);
                builder.AddContent(220, "+$");
                builder.AddContent(221, Fmt(_resumen.EntradasEfectivo));
                builder.CloseElement();
                builder.OpenElement(222, "strong");
                builder.AddAttribute(223, "class", "cash-kpi-negative");
                builder.AddAttribute(224, Scope);
                builder.AddMarkupContent(225, "−$");
                builder.AddContent(226, Fmt(_resumen.RetirosEfectivo));
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(227, "article");
                builder.AddAttribute(228, Scope);
                builder.AddMarkupContent(229, "<span b-feszr08aka>Código de autorización</span>");
                builder.OpenElement(230, "strong");
                builder.AddAttribute(231, "class", "cash-kpi-code");
                builder.AddAttribute(232, Scope);
                // The current shift's authorization code, shown as text; the Resumen tab also
                // offers a button that copies it.
                builder.AddContent(233, _resumen.CodigoAutorizacion);
                builder.CloseElement();
                builder.AddMarkupContent(234, "<small b-feszr08aka>Disponible durante este turno</small>");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(235, "\r\n");

                builder.OpenElement(236, "nav");
                builder.AddAttribute(237, "class", "cash-flow-tabs");
                builder.AddAttribute(238, "aria-label", "Acciones del turno");
                builder.AddAttribute(239, Scope);
                // Tab buttons are generated from the three view names that _vista is compared
                // with, so renaming a tab means changing those comparisons too.
                foreach (var pestana in new[] { "Resumen", "Movimientos", "Cerrar caja" })
                {
                    builder.OpenElement(240, "button");
                    builder.AddAttribute(241, "type", "button");
                    builder.AddAttribute(242, "class", _vista == pestana ? "active" : "");
                    // A null value makes the renderer omit aria-current on inactive tabs instead
                    // of writing an empty attribute.
                    builder.AddAttribute(243, "aria-current", _vista == pestana ? "page" : null);
                    // Each lambda captures its own pestana, so every tab sets its own name.
                    builder.AddAttribute(244, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _vista = pestana; }));
                    builder.AddAttribute(245, Scope);
                    builder.AddContent(246, pestana);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(247, "\r\n");

                builder.OpenElement(248, "div");
                builder.AddAttribute(249, "class", "cash-operation-layout");
                builder.AddAttribute(250, Scope);
                // The main column holds the Resumen and Movimientos content. The close card is
                // rendered after this column closes, beside it in the layout.
                builder.OpenElement(251, "div");
                builder.AddAttribute(252, "class", "cash-operation-main");
                builder.AddAttribute(253, Scope);

                // Read-only overview: the opening float, movement totals, payment mix and expected
                // cash, plus shortcuts to movements and a partial cut.
                if (_vista == "Resumen")
                {
                    builder.OpenElement(254, "section");
                    builder.AddAttribute(255, "class", "cash-reference-card cash-recent-card");
                    builder.AddAttribute(256, Scope);
                    builder.OpenElement(257, "header");
                    builder.AddAttribute(258, Scope);
                    builder.AddMarkupContent(259, "<span class=\"cash-reference-icon\" b-feszr08aka>☷</span>");
                    builder.AddMarkupContent(260, "<div b-feszr08aka><h2 b-feszr08aka>Totales de movimientos</h2><p b-feszr08aka>Importes acumulados del turno actual.</p></div>");
                    builder.OpenElement(261, "button");
                    builder.AddAttribute(262, "type", "button");
                    builder.AddAttribute(263, "class", "cash-link-button");
                    builder.AddAttribute(264, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _vista = "Movimientos"; }));
                    builder.AddAttribute(265, Scope);
                    builder.AddMarkupContent(266, "Registrar movimiento →");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(267, "div");
                    builder.AddAttribute(268, "class", "cash-recent-table");
                    builder.AddAttribute(269, Scope);
                    builder.AddMarkupContent(270, "<div b-feszr08aka><span b-feszr08aka>Hora</span><span b-feszr08aka>Tipo</span><span b-feszr08aka>Concepto</span><span b-feszr08aka>Importe</span></div>");
                    builder.OpenElement(271, "div");
                    builder.AddAttribute(272, Scope);
                    builder.OpenElement(273, "strong");
                    builder.AddAttribute(274, Scope);
                    // The opening time is converted to the runtime's local time zone before
                    // showing hours and minutes.
                    builder.AddContent(275, _resumen.FechaApertura.ToLocalTime().ToString("HH:mm"));
                    builder.CloseElement();
                    builder.AddMarkupContent(276, "<span class=\"cash-pill cash-pill-blue\" b-feszr08aka>Fondo inicial</span>");
                    builder.AddMarkupContent(277, "<span b-feszr08aka>Apertura de turno</span>");
                    builder.OpenElement(278, "b");
                    builder.AddAttribute(279, "class", "cash-money-positive");
                    builder.AddAttribute(280, Scope);
                    builder.AddContent(281, "+$");
                    builder.AddContent(282, Fmt(_resumen.FondoInicial));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(283, "div");
                    builder.AddAttribute(284, Scope);
                    // Movement rows show aggregate totals from the summary, not individual
                    // entries, which is why their time column is a dash.
                    builder.AddMarkupContent(285, "<strong b-feszr08aka>—</strong>");
                    builder.AddMarkupContent(286, "<span class=\"cash-pill cash-pill-green\" b-feszr08aka>Ingreso</span>");
                    builder.AddMarkupContent(287, "<span b-feszr08aka>Ajustes de efectivo</span>");
                    builder.OpenElement(288, "b");
                    builder.AddAttribute(289, "class", "cash-money-positive");
                    builder.AddAttribute(290, Scope);
                    builder.AddContent(291, "+$");
                    builder.AddContent(292, Fmt(_resumen.EntradasEfectivo));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(293, "div");
                    builder.AddAttribute(294, Scope);
                    builder.AddMarkupContent(295, "<strong b-feszr08aka>—</strong>");
                    builder.AddMarkupContent(296, "<span class=\"cash-pill cash-pill-red\" b-feszr08aka>Retiro</span>");
                    builder.AddMarkupContent(297, "<span b-feszr08aka>Retiros de efectivo</span>");
                    builder.OpenElement(298, "b");
                    builder.AddAttribute(299, "class", "cash-money-negative");
                    builder.AddAttribute(300, Scope);
                    builder.AddMarkupContent(301, "−$");
                    builder.AddContent(302, Fmt(_resumen.RetirosEfectivo));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(303, "\r\n                ");

                    builder.OpenElement(304, "div");
                    builder.AddAttribute(305, "class", "cash-reference-lower");
                    builder.AddAttribute(306, Scope);
                    builder.OpenElement(307, "section");
                    builder.AddAttribute(308, "class", "cash-reference-card cash-payment-card");
                    builder.AddAttribute(309, Scope);
                    builder.AddMarkupContent(310, "<header b-feszr08aka><span class=\"cash-reference-icon\" b-feszr08aka>▣</span><h2 b-feszr08aka>Formas de pago <small b-feszr08aka>(ventas del turno)</small></h2></header>");
                    builder.OpenElement(311, "div");
                    builder.AddAttribute(312, "class", "cash-payment-visual");
                    builder.AddAttribute(313, Scope);
                    builder.OpenElement(314, "div");
                    builder.AddAttribute(315, "class", "cash-donut");
                    // Inline style from EstiloGrafica paints the donut segments in the same order
                    // and colors as the legend below.
                    builder.AddAttribute(316, "style", EstiloGrafica(_resumen));
                    builder.AddAttribute(317, Scope);
                    builder.OpenElement(318, "strong");
                    builder.AddAttribute(319, Scope);
                    builder.AddContent(320, "$");
                    // The donut center shows total sales including tips, unlike the KPI strip,
                    // which subtracts them.
                    builder.AddContent(321, Fmt(TotalVentas));
                    builder.CloseElement();
                    builder.AddMarkupContent(322, "<span b-feszr08aka>Ventas totales</span>");
                    builder.CloseElement();
                    builder.OpenElement(323, "div");
                    builder.AddAttribute(324, "class", "cash-payment-legend");
                    builder.AddAttribute(325, Scope);
                    builder.OpenElement(326, "span");
                    builder.AddAttribute(327, Scope);
                    builder.AddMarkupContent(328, "<i class=\"dot-cash\" b-feszr08aka></i>Efectivo ");
                    builder.OpenElement(329, "b");
                    builder.AddAttribute(330, Scope);
                    builder.AddContent(331, "$");
                    builder.AddContent(332, Fmt(_resumen.VentasEfectivo));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(333, "span");
                    builder.AddAttribute(334, Scope);
                    builder.AddMarkupContent(335, "<i class=\"dot-card\" b-feszr08aka></i>Tarjeta ");
                    builder.OpenElement(336, "b");
                    builder.AddAttribute(337, Scope);
                    builder.AddContent(338, "$");
                    builder.AddContent(339, Fmt(_resumen.VentasTarjeta));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(340, "span");
                    builder.AddAttribute(341, Scope);
                    builder.AddMarkupContent(342, "<i class=\"dot-transfer\" b-feszr08aka></i>Transferencia ");
                    builder.OpenElement(343, "b");
                    builder.AddAttribute(344, Scope);
                    builder.AddContent(345, "$");
                    builder.AddContent(346, Fmt(_resumen.VentasTransferencia));
                    builder.CloseElement();
                    builder.CloseElement();
                    // The "Otros" legend row appears only for a nonzero amount; a negative amount
                    // would also show it.
                    if (_resumen.OtrosPagos != 0)
                    {
                        builder.OpenElement(347, "span");
                        builder.AddAttribute(348, Scope);
                        builder.AddMarkupContent(349, "<i style=\"background:#c9efe6\" b-feszr08aka></i>Otros ");
                        builder.OpenElement(350, "b");
                        builder.AddAttribute(351, Scope);
                        builder.AddContent(352, "$");
                        builder.AddContent(353, Fmt(_resumen.OtrosPagos));
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(354, "section");
                    builder.AddAttribute(355, "class", "cash-reference-card cash-shift-card");
                    builder.AddAttribute(356, Scope);
                    builder.AddMarkupContent(357, "<header b-feszr08aka><span class=\"cash-reference-icon\" b-feszr08aka>▤</span><h2 b-feszr08aka>Resumen de caja <small b-feszr08aka>(turno actual)</small></h2></header>");
                    builder.OpenElement(358, "dl");
                    builder.AddAttribute(359, Scope);
                    builder.OpenElement(360, "div");
                    builder.AddAttribute(361, Scope);
                    builder.AddMarkupContent(362, "<dt b-feszr08aka>Fondo inicial</dt>");
                    builder.OpenElement(363, "dd");
                    builder.AddAttribute(364, Scope);
                    builder.AddContent(365, "$");
                    builder.AddContent(366, Fmt(_resumen.FondoInicial));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(367, "div");
                    builder.AddAttribute(368, Scope);
                    builder.AddMarkupContent(369, "<dt b-feszr08aka>Ventas en efectivo</dt>");
                    builder.OpenElement(370, "dd");
                    builder.AddAttribute(371, Scope);
                    builder.AddContent(372, "$");
                    builder.AddContent(373, Fmt(_resumen.VentasEfectivo));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(374, "div");
                    builder.AddAttribute(375, Scope);
                    builder.AddMarkupContent(376, "<dt b-feszr08aka>Retiros</dt>");
                    builder.OpenElement(377, "dd");
                    builder.AddAttribute(378, "class", "cash-money-negative");
                    builder.AddAttribute(379, Scope);
                    builder.AddMarkupContent(380, "−$");
                    builder.AddContent(381, Fmt(_resumen.RetirosEfectivo));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(382, "div");
                    builder.AddAttribute(383, "class", "cash-expected-row");
                    builder.AddAttribute(384, Scope);
                    builder.AddMarkupContent(385, "<dt b-feszr08aka>Efectivo esperado</dt>");
                    builder.OpenElement(386, "dd");
                    builder.AddAttribute(387, Scope);
                    builder.AddContent(388, "$");
                    builder.AddContent(389, Fmt(_resumen.EfectivoEsperado));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(390, "div");
                    builder.AddAttribute(391, "class", "cash-reference-code");
                    builder.AddAttribute(392, Scope);
                    builder.AddMarkupContent(393, "<span b-feszr08aka>⚿ Código de autorización actual</span>");
                    builder.OpenElement(394, "strong");
                    builder.AddAttribute(395, Scope);
                    builder.AddContent(396, _resumen.CodigoAutorizacion);
                    builder.CloseElement();
                    builder.OpenElement(397, "button");
                    builder.AddAttribute(398, "type", "button");
                    // Copies through the browser clipboard; failures such as a denied permission
                    // surface in the error banner.
                    builder.AddAttribute(399, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopiarCodigo));
                    builder.AddAttribute(400, Scope);
                    builder.AddContent(401, "Copiar");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(402, "section");
                    builder.AddAttribute(403, "class", "cash-next-actions");
                    builder.AddAttribute(404, Scope);
                    // The cut is the only action here that keeps the shift open; only the close
                    // ends it.
                    builder.AddMarkupContent(405, "<div b-feszr08aka><strong b-feszr08aka>Acciones rápidas</strong><p b-feszr08aka>Registra movimientos o guarda un corte parcial sin cerrar el turno.</p></div>");
                    builder.OpenElement(406, "div");
                    builder.AddAttribute(407, "class", "cash-actions");
                    builder.AddAttribute(408, Scope);
                    builder.OpenElement(409, "button");
                    builder.AddAttribute(410, "type", "button");
                    builder.AddAttribute(411, "class", "btn ghost");
                    builder.AddAttribute(412, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _vista = "Movimientos"; }));
                    builder.AddAttribute(413, Scope);
                    builder.AddMarkupContent(414, "＋ Registrar movimiento");
                    builder.CloseElement();
                    builder.OpenElement(415, "button");
                    builder.AddAttribute(416, "type", "button");
                    builder.AddAttribute(417, "class", "btn");
                    // The partial cut posts immediately, with no confirmation dialog.
                    builder.AddAttribute(418, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CortarAsync));
                    builder.AddAttribute(419, Scope);
                    builder.AddContent(420, "Guardar corte parcial");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // Movement form. Entry and withdrawal share the same amount and note fields, and
                // the button pressed decides the type.
                if (_vista == "Movimientos")
                {
                    builder.OpenElement(421, "section");
                    builder.AddAttribute(422, "class", "cash-operation-card");
                    builder.AddAttribute(423, Scope);
                    builder.AddMarkupContent(424, "<header class=\"cash-card-head\" b-feszr08aka><span class=\"cash-section-icon\" aria-hidden=\"true\" b-feszr08aka>↕</span><div b-feszr08aka><h2 b-feszr08aka>Movimientos de efectivo</h2><p b-feszr08aka>Registra ingresos o retiros ajenos a las ventas.</p></div></header>\r\n                ");
                    builder.OpenElement(425, "div");
                    builder.AddAttribute(426, "class", "cash-movement-fields");
                    builder.AddAttribute(427, Scope);
                    builder.OpenElement(428, "label");
                    builder.AddAttribute(429, Scope);
                    builder.AddMarkupContent(430, "Importe · MXN");
                    builder.OpenElement(431, "input");
                    builder.AddAttribute(432, "type", "number");
                    builder.AddAttribute(433, "min", "0");
                    builder.AddAttribute(434, "step", "0.01");
                    builder.AddAttribute(435, "inputmode", "decimal");
                    builder.AddAttribute(436, "value", BindConverter.FormatValue(_movMonto, CultureInfo.InvariantCulture));
                    // Invariant-culture binding as for the float. A value of zero or less is
                    // rejected only when a button is pressed.
                    builder.AddAttribute(437, "onchange", EventCallback.Factory.CreateBinder(this, (decimal v) => _movMonto = v, _movMonto, CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.AddAttribute(438, Scope);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(439, "\r\n                    ");
                    builder.OpenElement(440, "label");
                    builder.AddAttribute(441, Scope);
                    builder.AddContent(442, "Motivo o referencia");
                    builder.OpenElement(443, "input");
                    builder.AddAttribute(444, "placeholder", "Ej. Pago de proveedor o fondo adicional");
                    builder.AddAttribute(445, "value", BindConverter.FormatValue(_movNota));
                    builder.AddAttribute(446, "onchange", EventCallback.Factory.CreateBinder(this, (string? v) => _movNota = v, _movNota));
                    builder.SetUpdatesAttributeName("value");
                    builder.AddAttribute(447, Scope);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(448, "\r\n                ");
                    builder.OpenElement(449, "div");
                    builder.AddAttribute(450, "class", "cash-actions");
                    builder.AddAttribute(451, Scope);
                    builder.OpenElement(452, "button");
                    builder.AddAttribute(453, "type", "button");
                    builder.AddAttribute(454, "class", "btn");
                    // The type strings "ENTRADA" and "RETIRO" are sent to the server unchanged,
                    // and MovimientoAsync treats any type other than "ENTRADA" as a withdrawal in
                    // its wording.
                    builder.AddAttribute(455, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MovimientoAsync("ENTRADA")));
                    builder.AddAttribute(456, Scope);
                    builder.AddContent(457, "+ Registrar entrada");
                    builder.CloseElement();
                    builder.OpenElement(458, "button");
                    builder.AddAttribute(459, "type", "button");
                    builder.AddAttribute(460, "class", "btn cash-withdraw");
                    builder.AddAttribute(461, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MovimientoAsync("RETIRO")));
                    builder.AddAttribute(462, Scope);
                    builder.AddMarkupContent(463, "− Registrar retiro");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(464, "\r\n                ");
                    builder.OpenElement(465, "div");
                    builder.AddAttribute(466, "class", "cash-partial-cut");
                    builder.AddAttribute(467, Scope);
                    builder.AddMarkupContent(468, "<div b-feszr08aka><strong b-feszr08aka>Corte parcial</strong><p b-feszr08aka>Guarda un corte del turno y continúa operando.</p></div>");
                    builder.OpenElement(469, "button");
                    builder.AddAttribute(470, "type", "button");
                    builder.AddAttribute(471, "class", "btn ghost");
                    builder.AddAttribute(472, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CortarAsync));
                    builder.AddAttribute(473, Scope);
                    builder.AddContent(474, "Guardar corte parcial");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                // Closes the main column opened for the Resumen and Movimientos content.
                builder.CloseElement();

                // The close card shows on the Resumen tab as well as on its own tab, so it is
                // hidden only while Movimientos is active.
                if (_vista == "Cerrar caja" || _vista == "Resumen")
                {
                    builder.OpenElement(475, "section");
                    builder.AddAttribute(476, "class", "cash-operation-card cash-close-card");
                    builder.AddAttribute(477, Scope);
                    builder.AddMarkupContent(478, "<header class=\"cash-card-head\" b-feszr08aka><span class=\"cash-section-icon\" aria-hidden=\"true\" b-feszr08aka><svg width=\"22\" height=\"22\" focusable=\"false\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.8\" b-feszr08aka><rect x=\"4\" y=\"3\" width=\"16\" height=\"18\" rx=\"2\" b-feszr08aka></rect><path d=\"M8 7h8M8 11h8m-8 4 2 2 5-5\" b-feszr08aka></path></svg></span><div b-feszr08aka><span class=\"cash-eyebrow\" b-feszr08aka>3 · FINALIZAR TURNO</span><h2 b-feszr08aka>Cierre y arqueo</h2></div></header>\r\n            ");
                    builder.OpenElement(479, "p");
                    builder.AddAttribute(480, "class", "cash-close-intro");
                    builder.AddAttribute(481, Scope);
                    builder.AddMarkupContent(482, "Cuenta únicamente el efectivo físico de ");
                    builder.OpenElement(483, "strong");
                    builder.AddAttribute(484, Scope);
                    // The null-conditional lets the text render empty instead of throwing if no
                    // register is selected.
                    builder.AddContent(485, _seleccionada?.Nombre);
                    builder.CloseElement();
                    builder.AddContent(486, ".");
                    builder.CloseElement();
                    builder.AddMarkupContent(487, "\r\n            ");
                    builder.OpenElement(488, "div");
                    builder.AddAttribute(489, "class", "cash-close-expected");
                    builder.AddAttribute(490, Scope);
                    builder.AddMarkupContent(491, "<span b-feszr08aka>Esperado según el sistema</span>");
                    builder.OpenElement(492, "strong");
                    builder.AddAttribute(493, Scope);
                    builder.AddContent(494, "$");
                    builder.AddContent(495, Fmt(_resumen.EfectivoEsperado));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(496, "\r\n            ");
                    builder.OpenElement(497, "label");
                    builder.AddAttribute(498, Scope);
                    builder.AddMarkupContent(499, "Efectivo contado · MXN");
                    builder.OpenElement(500, "input");
                    builder.AddAttribute(501, "class", "cash-counted-input");
                    builder.AddAttribute(502, "type", "number");
                    builder.AddAttribute(503, "min", "0");
                    builder.AddAttribute(504, "step", "0.01");
                    builder.AddAttribute(505, "inputmode", "decimal");
                    builder.AddAttribute(506, "placeholder", "Importe contado en el cajón");
                    builder.AddAttribute(507, "value", BindConverter.FormatValue(_contado, CultureInfo.InvariantCulture));
                    // Bound on input rather than on change, so the difference preview and the
                    // button's disabled state update with every keystroke. Clearing the field
                    // binds null.
                    builder.AddAttribute(508, "oninput", EventCallback.Factory.CreateBinder(this, (decimal? v) => _contado = v, _contado, CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.AddAttribute(509, Scope);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(510, "\r\n            ");
                    builder.AddMarkupContent(511, "<p class=\"cash-field-note\" b-feszr08aka>Incluye el fondo inicial. No sumes tarjeta ni transferencias.</p>");
                    // Preview computed locally against the loaded summary. For example, expected
                    // 1,500.00 and counted 1,480.00 give a difference of −20, shown as "Faltante
                    // preliminar" $20.00. CerrarAsync recomputes against a fresh summary before
                    // confirming.
                    if (_contado is { } contado)
                    {
                        var dif = contado - _resumen.EfectivoEsperado;
                        builder.OpenElement(512, "div");
                        builder.AddAttribute(513, "class", "cash-count-preview " + (dif == 0 ? "balanced" : "different"));
                        builder.AddAttribute(514, "role", "status");
                        builder.AddAttribute(515, Scope);
                        builder.OpenElement(516, "span");
                        builder.AddAttribute(517, Scope);
                        builder.AddContent(518, dif == 0 ? "El conteo coincide" : dif > 0 ? "Sobrante preliminar" : "Faltante preliminar");
                        builder.CloseElement();
                        builder.OpenElement(519, "strong");
                        builder.AddAttribute(520, Scope);
                        builder.AddContent(521, "$");
                        builder.AddContent(522, Fmt(Math.Abs(dif)));
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.OpenElement(523, "label");
                    builder.AddAttribute(524, Scope);
                    builder.AddContent(525, "Notas del cierre");
                    builder.OpenElement(526, "input");
                    builder.AddAttribute(527, "placeholder", "Observaciones del conteo (opcional)");
                    builder.AddAttribute(528, "value", BindConverter.FormatValue(_notasCierre));
                    builder.AddAttribute(529, "onchange", EventCallback.Factory.CreateBinder(this, (string? v) => _notasCierre = v, _notasCierre));
                    builder.SetUpdatesAttributeName("value");
                    builder.AddAttribute(530, Scope);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(531, "\r\n            ");
                    builder.OpenElement(532, "div");
                    builder.AddAttribute(533, "class", "cash-close-footer");
                    builder.AddAttribute(534, Scope);
                    builder.AddMarkupContent(535, "<p b-feszr08aka>Revisarás el resumen antes de confirmar. El cierre termina este turno.</p>");
                    builder.OpenElement(536, "button");
                    builder.AddAttribute(537, "type", "button");
                    builder.AddAttribute(538, "class", "btn danger");
                    // Disabled until a non-negative count is typed. CerrarAsync repeats both
                    // checks, because the handler can also be reached while the attribute is
                    // stale.
                    builder.AddAttribute(539, "disabled", _contado is null || _contado < 0);
                    builder.AddAttribute(540, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CerrarAsync));
                    builder.AddAttribute(541, Scope);
                    builder.AddContent(542, "Revisar y cerrar caja");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else if (_abrirCajaSel == null && _cajas.Count > 0)
            {
                builder.AddMarkupContent(543, "<div class=\"cash-empty\" b-feszr08aka>Selecciona una caja abierta para ver el resumen o abre una caja para comenzar.</div>");
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // Rendered outside the section and fieldset in both permission branches, so the captured
        // dialog reference is available and not disabled while a handler awaits its answer.
        builder.OpenComponent<ConfirmacionCaja>(544);
        builder.AddComponentReferenceCapture(545, v => _confirmacion = (ConfirmacionCaja)v);
        builder.CloseComponent();
    }

    /// <summary>
    /// Does nothing without a summary or with a blank code. It does not take the _busy guard
    /// because it changes no shift state.
    /// </summary>
    private async Task CopiarCodigo() {
          if (_resumen == null || string.IsNullOrWhiteSpace(_resumen.CodigoAutorizacion)) return;
          try {
              // The dotted name is resolved by JS interop from the browser's global object, which
              // calls the Clipboard API's writeText with the code.
              await JS.InvokeVoidAsync("navigator.clipboard.writeText", _resumen.CodigoAutorizacion);
              _ok = "Código copiado al portapapeles.";
          } catch (Exception ex) { _error = ExMsg(ex); }
      }

      /// <summary>
      /// The select reports the option's value as text. An unparseable value or an id missing from
      /// _cajas is ignored and leaves the selection as it was.
      /// </summary>
      private async Task CambiarCajaDesdeBarra(ChangeEventArgs e) {
          if (Guid.TryParse(e.Value?.ToString(), out var id) && _cajas.FirstOrDefault(x => x.Id == id) is { } caja)
              await ElegirCajaAsync(caja);
      }

      /// <summary>
      /// Builds the ticket from the current summary without asking the server again, so it prints
      /// whatever figures were last loaded.
      /// </summary>
      private async Task ImprimirCorteAsync() {
          if (_resumen == null) return;
          try {
              var lineas = new List<LineaImpresionPos> {
                  new("SELNEVIK", true, true), new("CORTE DE CAJA", true, true), new("", false, false),
                  new($"Caja: {_seleccionada?.Nombre}"), new($"Apertura: {_resumen.FechaApertura.ToLocalTime():dd/MM/yyyy HH:mm}"),
                  new("------------------------------"), new($"Ventas del turno: ${Fmt(TotalVentas - _resumen.PropinasCobradas)}"),
                  new($"Efectivo esperado: ${Fmt(_resumen.EfectivoEsperado)}"), new($"Fondo inicial: ${Fmt(_resumen.FondoInicial)}"),
                  new($"Ventas en efectivo: ${Fmt(_resumen.VentasEfectivo)}"), new($"Entradas: ${Fmt(_resumen.EntradasEfectivo)}"),
                  new($"Retiros: -${Fmt(_resumen.RetirosEfectivo)}"), new($"Tickets: {_resumen.TicketsVendidos}"), new(""),
                  new($"Código autorización: {_resumen.CodigoAutorizacion}")
              };
              // Index 7 is the "Efectivo esperado" line (after title, subtitle, blank, register,
              // opening time, separator and sales), so the tip breakdown is printed between sales
              // and expected cash. Reordering the list above means changing this index.
              if (_resumen.PropinasCobradas > 0)
                  lineas.InsertRange(7, new[] {
                      new LineaImpresionPos($"Propinas: ${Fmt(_resumen.PropinasCobradas)}"),
                      new LineaImpresionPos($"  Efectivo: ${Fmt(_resumen.PropinasEfectivo)}"),
                      new LineaImpresionPos($"  Tarjeta: ${Fmt(_resumen.PropinasTarjeta)}"),
                      new LineaImpresionPos($"  Transferencia: ${Fmt(_resumen.PropinasTransferencia)}")
                  });
              // Sends the lines to the printing service under the "CORTE" label. Exceptions from
              // the printer become the error banner and leave no success message.
              await Impresion.Imprimir("CORTE", lineas);
              _ok = "Corte enviado a imprimir.";
          } catch (Exception ex) { _error = ExMsg(ex); }
      }

      /// <summary>
      /// Fallback label for the confirmation dialogs when the register's branch is not among the
      /// active branches loaded.
      /// </summary>
      private string SucursalNombre(Guid id) =>
          _sucursales.FirstOrDefault(s => s.Id == id)?.Nombre ?? "Sucursal seleccionada";

      /// <summary>
      /// Sum of every payment method for the shift, tips included; zero before a summary is loaded.
      /// The KPI strip and the printed ticket subtract PropinasCobradas from it.
      /// </summary>
      private decimal TotalVentas => _resumen is null ? 0 :
          _resumen.VentasEfectivo + _resumen.VentasTarjeta +
          _resumen.VentasTransferencia + _resumen.OtrosPagos;

      /// <summary>
      /// Builds a CSS conic-gradient from cumulative percentages; each stop starts at 0 so it
      /// begins where the previous one ends, giving hard edges. For example, cash 600, card 300,
      /// transfer 100 and other 0 give total 1000 and stops at 60%, 90% and 100%.
      /// </summary>
      private static string EstiloGrafica(ResumenCaja resumen)
      {
          // Negative amounts are clamped to zero so a refund-heavy method cannot shrink the circle
          // or push stops out of order.
          var efectivo = Math.Max(0m, resumen.VentasEfectivo);
          var tarjeta = Math.Max(0m, resumen.VentasTarjeta);
          var transferencia = Math.Max(0m, resumen.VentasTransferencia);
          var otros = Math.Max(0m, resumen.OtrosPagos);
          var total = efectivo + tarjeta + transferencia + otros;
          // Flat neutral background when there are no sales, which also avoids dividing by zero
          // below.
          if (total == 0) return "background:#e4edf0";
          var a = efectivo / total * 100m;
          var b = (efectivo + tarjeta) / total * 100m;
          var c = (efectivo + tarjeta + transferencia) / total * 100m;
          // Invariant formatting keeps a dot decimal separator in the CSS, and "0.##" rounds to
          // two places, so a third of the total is written as 33.33%.
          return FormattableString.Invariant($"background:conic-gradient(#087568 0 {a:0.##}%, #27a79c 0 {b:0.##}%, #9be3d2 0 {c:0.##}%, #c9efe6 0)");
      }

      /// <summary>
      /// Access is granted to platform administrators, to users flagged for cash management, or to
      /// users whose "caja.editar" permission is present and true. A missing session makes each
      /// test false.
      /// </summary>
      private bool PuedeGestionarCaja => Api.Sesion?.EsAdminPlataforma == true ||
          Api.Sesion?.PuedeGestionarCaja == true ||
          (Api.Sesion?.Permisos.TryGetValue("caja.editar", out var p) == true && p);

      /// <summary>
      /// Loads only active branches, selects the first and lists its registers. With no active
      /// branch, nothing else loads and the picker stays empty.
      /// </summary>
      protected override async Task OnInitializedAsync()
      {
          try
          {
              var sucursales = await Api.GetSucursales();
              _sucursales = sucursales.Where(x => x.Activa).ToList();
              if (_sucursales.Count > 0) { _sucursalId = _sucursales[0].Id; await CargarCajasAsync(); }
          }
          catch (Exception ex) { _error = ExMsg(ex); }
      }

      /// <summary>
      /// Reloads the register list and reselects an open register. Reentry is blocked by _cargando
      /// rather than _busy, so handlers that hold _busy can still call it.
      /// </summary>
      private async Task CargarCajasAsync()
      {
          if (_cargando) return;
          _cargando = true; _error = null;
          // The success message is saved because SeleccionarAsync clears it; it is restored at the
          // end so a message such as the opening confirmation survives the reload.
          var mensaje = _ok;
          try
          {
              var anterior = _seleccionada?.Id;
              // The selection, summary and staged opening are dropped before the request, so on
              // failure the page falls back to the picker with the error shown.
              _seleccionada = null; _resumen = null; _abrirCajaSel = null;
              var cajas = await Api.GetCajas(_sucursalId == Guid.Empty ? null : _sucursalId);
              _cajas = cajas.Where(x => x.Activa).ToList();

              // Prepara la caja física configurada (o la primera abierta) para operar sin conexión.
              if (Api.PermiteLocal && !Api.OperacionLocalActiva && !Api.CajaLocalDisponible && _cajas.Count > 0)
              {
                  try
                  {
                      var configuracion = await Impresion.ObtenerConfiguracion();
                      // Choice order: the physical register set in the printing configuration if
                      // it is listed, else the first open register, else the first register of the
                      // branch.
                      var caja = _cajas.FirstOrDefault(x => configuracion.CajaFisicaId is { } cajaFisica && x.Id == cajaFisica)
                          ?? _cajas.FirstOrDefault(x => x.Estatus == "ABIERTA")
                          ?? _cajas[0];
                      await Api.PrepararCajaLocal(caja.Id);
                  }
                  catch (Exception ex)
                  {
                      _error = "La caja funciona en línea, pero no quedó preparada para operar sin conexión: " + ExMsg(ex);
                  }
              }

              // Prefers the previously selected register if it is still open, otherwise the first
              // open one. For example, after the previous register is closed, the next open
              // register in list order is chosen.
              var actual = _cajas.FirstOrDefault(c => c.Id == anterior && c.Estatus == "ABIERTA")
                               ?? _cajas.FirstOrDefault(c => c.Estatus == "ABIERTA");
              // Typed movement and close fields belong to one register, so they are cleared
              // whenever the chosen register differs from the previous one, including when none is
              // open anymore.
              if (actual?.Id != anterior) LimpiarCaptura();
              if (actual is not null && _seleccionada?.Id != actual.Id) await SeleccionarAsync(actual);
              _ok = mensaje;
          }
          catch (Exception ex) { _error = ExMsg(ex); }
          finally { _cargando = false; }
      }

      /// <summary>
      /// Resets the tab and the movement and close inputs. The opening float in _fondo is left as
      /// it was.
      /// </summary>
      private void LimpiarCaptura()
      {
          _vista = "Resumen";
          _contado = null; _notasCierre = null;
          _movMonto = 0; _movNota = null;
      }

      /// <summary>
      /// Handles a register click from the list or the toolbar. Clicking the already selected open
      /// register reloads its summary but keeps typed input.
      /// </summary>
      private async Task ElegirCajaAsync(CajaInfo caja)
      {
          if (_busy) return;
          _busy = true;
          try
          {
              if (_seleccionada?.Id != caja.Id) LimpiarCaptura();
              _abrirCajaSel = null;
              if (caja.Estatus == "ABIERTA")
                  await SeleccionarAsync(caja);
              else
              {
                  _seleccionada = null; _resumen = null;
                  // Closed registers are only staged for opening; the summary and selection are
                  // cleared so the picker and the opening form show.
                  AbrirAsync(caja);
              }
          }
          finally { _busy = false; }
      }

      /// <summary>
      /// Clears both banners and the stored close difference, then loads the shift summary. If
      /// loading fails, the summary stays null and the page returns to the picker with the register
      /// still marked.
      /// </summary>
      private async Task SeleccionarAsync(CajaInfo c)
      {
          _error = null; _ok = null; _diferencia = null;
          _seleccionada = c;
          try
          {
              _resumen = await Api.ResumenCaja(c.Id);
          }
          catch (Exception ex) { _error = ExMsg(ex); _resumen = null; }
      }

      /// <summary>
      /// Stages the register for the opening form without calling the server;
      /// ConfirmarAperturaAsync performs the actual opening.
      /// </summary>
      private void AbrirAsync(CajaInfo c) { _abrirCajaSel = c; _ok = null; }

      /// <summary>
      /// Opens the staged register with the typed float after confirmation. The register and float
      /// are copied to locals first so later changes to the fields cannot alter the request.
      /// </summary>
      private async Task ConfirmarAperturaAsync()
      {
          if (_busy) return;
          _busy = true;
          try
          {
              if (_abrirCajaSel == null) return;
              _error = null;
              try
              {
                  var caja = _abrirCajaSel;
                  var fondo = _fondo;
                  if (fondo < 0) { _error = "El fondo inicial no puede ser negativo."; return; }
                  // Declining the dialog returns with nothing changed; the staged register and
                  // float remain for another try.
                  if (!await _confirmacion!.Ask("¿Abrir esta caja?", "Confirmar apertura", ("Sucursal", SucursalNombre(caja.SucursalId)), ("Caja", caja.Nombre), ("Fondo inicial", "$" + Fmt(fondo)))) return;
                  // The server returns the new shift's summary, which is stored at once and then
                  // refreshed by the reload below.
                  _resumen = await Api.AbrirCaja(caja.Id, fondo);
                  // A register that opened on the server is prepared for offline work unless the
                  // client reports a pending register. A failure there is shown as an error while
                  // the opening still stands.
                  if (Api.PermiteLocal && !Api.CajaPendiente)
                  {
                      try { await Api.PrepararCajaLocal(caja.Id); }
                      catch (Exception ex) { _error = "La caja abrió en el servidor, pero no quedó preparada para operar sin conexión: " + ExMsg(ex); }
                  }
                  _ok = $"Caja {caja.Nombre} abierta con fondo ${Fmt(fondo)}.";
                  // Setting the selection before reloading makes CargarCajasAsync treat this
                  // register as the previous one. The reload reselects it without clearing input
                  // and restores the "abierta" message it saved.
                  _seleccionada = caja;
                  _abrirCajaSel = null;
                  await CargarCajasAsync();
              }
              catch (Exception ex) { _error = ExMsg(ex); }
          }
          finally { _busy = false; }
      }

    /// <summary>
    /// Posts an entry or a withdrawal for the selected shift after confirmation. The server's
    /// updated summary replaces _resumen, so the totals and expected cash refresh without a reload.
    /// </summary>
    private async Task MovimientoAsync(string tipo)
    {
        if (_busy) return;
        _busy = true;
        try
        {
            // The same message covers both a missing register and an amount of zero or less.
            if (_seleccionada == null || _movMonto <= 0) { _error = "Indica un monto mayor a cero."; return; }
            _error = null;
            try
            {
                // Values are copied before the dialog awaits, so edits made while it is open do
                // not change what is sent.
                var caja = _seleccionada; var monto = _movMonto; var nota = _movNota;
                var accion = tipo == "ENTRADA" ? "ingreso" : "retiro";
                if (!await _confirmacion!.Ask($"¿Confirmar {accion} de efectivo?", $"Confirmar {accion}",
                    ("Sucursal", SucursalNombre(caja.SucursalId)), ("Caja", caja.Nombre), ("Importe", "$" + Fmt(monto)), ("Nota", string.IsNullOrWhiteSpace(nota) ? "Sin nota" : nota))) return;
                _resumen = await Api.MovimientoCaja(caja.Id, tipo, monto, nota);
                // The message uses the raw type, for example "RETIRO registrada por $200.00.".
                // Only the amount and note are cleared, and the tab stays on Movimientos.
                _ok = $"{tipo} registrada por ${Fmt(monto)}.";
                _movMonto = 0; _movNota = null;
            }
            catch (Exception ex) { _error = ExMsg(ex); }
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Records a partial cut for the selected shift without a confirmation prompt. The summary
    /// returned by the server replaces the current one and the shift stays open.
    /// </summary>
    private async Task CortarAsync()
    {
        if (_busy) return;
        _busy = true;
        try
        {
            if (_seleccionada == null) return;
            _error = null;
            try { _resumen = await Api.CorteCaja(_seleccionada.Id); _ok = "Corte registrado (la caja sigue abierta)."; }
            catch (Exception ex) { _error = ExMsg(ex); }
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Closes the selected shift. It refreshes the summary first so the confirmation shows current
    /// figures, then reports the difference returned by the server, not the preview.
    /// </summary>
    private async Task CerrarAsync()
    {
        if (_busy) return;
        _busy = true;
        try
        {
            if (_seleccionada == null) return;
            _error = null;
            try
            {
                // Both checks repeat the button's disabled condition, so a stale render cannot
                // send an empty or negative count.
                if (_contado is not { } contado) { _error = "Captura el efectivo contado antes de cerrar la caja."; return; }
                var caja = _seleccionada; var notas = _notasCierre;
                if (contado < 0) { _error = "El efectivo contado no puede ser negativo."; return; }
                _resumen = await Api.ResumenCaja(caja.Id);
                // The dialog shows the signed difference with its label. For example, expected
                // 2,350.00 and counted 2,300.00 give −50, shown as "$-50.00 (Faltante)".
                var diferencia = contado - _resumen.EfectivoEsperado;
                if (!await _confirmacion!.Ask("¿Cerrar esta caja?", "Confirmar cierre",
                    ("Sucursal", SucursalNombre(caja.SucursalId)), ("Caja", caja.Nombre),
                    ("Efectivo esperado", "$" + Fmt(_resumen.EfectivoEsperado)),
                    ("Efectivo contado", "$" + Fmt(contado)),
                    ("Diferencia", $"${Fmt(diferencia)} ({(diferencia==0?"Cuadrado":(diferencia>0?"Sobrante":"Faltante"))})"),
                    ("Notas", string.IsNullOrWhiteSpace(notas) ? "Sin notas" : notas),
                    ("Resultado", "El turno quedará cerrado."))) return;
                // The difference stored and reported comes from the server's close result, which
                // may differ from the one shown in the dialog.
                var cierre = await Api.CerrarCaja(caja.Id, contado, notas);
                _diferencia = cierre.Diferencia;
                var mensajeCierre = $"Turno de {caja.Nombre} cerrado. Efectivo contado: ${Fmt(contado)}. {(cierre.Diferencia == 0 ? "El conteo coincide." : $"Diferencia: ${Fmt(cierre.Diferencia)}.")}";
                // State is cleared before the reload so that no register counts as the previous
                // selection and typed figures are gone.
                _seleccionada = null; _resumen = null; _abrirCajaSel = null; LimpiarCaptura();
                // The reload may auto-select another open register and restore an older success
                // message; the assignments after it undo that so the picker shows with the close
                // message.
                await CargarCajasAsync(); _seleccionada = null; _resumen = null; LimpiarCaptura(); _ok = mensajeCierre;
            }
            catch (Exception ex) { _error = ExMsg(ex); }
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Uses the current culture for grouping and decimal marks, with a comma-and-dot culture
    /// turning 1234.5 into "1,234.50". Negatives keep their sign, giving "-50.00".
    /// </summary>
    private static string Fmt(decimal n) => n.ToString("#,##0.00");
    /// <summary>
    /// The two subscription errors show only their message; any other ApiError is prefixed with its
    /// code, giving "CODE: message"; all other exceptions show their message alone.
    /// </summary>
    private static string ExMsg(Exception ex) =>
        ex is ApiError ae && ae.Code is "MODULO_NO_CONTRATADO" or "LICENCIA_VENCIDA" ? ex.Message :
        ex is ApiError e ? $"{e.Code}: {ex.Message}" : ex.Message;
}
