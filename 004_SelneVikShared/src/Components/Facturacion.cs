/*
 * Renders one company's subscription and billing panel in two modes picked by EsAdministrador: an
 * administrator view for recording cash payments, reconciling Stripe payments and cancelling
 * renewals, and a customer view for choosing plans and complements and paying through Stripe. The
 * header, the messages, the admin reconciliation box and the plan detail dialog can render before
 * resumen loads, and everything else waits for it. Inputs write straight into fields such as
 * solicitud, referencia and nota, and derived members like Total and Aplicacion are read again on
 * each render, so the figures follow the latest selection. Clicks reach component handlers through
 * EventCallback, and most actions are disabled while busy is true.
 */
using System;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using SelneVik.Contracts.Facturacion;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using QRCoder;

namespace SelneVik.Shared.Components;

public partial class Facturacion : ComponentBase
{
    /// <summary>
    /// Rebuilds the whole panel from the component's current fields on each render and keeps no
    /// state of its own. To change what appears, change resumen, solicitud or the flags and let the
    /// component re-render. Each OpenElement or OpenComponent must be paired with a later close
    /// call in nesting order; a missing or extra close moves every following element under the
    /// wrong parent.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // The integer passed first to every builder call is a sequence number that the renderer
        // uses to match frames between renders. It belongs to the call site and rises through the
        // method. It must not depend on data, which is why loops reuse the same numbers on each
        // pass.
        __builder.OpenElement(0, "section");
        // The role class is the hook the trailing style block uses. Many selectors start with
        // .billing-customer or .billing-admin, so the same markup is laid out differently for each
        // role.
        __builder.AddAttribute(1, "class", "billing-panel card " + (EsAdministrador ? "billing-admin" : "billing-customer"));
        __builder.AddAttribute(2, "b-9doq3ih0wk");
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "page-intro");
        __builder.AddAttribute(5, "b-9doq3ih0wk");
        __builder.OpenElement(6, "div");
        __builder.AddAttribute(7, "b-9doq3ih0wk");
        __builder.OpenElement(8, "span");
        __builder.AddAttribute(9, "class", "eyebrow");
        __builder.AddAttribute(10, "b-9doq3ih0wk");
        // Admin and customer get different wording in the eyebrow, the title and the intro. The
        // admin text presents this panel as the second step, after a package is assigned in step
        // one.
        __builder.AddContent(11, EsAdministrador ? "PASO 2 · COBRO" : "LICENCIAS PRITERIA");
        __builder.CloseElement();
        __builder.OpenElement(12, "h1");
        __builder.AddAttribute(13, "b-9doq3ih0wk");
        __builder.AddContent(14, EsAdministrador ? "Registrar pagos recibidos" : "Mi suscripción");
        __builder.CloseElement();
        __builder.OpenElement(15, "p");
        __builder.AddAttribute(16, "b-9doq3ih0wk");
        // ?? binds tighter than ?:, so this reads as (resumen?.RenovacionStripe ?? false) ? … : ….
        // While resumen is still null, the admin sees the cash-payment wording rather than the
        // Stripe wording.
        __builder.AddContent(17, EsAdministrador ? (resumen?.RenovacionStripe ?? false ? "Administra el plan de Stripe y registra los pagos que ya recibiste." : "Registra aquí los pagos que ya recibiste. Primero asigna el paquete en el paso 1.") : "Elige el plan que necesita tu negocio.");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.OpenElement(18, "div");
        __builder.AddAttribute(19, "class", "subscription-header-actions");
        __builder.AddAttribute(20, "b-9doq3ih0wk");
        // Only customers get the history link. The payment history section further down has the id
        // suscripcion-historial.
        if (!EsAdministrador)
        {
            __builder.OpenElement(21, "button");
            __builder.AddAttribute(22, "type", "button");
            __builder.AddAttribute(23, "class", "subscription-history-link");
            // Creating the callback with this as receiver makes the component re-render after
            // IrAlHistorial returns, or after its task completes if the handler is async.
            __builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, IrAlHistorial));
            __builder.AddAttribute(25, "b-9doq3ih0wk");
            __builder.AddMarkupContent(26, "◷ ");
            __builder.AddMarkupContent(27, "<u b-9doq3ih0wk>Historial de pagos</u>");
            __builder.CloseElement();
        }
        __builder.OpenElement(28, "button");
        // Blazor leaves a boolean attribute out when its value is false, so the button is enabled
        // unless busy is true. The label changes with the role, but both views call Actualizar.
        __builder.AddAttribute(29, "disabled", busy);
        __builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Actualizar));
        __builder.AddAttribute(31, "b-9doq3ih0wk");
        __builder.AddContent(32, EsAdministrador ? "Actualizar licencia" : "Actualizar estado");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        // The Stripe reconciliation box is admin-only and needs a company id. It sits outside the
        // resumen check, so an admin can use it even while no summary is loaded.
        if (EsAdministrador)
        {
            var empresaId = EmpresaId;
            if (empresaId != null)
            {
                __builder.OpenElement(33, "div");
                __builder.AddAttribute(34, "class", "stripe-conciliar card");
                __builder.AddAttribute(35, "role", "region");
                __builder.AddAttribute(36, "aria-labelledby", "conciliar-stripe-title");
                __builder.AddAttribute(37, "style", "margin:12px 0;padding:14px;");
                __builder.AddAttribute(38, "b-9doq3ih0wk");
                // The explanation is static markup. It says that any of three kinds of Stripe
                // identifier is accepted and that the charge is checked with Stripe before
                // anything changes. This method only collects the identifier and hands the click
                // to ConciliarStripe.
                __builder.AddMarkupContent(39, "<h2 id=\"conciliar-stripe-title\" b-9doq3ih0wk>Conciliar un pago de Stripe pendiente</h2>\r\n            ");
                __builder.AddMarkupContent(40, "<p b-9doq3ih0wk>Úsalo cuando el cliente ya pagó en Stripe y la app no refleja la vigencia. Captura el identificador de la sesión (cs_…), la factura (in_…) o la suscripción (sub_…). La app verifica el cobro directamente con Stripe antes de aplicarlo; si Stripe no lo reporta como pagado, no cambia nada.</p>\r\n            ");
                __builder.OpenElement(41, "label");
                __builder.AddAttribute(42, "b-9doq3ih0wk");
                __builder.AddContent(43, "Identificador de Stripe");
                __builder.OpenElement(44, "input");
                __builder.AddAttribute(45, "type", "text");
                __builder.AddAttribute(46, "placeholder", "cs_… / in_… / sub_…");
                __builder.AddAttribute(47, "autocomplete", "off");
                // Two-way binding on the change event. The value attribute shows
                // identificadorStripe, and the binder writes the text back when the browser fires
                // change, usually when the field loses focus, not on every keystroke.
                __builder.AddAttribute(48, "value", BindConverter.FormatValue(identificadorStripe));
                __builder.AddAttribute(49, "onchange", EventCallback.Factory.CreateBinder<string>(this, __value => identificadorStripe = __value, identificadorStripe));
                // SetUpdatesAttributeName tells the renderer that the onchange handler updates
                // value, so the DOM value stays in step with the field on the next diff.
                __builder.SetUpdatesAttributeName("value");
                __builder.AddAttribute(50, "b-9doq3ih0wk");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(51, "\r\n            ");
                __builder.OpenElement(52, "button");
                __builder.AddAttribute(53, "type", "button");
                // Disabled while busy, or while the last committed identifier is null, empty or
                // only whitespace, so ConciliarStripe is not offered a blank value.
                __builder.AddAttribute(54, "disabled", busy || string.IsNullOrWhiteSpace(identificadorStripe));
                __builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConciliarStripe));
                __builder.AddAttribute(56, "b-9doq3ih0wk");
                __builder.AddContent(57, "Conciliar pago de Stripe");
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }
        // Both messages render whenever they are set, independent of resumen. Role alert and role
        // status let screen readers announce the error urgently and the notice politely.
        if (error != null)
        {
            __builder.OpenElement(58, "p");
            __builder.AddAttribute(59, "role", "alert");
            __builder.AddAttribute(60, "b-9doq3ih0wk");
            __builder.AddContent(61, error);
            __builder.CloseElement();
        }
        if (aviso != null)
        {
            __builder.OpenElement(62, "p");
            __builder.AddAttribute(63, "role", "status");
            __builder.AddAttribute(64, "b-9doq3ih0wk");
            __builder.AddContent(65, aviso);
            __builder.CloseElement();
        }
        // From here to the end of this block every part reads resumen members directly, so the
        // block is skipped entirely while resumen is null. In that case only the header, the admin
        // box and the messages above can appear.
        if (resumen is not null)
        {
            // aria-live polite on the container makes assistive technology read new notices as
            // they appear after a refresh.
            __builder.OpenElement(66, "div");
            __builder.AddAttribute(67, "class", "subscription-notifications");
            __builder.AddAttribute(68, "aria-live", "polite");
            __builder.AddAttribute(69, "b-9doq3ih0wk");
            // A non-blank AvisoContrato is shown here as a warning. It also disables the
            // customer's whole form fieldset further down.
            if (!string.IsNullOrWhiteSpace(resumen.AvisoContrato))
            {
                __builder.OpenElement(70, "p");
                __builder.AddAttribute(71, "class", "hint-box notification-warning");
                __builder.AddAttribute(72, "b-9doq3ih0wk");
                __builder.AddContent(73, resumen.AvisoContrato);
                __builder.CloseElement();
            }
            if (!EsAdministrador)
            {
                __builder.OpenElement(74, "p");
                // The hint-box class switches between the info and warning styles on
                // StripeDisponible, and the text below follows the same flag.
                __builder.AddAttribute(75, "class", "hint-box notification-" + (resumen.StripeDisponible ? "info" : "warning"));
                __builder.AddAttribute(76, "b-9doq3ih0wk");
                __builder.AddMarkupContent(77, "<strong b-9doq3ih0wk>Tarjeta · Stripe</strong><br b-9doq3ih0wk>");
                __builder.AddContent(78, resumen.StripeDisponible ? "Pago seguro en Stripe. Revisa el importe y las condiciones antes de pagar." : "El pago con tarjeta aún no está disponible. Contacta a PRITERIA para registrar un pago en efectivo.");
                __builder.CloseElement();
            }
            // Objetivo selects an extra hint when the panel is opened to grow capacity. The
            // pattern matches either string exactly, so any other value, or null, skips the hint.
            if (Objetivo is "cajas" or "sucursales")
            {
                __builder.OpenElement(79, "p");
                __builder.AddAttribute(80, "class", "hint-box notification-info");
                __builder.AddAttribute(81, "b-9doq3ih0wk");
                __builder.AddContent(82, Objetivo == "cajas" ? "Para agregar más cajas necesitas un plan con mayor capacidad por sucursal." : "Aumenta las sucursales adicionales para ampliar tu licencia.");
                // This sentence is added for both targets and warns that capacity stays the same
                // until payment is confirmed.
                __builder.AddContent(83, " La capacidad no aumenta hasta que se confirme el pago.");
                __builder.CloseElement();
            }
            // With no published plans the warning differs by role: admins are sent to the plans
            // screen, and customers are told that a plan with prices must be published first.
            if (!PlanesDisponibles.Any())
            {
                __builder.OpenElement(84, "p");
                __builder.AddAttribute(85, "class", "hint-box notification-warning");
                __builder.AddAttribute(86, "b-9doq3ih0wk");
                __builder.AddContent(87, EsAdministrador ? "No hay planes activos. Crea o activa uno en Planes y precios." : "PRITERIA debe publicar un plan con precios antes de iniciar una nueva contratación.");
                __builder.CloseElement();
            }
            // Covers a customer who has a package assigned while PaqueteActual is null.
            // resumen.Plan still supplies the package name for the warning.
            if (!EsAdministrador && (TienePaqueteAsignado && PaqueteActual is null))
            {
                __builder.OpenElement(88, "p");
                __builder.AddAttribute(89, "class", "hint-box notification-warning");
                __builder.AddAttribute(90, "b-9doq3ih0wk");
                __builder.AddContent(91, "Tu paquete asignado es ");
                __builder.OpenElement(92, "strong");
                __builder.AddAttribute(93, "b-9doq3ih0wk");
                __builder.AddContent(94, resumen.Plan);
                __builder.CloseElement();
                __builder.AddContent(95, ". No se pudo cargar su detalle; actualiza el estado o contacta a PRITERIA. Se conserva el paquete asignado.");
                __builder.CloseElement();
            }
            __builder.CloseElement();
            // Admins get three KPI cards, a state banner and the policy details. Customers get the
            // banner and the journey layout in the else branch.
            if (EsAdministrador)
            {
                __builder.OpenElement(96, "div");
                __builder.AddAttribute(97, "class", "kpis");
                __builder.AddAttribute(98, "b-9doq3ih0wk");
                __builder.OpenElement(99, "div");
                __builder.AddAttribute(100, "class", "kpi");
                __builder.AddAttribute(101, "b-9doq3ih0wk");
                __builder.AddMarkupContent(102, "<div class=\"l\" b-9doq3ih0wk>Paquete asignado</div>");
                __builder.OpenElement(103, "div");
                __builder.AddAttribute(104, "class", "v");
                __builder.AddAttribute(105, "b-9doq3ih0wk");
                // The SIN CONTRATAR state shows Sin plan instead of whatever name resumen.Plan
                // holds.
                __builder.AddContent(106, resumen.Estado == "SIN CONTRATAR" ? "Sin plan" : resumen.Plan);
                __builder.CloseElement();
                __builder.OpenElement(107, "p");
                __builder.AddAttribute(108, "b-9doq3ih0wk");
                __builder.AddContent(109, EstadoTexto);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(110, "\r\n            ");
                __builder.OpenElement(111, "div");
                __builder.AddAttribute(112, "class", "kpi");
                __builder.AddAttribute(113, "b-9doq3ih0wk");
                __builder.AddMarkupContent(114, "<div class=\"l\" b-9doq3ih0wk>Mensualidad actual</div>");
                __builder.OpenElement(115, "div");
                __builder.AddAttribute(116, "class", "v");
                __builder.AddAttribute(117, "b-9doq3ih0wk");
                // A zero or negative monthly fee shows a dash. Otherwise N2 formats the fee with
                // two decimals and the current culture's separators, so 1250 becomes $1,250.00
                // under a culture that groups with commas.
                __builder.AddContent(118, resumen.Mensualidad > 0 ? "$" + resumen.Mensualidad.ToString("N2") : "—");
                __builder.CloseElement();
                __builder.OpenElement(119, "p");
                __builder.AddAttribute(120, "b-9doq3ih0wk");
                // The Planeacion flag only picks the subtitle wording when a fee exists. With no
                // fee the subtitle asks the admin to choose a package.
                __builder.AddContent(121, resumen.Mensualidad > 0 ? "MXN · " + (resumen.Planeacion ? "Con planeación" : "Sin planeación") : "Elige un paquete para ver el precio");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(122, "\r\n            ");
                __builder.OpenElement(123, "div");
                __builder.AddAttribute(124, "class", "kpi");
                __builder.AddAttribute(125, "b-9doq3ih0wk");
                __builder.OpenElement(126, "div");
                __builder.AddAttribute(127, "class", "l");
                __builder.AddAttribute(128, "b-9doq3ih0wk");
                // In EN_GRACIA the card shows the end of temporary access instead of the paid
                // period, and its label changes to match.
                __builder.AddContent(129, resumen.Estado == "EN_GRACIA" ? "Acceso temporal hasta" : "Vigencia pagada");
                __builder.CloseElement();
                __builder.OpenElement(130, "div");
                __builder.AddAttribute(131, "class", "v");
                __builder.AddAttribute(132, "b-9doq3ih0wk");
                // The ternary first yields a nullable date, then ?. converts it to local time and
                // formats it. A null from either source ends as Sin vigencia.
                __builder.AddContent(133, (resumen.Estado == "EN_GRACIA" ? resumen.AccesoHasta : resumen.Hasta)?.ToLocalTime().ToString("dd/MM/yyyy") ?? "Sin vigencia");
                __builder.CloseElement();
                __builder.OpenElement(134, "p");
                __builder.AddAttribute(135, "b-9doq3ih0wk");
                // PuedeOperar alone decides between enabled and blocked, whatever Estado holds.
                __builder.AddContent(136, resumen.PuedeOperar ? "Servicio habilitado" : "Servicio bloqueado");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(137, "\r\n        ");
                __builder.OpenElement(138, "div");
                // The banner style follows PuedeOperar. The text inside comes from the first
                // matching case of the chain below.
                __builder.AddAttribute(139, "class", "billing-state " + (resumen.PuedeOperar ? "billing-state-active" : "billing-state-pending"));
                __builder.AddAttribute(140, "b-9doq3ih0wk");
                // Order matters here. EN_GRACIA is tested before PuedeOperar, so an expired grace
                // period still lands in this case and gets the blocked wording from the inner
                // ternary, not the generic pending text.
                if (resumen.Estado == "EN_GRACIA")
                {
                    __builder.AddMarkupContent(141, "<strong b-9doq3ih0wk>Plan asignado · pago pendiente</strong>");
                    __builder.OpenElement(142, "p");
                    __builder.AddAttribute(143, "b-9doq3ih0wk");
                    // Inside the interpolation, a missing AccesoHasta falls back to the phrase fin
                    // del periodo de gracia, so the sentence never loses its end.
                    __builder.AddContent(144, resumen.PuedeOperar ? $"El acceso temporal termina el {resumen.AccesoHasta?.ToLocalTime().ToString("dd/MM/yyyy") ?? "fin del periodo de gracia"}." : "El periodo de gracia terminó y el servicio está bloqueado.");
                    __builder.AddMarkupContent(145, " Completa el pago del paquete asignado. No hay ningún pago registrado.");
                    __builder.CloseElement();
                }
                else if (!resumen.PuedeOperar)
                {
                    // Reached for a blocked service in any state other than grace. The text says
                    // access returns once a cash or Stripe payment is confirmed.
                    __builder.AddMarkupContent(146, "<strong b-9doq3ih0wk>El servicio está pendiente de pago o renovación.</strong>");
                    __builder.AddMarkupContent(147, "<p b-9doq3ih0wk>Completa el pago del paquete asignado. El acceso se habilita cuando PRITERIA o Stripe confirmen el pago.</p>");
                }
                else if (resumen.RenovacionStripe && resumen.Estado == "active")
                {
                    __builder.AddMarkupContent(148, "<strong b-9doq3ih0wk>Servicio activo · renovación automática con Stripe</strong>");
                    __builder.OpenElement(149, "p");
                    __builder.AddAttribute(150, "b-9doq3ih0wk");
                    __builder.AddMarkupContent(151, "Tu paquete se renueva mensualmente. Próxima renovación estimada: ");
                    // A null Hasta is replaced with a pointer to the Stripe portal.
                    __builder.AddContent(152, resumen.Hasta?.ToLocalTime().ToString("dd/MM/yyyy") ?? "consulta el portal de Stripe");
                    __builder.AddMarkupContent(153, ". Administra o cancela la renovación desde el portal de pagos.");
                    __builder.CloseElement();
                }
                else if (resumen.Estado == "SIN PAGO REGISTRADO")
                {
                    __builder.AddMarkupContent(154, "<strong b-9doq3ih0wk>La licencia está activa, pero no hay pago conciliado.</strong>");
                    __builder.AddMarkupContent(155, "<p b-9doq3ih0wk>Confirma el historial de pagos o registra el pago recibido en efectivo para dejar constancia y renovar la vigencia.</p>");
                }
                else
                {
                    // The default case covers an operating service without an active Stripe
                    // renewal. It shows the end date, or a placeholder when Hasta is null.
                    __builder.OpenElement(156, "strong");
                    __builder.AddAttribute(157, "b-9doq3ih0wk");
                    __builder.AddContent(158, "Servicio habilitado hasta ");
                    __builder.AddContent(159, resumen.Hasta?.ToLocalTime().ToString("dd/MM/yyyy") ?? "la fecha indicada en tu vigencia");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(160, "<p b-9doq3ih0wk>No hay una renovación automática de Stripe activa. No se hará otro cargo ahora; coordina el siguiente pago con PRITERIA antes del vencimiento para mantener el servicio.</p>");
                }
                __builder.CloseElement();
                // Policy details are left out during grace, where the banner above already
                // describes the temporary access.
                if (EsAdministrador && resumen.Estado != "EN_GRACIA")
                {
                    __builder.OpenElement(161, "details");
                    __builder.AddAttribute(162, "class", "billing-policy-details");
                    __builder.AddAttribute(163, "b-9doq3ih0wk");
                    __builder.AddMarkupContent(164, "<summary b-9doq3ih0wk>Ver política de renovación y retrasos</summary>");
                    __builder.OpenElement(165, "p");
                    __builder.AddAttribute(166, "b-9doq3ih0wk");
                    __builder.AddContent(167, "Gracia: ");
                    // DiasGracia and CargoRetraso come from resumen.Politica, so the policy shown
                    // is whatever the summary carries, not fixed text.
                    __builder.AddContent(168, resumen.Politica.DiasGracia);
                    __builder.AddMarkupContent(169, " día(s) · cargo fijo por mensualidad vencida: $");
                    __builder.AddContent(170, resumen.Politica.CargoRetraso.ToString("N2"));
                    __builder.AddMarkupContent(171, " MXN después de la gracia, sin intereses diarios.");
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                else if (!EsAdministrador && resumen.Estado != "EN_GRACIA")
                {
                    __builder.OpenElement(172, "p");
                    __builder.AddAttribute(173, "class", "hint-box");
                    __builder.AddAttribute(174, "b-9doq3ih0wk");
                    __builder.AddMarkupContent(175, "Gracia de renovación: ");
                    __builder.AddContent(176, resumen.Politica.DiasGracia);
                    __builder.AddMarkupContent(177, " día(s). Acceso hasta: ");
                    __builder.AddContent(178, resumen.AccesoHasta?.ToLocalTime().ToString("g") ?? "Sin fecha");
                    __builder.AddContent(179, ". Cargo fijo por mensualidad vencida: $");
                    __builder.AddContent(180, resumen.Politica.CargoRetraso.ToString("N2"));
                    __builder.AddMarkupContent(181, " MXN después de la gracia. Sin intereses diarios.");
                    __builder.CloseElement();
                }
                if (!EsAdministrador)
                {
                    __builder.OpenElement(182, "p");
                    __builder.AddAttribute(183, "b-9doq3ih0wk");
                    __builder.AddContent(184, "Capacidad contratada: ");
                    __builder.OpenElement(185, "strong");
                    __builder.AddAttribute(186, "b-9doq3ih0wk");
                    __builder.AddContent(187, resumen.Sucursales);
                    __builder.AddContent(188, " sucursal(es)");
                    __builder.CloseElement();
                    __builder.AddContent(189, " y ");
                    __builder.OpenElement(190, "strong");
                    __builder.AddAttribute(191, "b-9doq3ih0wk");
                    __builder.AddContent(192, resumen.CajasPorSucursal);
                    __builder.AddContent(193, " cajas por sucursal");
                    __builder.CloseElement();
                    __builder.AddContent(194, ".");
                    __builder.CloseElement();
                }
            }
            else
            {
                // Customer banner: status, icon, plan, capacity and price in one row. The id
                // suscripcion-resumen gives it a stable anchor.
                __builder.OpenElement(195, "div");
                __builder.AddAttribute(196, "id", "suscripcion-resumen");
                __builder.AddAttribute(197, "class", "subscription-current-banner");
                __builder.AddAttribute(198, "b-9doq3ih0wk");
                __builder.OpenElement(199, "span");
                __builder.AddAttribute(200, "class", "subscription-banner-status");
                __builder.AddAttribute(201, "b-9doq3ih0wk");
                __builder.AddMarkupContent(202, "● ");
                // Two flags give four labels. In grace and operating reads En gracia, in grace and
                // blocked reads Gracia vencida, outside grace and operating reads Activa, and
                // outside grace and blocked reads Pendiente.
                __builder.AddContent(203, EnGracia
                                ? (resumen.PuedeOperar ? "En gracia" : "Gracia vencida")
                                : (resumen.PuedeOperar ? "Activa" : "Pendiente"));
                __builder.CloseElement();
                __builder.AddMarkupContent(204, "\r\n                ");
                __builder.OpenElement(205, "span");
                __builder.AddAttribute(206, "class", "subscription-banner-icon");
                __builder.AddAttribute(207, "aria-hidden", "true");
                __builder.AddAttribute(208, "b-9doq3ih0wk");
                // RESTAURANTE packages get a different icon. Any other type, or a null
                // PaqueteActual, uses the POS icon.
                __builder.AddContent(209, PaqueteActual?.Tipo == "RESTAURANTE" ? "♨" : "▣");
                __builder.CloseElement();
                __builder.AddMarkupContent(210, "\r\n                ");
                __builder.OpenElement(211, "span");
                __builder.AddAttribute(212, "class", "subscription-banner-plan");
                __builder.AddAttribute(213, "b-9doq3ih0wk");
                __builder.OpenElement(214, "strong");
                __builder.AddAttribute(215, "b-9doq3ih0wk");
                // Without an assigned package the plan name is replaced by Sin plan, even if
                // resumen.Plan has text.
                __builder.AddContent(216, TienePaqueteAsignado ? resumen.Plan : "Sin plan");
                __builder.CloseElement();
                __builder.OpenElement(217, "small");
                __builder.AddAttribute(218, "b-9doq3ih0wk");
                __builder.AddContent(219, resumen.Sucursales);
                __builder.AddMarkupContent(220, " sucursal(es) · ");
                __builder.AddContent(221, resumen.CajasPorSucursal);
                __builder.AddContent(222, " caja(s)");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(223, "\r\n                ");
                __builder.OpenElement(224, "span");
                __builder.AddAttribute(225, "class", "subscription-banner-price");
                __builder.AddAttribute(226, "b-9doq3ih0wk");
                __builder.AddMarkupContent(227, "<small b-9doq3ih0wk>Mensualidad contratada · MXN</small>");
                __builder.OpenElement(228, "strong");
                __builder.AddAttribute(229, "b-9doq3ih0wk");
                __builder.AddContent(230, "$");
                // Unlike the admin card there is no zero check here, so a zero fee prints as
                // $0.00.
                __builder.AddContent(231, resumen.Mensualidad.ToString("N2"));
                __builder.AddContent(232, " ");
                __builder.AddMarkupContent(233, "<small b-9doq3ih0wk>/ mes</small>");
                __builder.CloseElement();
                __builder.OpenElement(234, "small");
                __builder.AddAttribute(235, "b-9doq3ih0wk");
                // In the EN_GRACIA state the paid period is described as pending. Otherwise the
                // nullable resumen.Hasta is passed to FechaPlan for display.
                __builder.AddContent(236, resumen.Estado == "EN_GRACIA" ? "Periodo pagado: pendiente de contratación" : "Periodo del plan hasta: " + FechaPlan(resumen.Hasta));
                __builder.CloseElement();
                // The access line needs an access date, and then either grace or an access date
                // that differs from the plan end. With Hasta on day 10 and AccesoHasta on day 13
                // the line shows. With both on day 10 outside grace it is skipped, so the date is
                // not repeated.
                if (resumen.AccesoHasta.HasValue && (EnGracia || resumen.AccesoHasta != resumen.Hasta))
                {
                    __builder.OpenElement(237, "small");
                    __builder.AddAttribute(238, "b-9doq3ih0wk");
                    __builder.AddContent(239, EnGracia ? "Acceso por gracia hasta" : "Acceso al servicio hasta");
                    __builder.AddContent(240, ": ");
                    __builder.AddContent(241, FechaPlan(resumen.AccesoHasta));
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(242, "\r\n            ");
                // The journey block pairs the facts of the current subscription with a
                // recommendation section.
                __builder.OpenElement(243, "div");
                __builder.AddAttribute(244, "class", "subscription-journey");
                __builder.AddAttribute(245, "b-9doq3ih0wk");
                __builder.OpenElement(246, "section");
                __builder.AddAttribute(247, "class", "subscription-current");
                __builder.AddAttribute(248, "aria-label", "Tu suscripción actual");
                __builder.AddAttribute(249, "b-9doq3ih0wk");
                __builder.OpenElement(250, "div");
                __builder.AddAttribute(251, "class", "subscription-current-heading");
                __builder.AddAttribute(252, "b-9doq3ih0wk");
                __builder.OpenElement(253, "div");
                __builder.AddAttribute(254, "b-9doq3ih0wk");
                __builder.AddMarkupContent(255, "<span class=\"eyebrow\" b-9doq3ih0wk>1 · TU PAQUETE ACTUAL</span>");
                __builder.OpenElement(256, "h2");
                __builder.AddAttribute(257, "b-9doq3ih0wk");
                __builder.AddContent(258, TienePaqueteAsignado ? resumen.Plan : "Aún no tienes paquete");
                __builder.CloseElement();
                __builder.OpenElement(259, "p");
                __builder.AddAttribute(260, "b-9doq3ih0wk");
                // Three descriptions: a restaurant package, any other loaded package as POS only,
                // or a pointer to the catalog when PaqueteActual is null.
                __builder.AddContent(261, PaqueteActual?.Tipo == "RESTAURANTE" ? "Paquete de restaurante" : PaqueteActual is not null ? "Paquete de solo POS" : "Consulta los paquetes disponibles abajo");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.OpenElement(262, "span");
                __builder.AddAttribute(263, "class", "subscription-status");
                __builder.AddAttribute(264, "b-9doq3ih0wk");
                // The status chip shows EstadoTexto, the same text the admin KPI card uses.
                __builder.AddContent(265, EstadoTexto);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(266, "\r\n                ");
                __builder.OpenElement(267, "div");
                __builder.AddAttribute(268, "class", "subscription-facts");
                __builder.AddAttribute(269, "b-9doq3ih0wk");
                __builder.OpenElement(270, "div");
                __builder.AddAttribute(271, "b-9doq3ih0wk");
                __builder.AddMarkupContent(272, "<span b-9doq3ih0wk>Mensualidad contratada</span>");
                __builder.OpenElement(273, "strong");
                __builder.AddAttribute(274, "b-9doq3ih0wk");
                // In $"${…:N2}" the first $ starts the interpolation and the second is a literal
                // currency sign. Without a package, a dash replaces the amount.
                __builder.AddContent(275, TienePaqueteAsignado ? $"${resumen.Mensualidad:N2}" : "—");
                __builder.CloseElement();
                __builder.AddMarkupContent(276, "<small b-9doq3ih0wk>MXN al mes · con los complementos contratados</small>");
                __builder.CloseElement();
                __builder.AddMarkupContent(277, "\r\n                    ");
                __builder.OpenElement(278, "div");
                __builder.AddAttribute(279, "b-9doq3ih0wk");
                __builder.AddMarkupContent(280, "<span b-9doq3ih0wk>Último periodo con pago registrado</span>");
                // UltimoPago is read once into a local, so the null check and the fields below all
                // use the same object.
                var uiUltimoPago = UltimoPago;
                if (uiUltimoPago is not null)
                {
                    __builder.OpenElement(281, "strong");
                    __builder.AddAttribute(282, "b-9doq3ih0wk");
                    // Desde and Hasta are not nullable here, so they are formatted directly after
                    // conversion to local time.
                    __builder.AddContent(283, uiUltimoPago.Desde.ToLocalTime().ToString("dd/MM/yyyy"));
                    __builder.AddMarkupContent(284, " — ");
                    __builder.AddContent(285, uiUltimoPago.Hasta.ToLocalTime().ToString("dd/MM/yyyy"));
                    __builder.CloseElement();
                    __builder.OpenElement(286, "small");
                    __builder.AddAttribute(287, "b-9doq3ih0wk");
                    __builder.AddContent(288, "$");
                    __builder.AddContent(289, uiUltimoPago.Monto.ToString("N2"));
                    __builder.AddMarkupContent(290, " MXN · ");
                    __builder.AddContent(291, uiUltimoPago.Plan);
                    __builder.AddMarkupContent(292, " · ");
                    __builder.AddContent(293, uiUltimoPago.Metodo);
                    __builder.CloseElement();
                }
                else
                {
                    // With no payment on record, the note warns that enabled access does not prove
                    // a payment.
                    __builder.AddMarkupContent(294, "<strong b-9doq3ih0wk>Sin pago registrado</strong>");
                    __builder.AddMarkupContent(295, "<small b-9doq3ih0wk>El acceso habilitado no confirma un pago.</small>");
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(296, "\r\n                    ");
                __builder.OpenElement(297, "div");
                __builder.AddAttribute(298, "b-9doq3ih0wk");
                __builder.AddMarkupContent(299, "<span b-9doq3ih0wk>Acceso al servicio</span>");
                __builder.OpenElement(300, "strong");
                __builder.AddAttribute(301, "b-9doq3ih0wk");
                __builder.AddContent(302, resumen.PuedeOperar ? "Habilitado" : "No habilitado");
                __builder.CloseElement();
                __builder.OpenElement(303, "small");
                __builder.AddAttribute(304, "b-9doq3ih0wk");
                __builder.AddContent(305, "Hasta: ");
                // AccesoHasta takes precedence over Hasta. The fallback text shows only when both
                // are null.
                __builder.AddContent(306, (resumen.AccesoHasta ?? resumen.Hasta)?.ToLocalTime().ToString("dd/MM/yyyy") ?? "Sin fecha informada");
                __builder.AddMarkupContent(307, ". Puede incluir gracia o cortesía.");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(308, "\r\n                ");
                __builder.OpenElement(309, "div");
                __builder.AddAttribute(310, "class", "subscription-capacity");
                __builder.AddAttribute(311, "b-9doq3ih0wk");
                __builder.OpenElement(312, "span");
                __builder.AddAttribute(313, "b-9doq3ih0wk");
                __builder.AddContent(314, resumen.Sucursales);
                __builder.AddContent(315, " sucursal(es)");
                __builder.CloseElement();
                __builder.OpenElement(316, "span");
                __builder.AddAttribute(317, "b-9doq3ih0wk");
                __builder.AddContent(318, resumen.CajasPorSucursal);
                __builder.AddContent(319, " caja(s) por sucursal");
                __builder.CloseElement();
                // Planning and electronic invoicing are flags on the summary. Other complements
                // come as a list of modules with names, one chip each.
                if (resumen.Planeacion)
                {
                    __builder.AddMarkupContent(320, "<span b-9doq3ih0wk>Planeación</span>");
                }
                if (resumen.FacturacionElectronica)
                {
                    __builder.AddMarkupContent(321, "<span b-9doq3ih0wk>Facturación electrónica</span>");
                }
                foreach (var modulo in resumen.ModulosAdicionales)
                {
                    __builder.OpenElement(322, "span");
                    __builder.AddAttribute(323, "b-9doq3ih0wk");
                    __builder.AddContent(324, modulo.Nombre);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(325, "\r\n                ");
                __builder.OpenElement(326, "p");
                __builder.AddAttribute(327, "class", "subscription-renewal");
                __builder.AddAttribute(328, "b-9doq3ih0wk");
                // The first true condition wins: a renewal cancelled at period end, then an active
                // Stripe renewal, then any other Stripe state, then manual renewal. If Hasta is
                // null in the active case, the formatted date is empty and the sentence ends
                // without it.
                __builder.AddContent(329, resumen.CancelarAlFinal
                                ? "Renovación cancelada: no se harán nuevos cargos automáticos. Conservas el acceso hasta finalizar la vigencia."
                                : resumen.RenovacionStripe && resumen.Estado == "active"
                                    ? $"Renovación automática mensual. Próxima renovación estimada: {resumen.Hasta?.ToLocalTime():dd/MM/yyyy}."
                                    : resumen.RenovacionStripe
                                        ? "Hay un proceso de Stripe en curso. Revisa su estado antes de iniciar otro pago."
                                        : "Sin renovación automática. Coordina tu siguiente pago con PRITERIA.");
                __builder.CloseElement();
                // In EN_GRACIA an extra warning says that temporary access is not a paid period.
                if (resumen.Estado == "EN_GRACIA")
                {
                    __builder.AddMarkupContent(330, "<p class=\"subscription-warning\" b-9doq3ih0wk>El paquete está asignado con acceso temporal; esto no equivale a un periodo pagado.</p>");
                }
                // Customers always get these policy details, while admins lose theirs during
                // grace.
                __builder.OpenElement(331, "details");
                __builder.AddAttribute(332, "class", "billing-policy-details");
                __builder.AddAttribute(333, "b-9doq3ih0wk");
                __builder.AddMarkupContent(334, "<summary b-9doq3ih0wk>Condiciones de gracia y cargos por retraso</summary>");
                __builder.OpenElement(335, "p");
                __builder.AddAttribute(336, "b-9doq3ih0wk");
                __builder.AddContent(337, resumen.Politica.DiasGracia);
                __builder.AddMarkupContent(338, " día(s) de gracia. Cargo fijo de $");
                __builder.AddContent(339, resumen.Politica.CargoRetraso.ToString("N2"));
                __builder.AddMarkupContent(340, " MXN por mensualidad vencida después de la gracia, sin intereses diarios. Los recargos se liquidan por separado.");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(341, "\r\n            ");
                __builder.OpenElement(342, "section");
                __builder.AddAttribute(343, "class", "subscription-recommendation");
                __builder.AddAttribute(344, "b-9doq3ih0wk");
                // Decorative illustration, hidden from assistive technology.
                __builder.AddMarkupContent(345, "<div class=\"upgrade-art\" aria-hidden=\"true\" b-9doq3ih0wk><svg viewBox=\"0 0 240 120\" b-9doq3ih0wk><rect x=\"12\" y=\"48\" width=\"67\" height=\"56\" rx=\"10\" b-9doq3ih0wk></rect><path d=\"M22 48V31h47v17M29 76h31M29 86h20\" b-9doq3ih0wk></path><path class=\"art-arrow\" d=\"M91 70h42m-12-12 12 12-12 12\" b-9doq3ih0wk></path><rect x=\"151\" y=\"22\" width=\"77\" height=\"82\" rx=\"12\" b-9doq3ih0wk></rect><path d=\"M163 43h53M167 63h16v24h-16zm29-7h16v31h-16z\" b-9doq3ih0wk></path><path class=\"art-spark\" d=\"m135 10 3 8 8 3-8 3-3 8-3-8-8-3 8-3z\" b-9doq3ih0wk></path></svg></div>");
                // With a recommended plan, the section shows it and offers a quote. Without one,
                // the text depends on whether a package is assigned.
                if (Recomendado is not null)
                {
                    __builder.AddMarkupContent(346, "<span class=\"eyebrow\" b-9doq3ih0wk>TU SIGUIENTE PASO</span>");
                    __builder.OpenElement(347, "h2");
                    __builder.AddAttribute(348, "b-9doq3ih0wk");
                    __builder.AddContent(349, Recomendado.Nombre);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(350, "\r\n                    ");
                    __builder.OpenElement(351, "p");
                    __builder.AddAttribute(352, "b-9doq3ih0wk");
                    // A matching Tipo gets the next-tier-in-your-category wording. A different
                    // Tipo gets the wording about leaving the top POS tier for a restaurant
                    // package.
                    __builder.AddContent(353, PaqueteActual?.Tipo == Recomendado.Tipo ? "El siguiente paquete de tu categoría, conservando la capacidad y los módulos incluidos." : "Ya estás en el nivel superior de POS. Da el siguiente paso con un paquete de restaurante.");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(354, "\r\n                    ");
                    __builder.OpenElement(355, "div");
                    __builder.AddAttribute(356, "class", "recommendation-price");
                    __builder.AddAttribute(357, "b-9doq3ih0wk");
                    // PrecioPlan receives the whole plan as its Plan parameter. The currency
                    // suffix after it is plain markup here.
                    __builder.OpenComponent<PrecioPlan>(358);
                    __builder.AddComponentParameter(359, "Plan", Recomendado);
                    __builder.CloseComponent();
                    __builder.AddContent(360, " ");
                    __builder.AddMarkupContent(361, "<small b-9doq3ih0wk>MXN / mes · paquete base</small>");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(362, "\r\n                    ");
                    __builder.OpenElement(363, "div");
                    __builder.AddAttribute(364, "class", "upgrade-gains");
                    __builder.AddAttribute(365, "b-9doq3ih0wk");
                    __builder.OpenElement(366, "span");
                    __builder.AddAttribute(367, "b-9doq3ih0wk");
                    __builder.AddContent(368, Recomendado.MaxCajas);
                    __builder.AddContent(369, " cajas por sucursal");
                    __builder.CloseElement();
                    __builder.OpenElement(370, "span");
                    __builder.AddAttribute(371, "b-9doq3ih0wk");
                    __builder.AddContent(372, Recomendado.MaxSucursales);
                    __builder.AddContent(373, " sucursal(es) incluidas");
                    __builder.CloseElement();
                    // Lists with a plus sign only the modules that FueraDelPaquete accepts.
                    foreach (var modulo in Recomendado.ModulosIncluidos.Where(FueraDelPaquete))
                    {
                        __builder.OpenElement(374, "span");
                        __builder.AddAttribute(375, "b-9doq3ih0wk");
                        __builder.AddContent(376, "+ ");
                        __builder.AddContent(377, modulo.Nombre);
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.AddMarkupContent(378, "\r\n                    ");
                    __builder.OpenElement(379, "button");
                    __builder.AddAttribute(380, "type", "button");
                    // Disabled while busy, or while resumen.Ampliacion holds a change, so a second
                    // quote cannot start over an open one.
                    __builder.AddAttribute(381, "disabled", busy || resumen.Ampliacion != null);
                    // No argument is passed, so the click carries no plan id to
                    // RevisarRecomendacion.
                    __builder.AddAttribute(382, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RevisarRecomendacion));
                    __builder.AddAttribute(383, "b-9doq3ih0wk");
                    __builder.AddMarkupContent(384, "Ver costo de actualización ");
                    __builder.AddMarkupContent(385, "<span aria-hidden=\"true\" b-9doq3ih0wk>→</span>");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(386, "\r\n                    ");
                    __builder.AddMarkupContent(387, "<small b-9doq3ih0wk>Primero verás el ajuste exacto. Elegir un paquete no realiza ningún cobro.</small>");
                }
                else
                {
                    __builder.AddMarkupContent(388, "<span class=\"eyebrow\" b-9doq3ih0wk>TU OPERACIÓN, CUBIERTA</span>");
                    __builder.OpenElement(389, "h2");
                    __builder.AddAttribute(390, "b-9doq3ih0wk");
                    // Without a recommendation, an assigned package means the highest tier is
                    // reached, and no package means the customer is sent to compare the catalog.
                    __builder.AddContent(391, TienePaqueteAsignado ? "Estás en el nivel más alto disponible" : "Encuentra tu paquete");
                    __builder.CloseElement();
                    __builder.OpenElement(392, "p");
                    __builder.AddAttribute(393, "b-9doq3ih0wk");
                    __builder.AddContent(394, TienePaqueteAsignado ? "No hay un paquete superior publicado que conserve tus prestaciones. Puedes revisar complementos o solicitar una propuesta a PRITERIA." : "Compara los paquetes de POS y restaurante y elige el que necesitas.");
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
            }
            // resumen.Ampliacion holds the pending change. Inmediata sends it either to this
            // checkout, for a paid upgrade now, or to the later panel, for a change scheduled at
            // renewal, so at most one of the two renders.
            var actualizacion = resumen.Ampliacion;
            if (actualizacion is not null && actualizacion.Inmediata)
            {
                __builder.OpenElement(395, "section");
                __builder.AddAttribute(396, "class", "upgrade-checkout");
                __builder.AddAttribute(397, "id", "checkout-actualizacion");
                __builder.AddAttribute(398, "aria-labelledby", "upgrade-checkout-title");
                __builder.AddAttribute(399, "b-9doq3ih0wk");
                __builder.OpenElement(400, "div");
                __builder.AddAttribute(401, "b-9doq3ih0wk");
                __builder.AddMarkupContent(402, "<span class=\"eyebrow\" b-9doq3ih0wk>ACTUALIZA TU PAQUETE</span>");
                __builder.OpenElement(403, "h2");
                __builder.AddAttribute(404, "id", "upgrade-checkout-title");
                __builder.AddAttribute(405, "b-9doq3ih0wk");
                // The heading reads current plan, arrow, target plan.
                __builder.AddContent(406, resumen.Plan);
                __builder.AddContent(407, " ");
                __builder.AddMarkupContent(408, "<span aria-hidden=\"true\" b-9doq3ih0wk>→</span> ");
                __builder.AddContent(409, actualizacion.Plan);
                __builder.CloseElement();
                __builder.OpenElement(410, "p");
                __builder.AddAttribute(411, "b-9doq3ih0wk");
                __builder.AddContent(412, "Conservas tu vigencia hasta el ");
                // Vence is the end date the customer keeps after upgrading; it is not nullable.
                __builder.AddContent(413, actualizacion.Vence.ToLocalTime().ToString("dd/MM/yyyy"));
                __builder.AddContent(414, ".");
                __builder.CloseElement();
                __builder.CloseElement();
                // PREPARANDO means there is no confirmed amount yet, so the cost block is replaced
                // by a prompt to cancel and recalculate.
                if (actualizacion.Estado == "PREPARANDO")
                {
                    __builder.AddMarkupContent(415, "<p b-9doq3ih0wk>La cotización no terminó. Cancélala y vuelve a calcular para obtener un importe confirmado.</p>");
                }
                else
                {
                    __builder.OpenElement(416, "div");
                    __builder.AddAttribute(417, "class", "upgrade-checkout-cost");
                    __builder.AddAttribute(418, "b-9doq3ih0wk");
                    __builder.AddMarkupContent(419, "<span b-9doq3ih0wk>Pago único por el tiempo restante</span>");
                    __builder.OpenElement(420, "strong");
                    __builder.AddAttribute(421, "b-9doq3ih0wk");
                    __builder.AddContent(422, "$");
                    // CargoAhora is the one-off amount for the rest of the period. Mensualidad and
                    // DiferenciaMensual describe the new recurring fee.
                    __builder.AddContent(423, actualizacion.CargoAhora.ToString("N2"));
                    __builder.AddContent(424, " ");
                    __builder.AddMarkupContent(425, "<small b-9doq3ih0wk>MXN</small>");
                    __builder.CloseElement();
                    __builder.OpenElement(426, "p");
                    __builder.AddAttribute(427, "b-9doq3ih0wk");
                    __builder.AddContent(428, "Nueva mensualidad: ");
                    __builder.OpenElement(429, "b");
                    __builder.AddAttribute(430, "b-9doq3ih0wk");
                    __builder.AddContent(431, "$");
                    __builder.AddContent(432, actualizacion.Mensualidad.ToString("N2"));
                    __builder.AddContent(433, " MXN");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(434, " · +$");
                    __builder.AddContent(435, actualizacion.DiferenciaMensual.ToString("N2"));
                    __builder.AddContent(436, " al mes.");
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                // COTIZADA is the only state that offers the pay button here. CotizadaHasta is
                // shown as an hour; if it is null, AddContent writes nothing and the sentence has
                // no time.
                if (actualizacion.Estado == "COTIZADA")
                {
                    __builder.OpenElement(437, "p");
                    __builder.AddAttribute(438, "b-9doq3ih0wk");
                    __builder.AddContent(439, "Este importe se conserva al abrir el pago antes de ");
                    __builder.AddContent(440, actualizacion.CotizadaHasta?.ToLocalTime().ToString("HH:mm"));
                    __builder.AddMarkupContent(441, ". El enlace de Stripe dura hasta una hora desde la cotización.");
                    __builder.CloseElement();
                    __builder.OpenElement(442, "button");
                    __builder.AddAttribute(443, "type", "button");
                    __builder.AddAttribute(444, "disabled", busy);
                    // The lambda captures the local actualizacion from this render, so the click
                    // sends the id of the change that was on screen.
                    __builder.AddAttribute(445, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmarCambio(actualizacion.Id)));
                    __builder.AddAttribute(446, "b-9doq3ih0wk");
                    __builder.AddContent(447, "Ir a Stripe y pagar $");
                    __builder.AddContent(448, actualizacion.CargoAhora.ToString("N2"));
                    __builder.AddMarkupContent(449, " MXN →");
                    __builder.CloseElement();
                }
                // ENVIANDO reuses ConfirmarCambio with the same id. The text promises that the
                // link can be recovered without creating another payment.
                if (actualizacion.Estado == "ENVIANDO")
                {
                    __builder.AddMarkupContent(450, "<p b-9doq3ih0wk>Estamos preparando tu enlace. Puedes recuperarlo sin generar otro pago.</p>");
                    __builder.OpenElement(451, "button");
                    __builder.AddAttribute(452, "disabled", busy);
                    __builder.AddAttribute(453, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmarCambio(actualizacion.Id)));
                    __builder.AddAttribute(454, "b-9doq3ih0wk");
                    __builder.AddContent(455, "Recuperar enlace de Stripe");
                    __builder.CloseElement();
                }
                // A change with a Url gets a plain link. Unlike the Stripe links lower down, it
                // has no target attribute, so it opens in the same tab.
                if (actualizacion.Url is not null)
                {
                    __builder.OpenElement(456, "a");
                    __builder.AddAttribute(457, "class", "upgrade-pay-link");
                    __builder.AddAttribute(458, "href", actualizacion.Url);
                    __builder.AddAttribute(459, "b-9doq3ih0wk");
                    __builder.AddMarkupContent(460, "Continuar pago en Stripe →");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(461, "<p b-9doq3ih0wk>Si ya pagaste, pulsa Actualizar estado. El paquete anterior se conserva hasta confirmar el pago.</p>");
                }
                // Cancelling is offered for COTIZADA, PREPARANDO and PENDIENTE, but not for
                // ENVIANDO.
                if (actualizacion.Estado is "COTIZADA" or "PREPARANDO" or "PENDIENTE")
                {
                    __builder.OpenElement(462, "button");
                    __builder.AddAttribute(463, "type", "button");
                    __builder.AddAttribute(464, "class", "upgrade-back");
                    __builder.AddAttribute(465, "disabled", busy);
                    __builder.AddAttribute(466, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DescartarCambio(actualizacion.Id)));
                    __builder.AddAttribute(467, "b-9doq3ih0wk");
                    __builder.AddMarkupContent(468, "Cancelar esta actualización");
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            // Any() with a predicate checks whether some published plan allows more cajas than the
            // current count per branch. With 4 cajas and plans capped at 2 and 4, no plan
            // qualifies and the notice shows.
            if (Objetivo == "cajas" && !PlanesDisponibles.Any(x => x.MaxCajas > resumen.CajasPorSucursal))
            {
                __builder.AddMarkupContent(469, "<p role=\"status\" b-9doq3ih0wk>No hay un plan publicado con más cajas. Contacta a PRITERIA para que publique el paquete que necesitas.</p>");
            }
            // With a Stripe renewal in place, the controls depend on role. Admins with a
            // subscription get cancel controls, customers get the portal, and admins without a
            // subscription get a notice that cash cannot be recorded yet.
            if (resumen.RenovacionStripe)
            {
                if (EsAdministrador && resumen.TieneSuscripcionStripe)
                {
                    __builder.OpenElement(470, "div");
                    __builder.AddAttribute(471, "class", "billing-admin-cancel");
                    __builder.AddAttribute(472, "b-9doq3ih0wk");
                    // When renewal is already cancelled at period end, only the message shows and
                    // there is no button.
                    if (resumen.CancelarAlFinal)
                    {
                        __builder.AddMarkupContent(473, "<strong b-9doq3ih0wk>La renovación ya está cancelada.</strong>");
                        __builder.OpenElement(474, "p");
                        __builder.AddAttribute(475, "b-9doq3ih0wk");
                        __builder.AddMarkupContent(476, "El servicio seguirá disponible hasta el fin del periodo pagado");
                        // The { } pattern binds Hasta to hastaPeriodo only when it has a value;
                        // otherwise an empty string is added.
                        __builder.AddContent(477, resumen.Hasta is { } hastaPeriodo ? $" ({hastaPeriodo.ToLocalTime():dd/MM/yyyy})" : "");
                        __builder.AddMarkupContent(478, ". Stripe no volverá a cobrar esta suscripción.");
                        __builder.CloseElement();
                    }
                    else
                    {
                        __builder.AddMarkupContent(479, "<div b-9doq3ih0wk><strong b-9doq3ih0wk>Renovación automática activa</strong><p b-9doq3ih0wk>El cliente conserva el servicio hasta el final del periodo pagado. Puedes detener los siguientes cargos desde aquí.</p></div>\r\n                        ");
                        __builder.OpenElement(480, "button");
                        __builder.AddAttribute(481, "type", "button");
                        __builder.AddAttribute(482, "class", "billing-cancel-button");
                        __builder.AddAttribute(483, "disabled", busy);
                        // This only sets confirmarCancelacion. The confirmation dialog near the
                        // end of the block renders from that flag and holds the button that calls
                        // CancelarRenovacionAdmin.
                        __builder.AddAttribute(484, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => confirmarCancelacion = true));
                        __builder.AddAttribute(485, "b-9doq3ih0wk");
                        __builder.AddMarkupContent(486, "Cancelar renovación");
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                else if (!EsAdministrador)
                {
                    __builder.AddMarkupContent(487, "<p class=\"hint-box\" b-9doq3ih0wk>Hay una contratación o suscripción Stripe vigente. No se puede registrar efectivo simultáneamente. La cancelación de renovación conserva el periodo pagado.</p>\r\n                ");
                    __builder.OpenElement(488, "button");
                    __builder.AddAttribute(489, "disabled", busy);
                    // The customer's management button calls Portal.
                    __builder.AddAttribute(490, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Portal));
                    __builder.AddAttribute(491, "b-9doq3ih0wk");
                    __builder.AddMarkupContent(492, "Administrar tarjeta y cancelación");
                    __builder.CloseElement();
                    // A pending Stripe link can be cancelled only while Estado is PENDIENTE.
                    if (resumen.Estado == "PENDIENTE")
                    {
                        __builder.OpenElement(493, "button");
                        __builder.AddAttribute(494, "disabled", busy);
                        __builder.AddAttribute(495, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancelar));
                        __builder.AddAttribute(496, "b-9doq3ih0wk");
                        __builder.AddContent(497, "Cancelar enlace pendiente");
                        __builder.CloseElement();
                    }
                }
                else
                {
                    // Reached by an admin when RenovacionStripe is set but TieneSuscripcionStripe
                    // is false.
                    __builder.AddMarkupContent(498, "<p class=\"hint-box\" b-9doq3ih0wk>Hay un pago de Stripe pendiente. No se puede registrar efectivo hasta completar o cancelar ese pago.</p>");
                }
            }
            // An admin cannot record a payment before a package exists, so the whole payment area
            // is replaced by a pointer to the package setup anchor on the page.
            if (EsAdministrador && !TienePaqueteAsignado)
            {
                __builder.AddMarkupContent(499, "<div class=\"billing-next-step\" b-9doq3ih0wk><span class=\"billing-next-step-number\" b-9doq3ih0wk>1</span><div b-9doq3ih0wk><h2 b-9doq3ih0wk>Primero asigna un paquete</h2><p b-9doq3ih0wk>Esta empresa aún no tiene licencia contratada. Elige su paquete y los días de acceso en el paso 1; después podrás registrar el pago recibido aquí.</p><a class=\"billing-next-step-link\" href=\"#company-license-setup\" b-9doq3ih0wk>Ir a asignar paquete <span aria-hidden=\"true\" b-9doq3ih0wk>↑</span></a></div></div>");
            }
            else
            {
                if (EsAdministrador)
                {
                    __builder.AddMarkupContent(500, "<div id=\"suscripcion-cambio\" class=\"subscription-section-heading\" b-9doq3ih0wk><span class=\"eyebrow\" b-9doq3ih0wk>02 · REGISTRAR PAGO</span><h2 b-9doq3ih0wk>Registrar pago recibido</h2><p b-9doq3ih0wk>Registra un pago únicamente después de recibirlo y conserva el historial de la empresa.</p></div>");
                }
                // The type switch is customer-only and sits outside the form, so the fieldset's
                // disabled state does not reach it.
                if (!EsAdministrador)
                {
                    __builder.OpenElement(501, "div");
                    __builder.AddAttribute(502, "class", "plan-switch-row");
                    __builder.AddAttribute(503, "b-9doq3ih0wk");
                    __builder.OpenElement(504, "div");
                    __builder.AddAttribute(505, "class", "plan-type-switch");
                    __builder.AddAttribute(506, "b-9doq3ih0wk");
                    __builder.OpenElement(507, "button");
                    __builder.AddAttribute(508, "type", "button");
                    // A null class value makes Blazor omit the attribute, so only the active type
                    // gets selected.
                    __builder.AddAttribute(509, "class", planTipo == "POS" ? "selected" : null);
                    // FiltrarPlanes gets the literal type key, the value the catalog loop below
                    // compares through planTipo.
                    __builder.AddAttribute(510, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => FiltrarPlanes("POS")));
                    __builder.AddAttribute(511, "b-9doq3ih0wk");
                    __builder.AddContent(512, "Punto de venta");
                    __builder.CloseElement();
                    __builder.OpenElement(513, "button");
                    __builder.AddAttribute(514, "type", "button");
                    __builder.AddAttribute(515, "class", planTipo == "RESTAURANTE" ? "selected" : null);
                    __builder.AddAttribute(516, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => FiltrarPlanes("RESTAURANTE")));
                    __builder.AddAttribute(517, "b-9doq3ih0wk");
                    __builder.AddContent(518, "Restaurante");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    // The period switch is static markup. Mensual is marked selected, Anual is
                    // disabled, and neither has a handler.
                    __builder.AddMarkupContent(519, "<div class=\"plan-period-switch\" b-9doq3ih0wk><button type=\"button\" class=\"selected\" b-9doq3ih0wk>Mensual</button><button type=\"button\" disabled b-9doq3ih0wk>Anual</button></div>");
                    __builder.CloseElement();
                }
                if (EsAdministrador)
                {
                    __builder.AddMarkupContent(520, "<h2 class=\"billing-section-title\" b-9doq3ih0wk>Registrar pago recibido</h2>");
                }
                __builder.OpenElement(521, "div");
                __builder.AddAttribute(522, "class", "billing-payment-method");
                __builder.AddAttribute(523, "aria-label", "Forma de pago disponible");
                __builder.AddAttribute(524, "b-9doq3ih0wk");
                // The payment-method block is chosen by role first, then, for customers, by
                // StripeDisponible.
                if (EsAdministrador)
                {
                    __builder.AddMarkupContent(525, "<span class=\"payment-method-icon payment-method-cash\" aria-hidden=\"true\" b-9doq3ih0wk><svg viewBox=\"0 0 24 24\" b-9doq3ih0wk><rect x=\"2.5\" y=\"5\" width=\"19\" height=\"14\" rx=\"2\" b-9doq3ih0wk></rect><circle cx=\"12\" cy=\"12\" r=\"3\" b-9doq3ih0wk></circle><path d=\"M6 8h.01M18 16h.01\" b-9doq3ih0wk></path></svg></span>\r\n                ");
                    __builder.AddMarkupContent(526, "<span b-9doq3ih0wk><strong b-9doq3ih0wk>Efectivo</strong><small b-9doq3ih0wk>Registra el pago únicamente después de recibirlo del cliente.</small></span>");
                }
                else if (resumen.StripeDisponible)
                {
                    __builder.AddMarkupContent(527, "<span class=\"payment-method-icon payment-method-card\" aria-hidden=\"true\" b-9doq3ih0wk><svg viewBox=\"0 0 24 24\" b-9doq3ih0wk><rect x=\"2.5\" y=\"4.5\" width=\"19\" height=\"15\" rx=\"2\" b-9doq3ih0wk></rect><path d=\"M2.5 9h19M6 15h4\" b-9doq3ih0wk></path></svg></span>\r\n                ");
                    __builder.AddMarkupContent(528, "<span b-9doq3ih0wk><strong b-9doq3ih0wk>Tarjeta · Stripe</strong><small b-9doq3ih0wk>Pago seguro en Stripe. Revisa el importe y las condiciones antes de pagar.</small></span>");
                }
                else
                {
                    __builder.AddMarkupContent(529, "<span class=\"payment-method-icon payment-method-card\" aria-hidden=\"true\" b-9doq3ih0wk><svg viewBox=\"0 0 24 24\" b-9doq3ih0wk><rect x=\"2.5\" y=\"4.5\" width=\"19\" height=\"15\" rx=\"2\" b-9doq3ih0wk></rect><path d=\"M2.5 9h19M6 15h4\" b-9doq3ih0wk></path></svg></span>\r\n                ");
                    __builder.AddMarkupContent(530, "<span b-9doq3ih0wk><strong b-9doq3ih0wk>Tarjeta · Stripe</strong><small b-9doq3ih0wk>El cobro en línea no está disponible por el momento. Contacta a PRITERIA para opciones de pago.</small></span>");
                }
                __builder.CloseElement();
                // The change summary needs a selected Plan and is customer-only. It sets the
                // contract held in resumen beside the current selection.
                if (!EsAdministrador && Plan is not null)
                {
                    __builder.OpenElement(531, "aside");
                    __builder.AddAttribute(532, "class", "subscription-change-summary");
                    __builder.AddAttribute(533, "aria-label", "Resumen del cambio");
                    __builder.AddAttribute(534, "b-9doq3ih0wk");
                    __builder.AddMarkupContent(535, "<h2 b-9doq3ih0wk>Resumen del cambio</h2>\r\n                ");
                    __builder.OpenElement(536, "div");
                    __builder.AddAttribute(537, "class", "change-summary-line");
                    __builder.AddAttribute(538, "b-9doq3ih0wk");
                    __builder.AddMarkupContent(539, "<span b-9doq3ih0wk>Plan contratado</span>");
                    __builder.OpenElement(540, "strong");
                    __builder.AddAttribute(541, "b-9doq3ih0wk");
                    __builder.AddContent(542, resumen.Plan);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(543, "\r\n                ");
                    __builder.OpenElement(544, "div");
                    __builder.AddAttribute(545, "class", "change-summary-line");
                    __builder.AddAttribute(546, "b-9doq3ih0wk");
                    __builder.AddMarkupContent(547, "<span b-9doq3ih0wk>Mensualidad contratada</span>");
                    __builder.OpenElement(548, "strong");
                    __builder.AddAttribute(549, "b-9doq3ih0wk");
                    __builder.AddContent(550, "$");
                    __builder.AddContent(551, resumen.Mensualidad.ToString("N2"));
                    __builder.AddContent(552, " MXN");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(553, "\r\n                ");
                    __builder.OpenElement(554, "div");
                    __builder.AddAttribute(555, "class", "change-summary-line");
                    __builder.AddAttribute(556, "b-9doq3ih0wk");
                    __builder.AddMarkupContent(557, "<span b-9doq3ih0wk>Plan seleccionado</span>");
                    __builder.OpenElement(558, "strong");
                    __builder.AddAttribute(559, "b-9doq3ih0wk");
                    __builder.AddContent(560, Plan.Nombre);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(561, "\r\n                ");
                    __builder.OpenElement(562, "div");
                    __builder.AddAttribute(563, "class", "change-summary-line");
                    __builder.AddAttribute(564, "b-9doq3ih0wk");
                    __builder.OpenElement(565, "span");
                    __builder.AddAttribute(566, "b-9doq3ih0wk");
                    // ConservaPrecioActual only changes the label; the amount shown is
                    // PrecioBaseSeleccionado either way.
                    __builder.AddContent(567, ConservaPrecioActual ? "Paquete base contratado" : "Paquete base seleccionado");
                    __builder.CloseElement();
                    __builder.OpenElement(568, "strong");
                    __builder.AddAttribute(569, "b-9doq3ih0wk");
                    __builder.AddContent(570, "$");
                    __builder.AddContent(571, PrecioBaseSeleccionado.ToString("N2"));
                    __builder.AddContent(572, " MXN");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    // A complement line shows when the customer selected it and the plan does not
                    // include it. If ModuloEspecial returns null, ?. yields null, null != true
                    // holds, and the priced line still shows.
                    if (solicitud.Planeacion && ModuloEspecial("PLANEACION")?.IncluidoEnPlan != true)
                    {
                        __builder.OpenElement(573, "div");
                        __builder.AddAttribute(574, "class", "change-summary-line");
                        __builder.AddAttribute(575, "b-9doq3ih0wk");
                        __builder.AddMarkupContent(576, "<span b-9doq3ih0wk>Planeación</span>");
                        __builder.OpenElement(577, "strong");
                        __builder.AddAttribute(578, "b-9doq3ih0wk");
                        __builder.AddContent(579, "$");
                        __builder.AddContent(580, PrecioPlaneacion.ToString("N2"));
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    // Electronic invoicing follows the same rule, using the FACTURACION key.
                    if (solicitud.FacturacionElectronica && ModuloEspecial("FACTURACION")?.IncluidoEnPlan != true)
                    {
                        __builder.OpenElement(581, "div");
                        __builder.AddAttribute(582, "class", "change-summary-line");
                        __builder.AddAttribute(583, "b-9doq3ih0wk");
                        __builder.AddMarkupContent(584, "<span b-9doq3ih0wk>Facturación electrónica</span>");
                        __builder.OpenElement(585, "strong");
                        __builder.AddAttribute(586, "b-9doq3ih0wk");
                        __builder.AddContent(587, "$");
                        __builder.AddContent(588, PrecioFacturacion.ToString("N2"));
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    // Only optional modules whose ids are in the selection get a line, in the
                    // order of ModulosOpcionales.
                    foreach (var modulo in ModulosOpcionales.Where(m => solicitud.ModulosAdicionalesIds.Contains(m.Id)))
                    {
                        __builder.OpenElement(589, "div");
                        __builder.AddAttribute(590, "class", "change-summary-line");
                        __builder.AddAttribute(591, "b-9doq3ih0wk");
                        __builder.OpenElement(592, "span");
                        __builder.AddAttribute(593, "b-9doq3ih0wk");
                        __builder.AddContent(594, modulo.Nombre);
                        __builder.CloseElement();
                        __builder.OpenElement(595, "strong");
                        __builder.AddAttribute(596, "b-9doq3ih0wk");
                        __builder.AddContent(597, "$");
                        __builder.AddContent(598, modulo.PrecioMensual.ToString("N2"));
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    if (solicitud.SucursalesExtra > 0)
                    {
                        __builder.OpenElement(599, "div");
                        __builder.AddAttribute(600, "class", "change-summary-line");
                        __builder.AddAttribute(601, "b-9doq3ih0wk");
                        __builder.OpenElement(602, "span");
                        __builder.AddAttribute(603, "b-9doq3ih0wk");
                        __builder.AddContent(604, solicitud.SucursalesExtra);
                        __builder.AddContent(605, " sucursal(es) extra");
                        __builder.CloseElement();
                        __builder.OpenElement(606, "strong");
                        __builder.AddAttribute(607, "b-9doq3ih0wk");
                        __builder.AddContent(608, "$");
                        // The branch charge is the unit price times the count: 2 extra branches at
                        // 150 give 300.00.
                        __builder.AddContent(609, (PrecioSucursalSeleccionada * solicitud.SucursalesExtra).ToString("N2"));
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.OpenElement(610, "div");
                    __builder.AddAttribute(611, "class", "change-summary-line change-summary-total");
                    __builder.AddAttribute(612, "b-9doq3ih0wk");
                    __builder.OpenElement(613, "span");
                    __builder.AddAttribute(614, "b-9doq3ih0wk");
                    // The label reads as an estimate when the selection differs from the contract
                    // or Aplicacion marks a new contract. Otherwise it reads as the current fee.
                    __builder.AddContent(615, SeleccionDistinta || Aplicacion.Contratacion ? "Total mensual estimado" : "Mensualidad vigente");
                    __builder.CloseElement();
                    __builder.OpenElement(616, "strong");
                    __builder.AddAttribute(617, "b-9doq3ih0wk");
                    __builder.AddContent(618, "$");
                    __builder.AddContent(619, MensualidadResumen.ToString("N2"));
                    __builder.AddContent(620, " MXN");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    // A difference block appears when the summary fee differs from the contract
                    // fee. 1800 against 1500 reads $300.00 más, and 1200 against 1500 reads
                    // $300.00 menos.
                    if (MensualidadResumen != resumen.Mensualidad)
                    {
                        __builder.OpenElement(621, "div");
                        __builder.AddAttribute(622, "class", "hint-box");
                        __builder.AddAttribute(623, "b-9doq3ih0wk");
                        __builder.OpenElement(624, "strong");
                        __builder.AddAttribute(625, "b-9doq3ih0wk");
                        __builder.AddContent(626, "Diferencia estimada: $");
                        __builder.AddContent(627, Math.Abs(MensualidadResumen - resumen.Mensualidad).ToString("N2"));
                        __builder.AddContent(628, " ");
                        __builder.AddContent(629, MensualidadResumen < resumen.Mensualidad ? "menos" : "más");
                        __builder.AddContent(630, " al mes");
                        __builder.CloseElement();
                        __builder.AddMarkupContent(631, "<small b-9doq3ih0wk>Se confirma al revisar la contratación o cotización.</small>");
                        __builder.CloseElement();
                    }
                    // The same selection with a different Total means the catalog price differs
                    // from the contract. The note says the contract keeps its amount.
                    if (!SeleccionDistinta && Total != resumen.Mensualidad)
                    {
                        __builder.AddMarkupContent(632, "<small b-9doq3ih0wk>El precio publicado corresponde al catálogo actual; tu contrato conserva el importe indicado arriba hasta confirmar una nueva contratación o cambio autorizado.</small>");
                    }
                    __builder.OpenElement(633, "div");
                    __builder.AddAttribute(634, "class", "change-summary-date");
                    __builder.AddAttribute(635, "b-9doq3ih0wk");
                    __builder.AddMarkupContent(636, "▣ ");
                    __builder.OpenElement(637, "span");
                    __builder.AddAttribute(638, "b-9doq3ih0wk");
                    __builder.OpenElement(639, "strong");
                    __builder.AddAttribute(640, "b-9doq3ih0wk");
                    // Aplicacion supplies the title, an optional date, the button text, the note
                    // and whether the button is enabled, so this step's wording comes from one
                    // member.
                    __builder.AddContent(641, Aplicacion.Titulo);
                    __builder.CloseElement();
                    // The { } pattern copies a non-null Fecha into fechaResumen before it is
                    // formatted.
                    if (Aplicacion.Fecha is { } fechaResumen)
                    {
                        __builder.OpenElement(642, "small");
                        __builder.AddAttribute(643, "b-9doq3ih0wk");
                        __builder.AddContent(644, FechaPlan(fechaResumen));
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(645, "\r\n                ");
                    __builder.OpenElement(646, "button");
                    __builder.AddAttribute(647, "type", "button");
                    __builder.AddAttribute(648, "class", "change-summary-action");
                    // Enabled only when the panel is not busy, Aplicacion allows it and Stripe is
                    // available. While Stripe is unavailable the button stays disabled whatever
                    // Aplicacion says.
                    __builder.AddAttribute(649, "disabled", busy || !Aplicacion.Habilitado || !resumen.StripeDisponible);
                    __builder.AddAttribute(650, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RevisarSeleccion));
                    __builder.AddAttribute(651, "b-9doq3ih0wk");
                    __builder.AddContent(652, Aplicacion.Boton);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(653, "\r\n                ");
                    __builder.OpenElement(654, "p");
                    __builder.AddAttribute(655, "b-9doq3ih0wk");
                    __builder.AddContent(656, Aplicacion.Nota);
                    __builder.CloseElement();
                    // When Stripe is unavailable, a short line says the payment will be arranged
                    // directly.
                    if (!resumen.StripeDisponible)
                    {
                        __builder.AddMarkupContent(657, "<small b-9doq3ih0wk>Coordinaremos el pago contigo.</small>");
                    }
                    __builder.CloseElement();
                }
                // Submitting the form calls Preparar. The handler is wrapped as an Action, so
                // Preparar takes no arguments.
                __builder.OpenElement(658, "form");
                __builder.AddAttribute(659, "onsubmit", EventCallback.Factory.Create(this, new Action(Preparar)));
                // preventDefault stops the browser's own submit, which would otherwise reload or
                // navigate the page.
                __builder.AddEventPreventDefaultAttribute(660, "onsubmit", true);
                __builder.AddAttribute(661, "b-9doq3ih0wk");
                __builder.OpenElement(662, "fieldset");
                // A disabled fieldset disables every control inside it, submit buttons included.
                // Busy disables it for both roles. For customers, a pending change or a non-blank
                // contract warning also locks the catalog, the complements and the actions.
                __builder.AddAttribute(663, "disabled", busy || (!EsAdministrador && (resumen.Ampliacion != null || !string.IsNullOrWhiteSpace(resumen.AvisoContrato))));
                __builder.AddAttribute(664, "class", "form-grid");
                __builder.AddAttribute(665, "b-9doq3ih0wk");
                // Admins see the assigned package instead of the catalog. They pick a plan here
                // only in the Stripe case below.
                if (EsAdministrador)
                {
                    __builder.OpenElement(666, "div");
                    __builder.AddAttribute(667, "class", "billing-assigned-plan");
                    __builder.AddAttribute(668, "b-9doq3ih0wk");
                    __builder.OpenElement(669, "span");
                    __builder.AddAttribute(670, "b-9doq3ih0wk");
                    __builder.AddContent(671, "Paquete ");
                    __builder.AddContent(672, EsAdministrador ? "asignado a la empresa" : "actual");
                    __builder.CloseElement();
                    __builder.OpenElement(673, "strong");
                    __builder.AddAttribute(674, "b-9doq3ih0wk");
                    __builder.AddContent(675, PaqueteActual?.Nombre ?? "Sin paquete asignado");
                    __builder.CloseElement();
                    __builder.OpenElement(676, "small");
                    __builder.AddAttribute(677, "b-9doq3ih0wk");
                    // A package at 1500 with 1 branch and 3 cajas renders $1,500.00 MXN al mes · 1
                    // sucursal(es) incluidas · 3 caja(s) por sucursal, with separators set by the
                    // current culture.
                    __builder.AddContent(678, PaqueteActual is null
                                            ? "Asigna un paquete en la ficha de empresa."
                                            : $"${PaqueteActual.PrecioVigente:N2} MXN al mes · {PaqueteActual.MaxSucursales} sucursal(es) incluidas · {PaqueteActual.MaxCajas} caja(s) por sucursal");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    // With an active Stripe renewal, an admin can pick the plan for the next
                    // billing month.
                    if (resumen.RenovacionStripe && resumen.Estado == "active")
                    {
                        __builder.OpenElement(679, "label");
                        __builder.AddAttribute(680, "b-9doq3ih0wk");
                        __builder.AddContent(681, "Plan a programar para la siguiente mensualidad");
                        __builder.OpenElement(682, "select");
                        // The select shows solicitud.PlanId but is not bound two-way. CambiarPlan
                        // receives the raw ChangeEventArgs and is the only handler that changes
                        // the selection from this control.
                        __builder.AddAttribute(683, "value", solicitud.PlanId);
                        __builder.AddAttribute(684, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, CambiarPlan));
                        __builder.AddAttribute(685, "b-9doq3ih0wk");
                        __builder.OpenElement(686, "option");
                        // Guid.Empty is the placeholder option, so an empty PlanId shows
                        // Selecciona un paquete.
                        __builder.AddAttribute(687, "value", Guid.Empty);
                        __builder.AddAttribute(688, "b-9doq3ih0wk");
                        __builder.AddContent(689, "Selecciona un paquete");
                        __builder.CloseElement();
                        // One option per published plan, with the plan id as its value.
                        foreach (var item in PlanesDisponibles)
                        {
                            __builder.OpenElement(690, "option");
                            __builder.AddAttribute(691, "value", item.Id);
                            __builder.AddAttribute(692, "b-9doq3ih0wk");
                            __builder.AddContent(693, item.Nombre);
                            __builder.AddMarkupContent(694, " · ");
                            __builder.OpenComponent<PrecioPlan>(695);
                            __builder.AddComponentParameter(696, "Plan", item);
                            __builder.CloseComponent();
                            __builder.AddContent(697, " MXN / mes");
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                }
                else
                {
                    // The bare open attribute renders the catalog expanded.
                    __builder.OpenElement(698, "details");
                    __builder.AddAttribute(699, "class", "subscription-catalog");
                    __builder.AddAttribute(700, "open");
                    __builder.AddAttribute(701, "b-9doq3ih0wk");
                    __builder.AddMarkupContent(702, "<summary b-9doq3ih0wk><span b-9doq3ih0wk>1 · ELIGE TU PLAN</span> Explorar paquetes POS y restaurante</summary>");
                    // The loop runs once, with tipo equal to planTipo, so only the family picked
                    // by the type switch is listed.
                    foreach (var tipo in new[] { planTipo })
                    {
                        // Any Tipo other than RESTAURANTE counts as POS, so plans of any other
                        // type appear in the POS tab. Plans are sorted by PrecioVigente, cheapest
                        // first.
                        var planes = PlanesDisponibles.Where(p => (p.Tipo == "RESTAURANTE" ? "RESTAURANTE" : "POS") == tipo).OrderBy(p => p.PrecioVigente).ToList();
                        __builder.OpenElement(703, "section");
                        __builder.AddAttribute(704, "class", "subscription-family " + (tipo == "POS" ? "plan-family-pos" : "plan-family-restaurant"));
                        __builder.AddAttribute(705, "b-9doq3ih0wk");
                        __builder.OpenElement(706, "div");
                        __builder.AddAttribute(707, "class", "subscription-family-title");
                        __builder.AddAttribute(708, "b-9doq3ih0wk");
                        __builder.OpenElement(709, "span");
                        __builder.AddAttribute(710, "class", "plan-family-icon");
                        __builder.AddAttribute(711, "aria-hidden", "true");
                        __builder.AddAttribute(712, "b-9doq3ih0wk");
                        __builder.AddContent(713, tipo == "POS" ? "▣" : "♨");
                        __builder.CloseElement();
                        __builder.OpenElement(714, "div");
                        __builder.AddAttribute(715, "b-9doq3ih0wk");
                        __builder.OpenElement(716, "span");
                        __builder.AddAttribute(717, "class", "eyebrow");
                        __builder.AddAttribute(718, "b-9doq3ih0wk");
                        __builder.AddContent(719, tipo == "POS" ? "PUNTO DE VENTA" : "RESTAURANTE");
                        __builder.CloseElement();
                        __builder.OpenElement(720, "h3");
                        __builder.AddAttribute(721, "b-9doq3ih0wk");
                        __builder.AddContent(722, tipo == "POS" ? "Paquetes POS" : "Paquetes Restaurante");
                        __builder.CloseElement();
                        __builder.OpenElement(723, "p");
                        __builder.AddAttribute(724, "b-9doq3ih0wk");
                        __builder.AddContent(725, tipo == "POS" ? "Ventas de mostrador, caja e inventario." : "Mesas, comandas, cocina y ventas.");
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.AddMarkupContent(726, "\r\n                                ");
                        __builder.OpenElement(727, "div");
                        __builder.AddAttribute(728, "class", "subscription-plan-grid");
                        __builder.AddAttribute(729, "b-9doq3ih0wk");
                        // Each plan is a button that selects it. ToList above builds the filtered
                        // list once, so Count can be checked after the loop.
                        foreach (var p in planes)
                        {
                            __builder.OpenElement(730, "button");
                            __builder.AddAttribute(731, "type", "button");
                            // Concatenating null adds nothing, which leaves a trailing space when
                            // the plan is not selected.
                            __builder.AddAttribute(732, "class", "subscription-plan " + (solicitud.PlanId == p.Id ? "selected" : null));
                            __builder.AddAttribute(733, "aria-pressed", solicitud.PlanId == p.Id);
                            // Each foreach pass has its own p, so every button's lambda selects
                            // its own plan.
                            __builder.AddAttribute(734, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ElegirPlan(p.Id)));
                            __builder.AddAttribute(735, "b-9doq3ih0wk");
                            __builder.OpenElement(736, "span");
                            __builder.AddAttribute(737, "class", "subscription-plan-top");
                            __builder.AddAttribute(738, "b-9doq3ih0wk");
                            __builder.OpenElement(739, "span");
                            __builder.AddAttribute(740, "class", "plan-card-icon");
                            __builder.AddAttribute(741, "aria-hidden", "true");
                            __builder.AddAttribute(742, "b-9doq3ih0wk");
                            __builder.AddContent(743, tipo == "POS" ? "▣" : "♨");
                            __builder.CloseElement();
                            __builder.OpenElement(744, "strong");
                            __builder.AddAttribute(745, "b-9doq3ih0wk");
                            __builder.AddContent(746, p.Nombre);
                            __builder.CloseElement();
                            // Actual marks the plan that matches resumen.PlanId, which may differ
                            // from the plan selected in solicitud.
                            if (p.Id == resumen.PlanId)
                            {
                                __builder.AddMarkupContent(747, "<small b-9doq3ih0wk>Actual</small>");
                            }
                            __builder.CloseElement();
                            __builder.AddMarkupContent(748, "\r\n                                        ");
                            __builder.OpenElement(749, "span");
                            __builder.AddAttribute(750, "class", "subscription-price");
                            __builder.AddAttribute(751, "b-9doq3ih0wk");
                            __builder.OpenComponent<PrecioPlan>(752);
                            __builder.AddComponentParameter(753, "Plan", p);
                            __builder.CloseComponent();
                            __builder.AddContent(754, " ");
                            __builder.AddMarkupContent(755, "<small b-9doq3ih0wk>MXN / mes · paquete base</small>");
                            __builder.CloseElement();
                            __builder.AddMarkupContent(756, "\r\n                                        ");
                            __builder.OpenElement(757, "span");
                            __builder.AddAttribute(758, "class", "subscription-plan-capacity");
                            __builder.AddAttribute(759, "b-9doq3ih0wk");
                            __builder.AddContent(760, p.MaxSucursales);
                            __builder.AddMarkupContent(761, " sucursal(es) · ");
                            __builder.AddContent(762, p.MaxCajas);
                            __builder.AddContent(763, " caja(s) por sucursal");
                            __builder.CloseElement();
                            __builder.AddMarkupContent(764, "\r\n                                        ");
                            __builder.OpenElement(765, "span");
                            __builder.AddAttribute(766, "class", "plan-more");
                            // Ver más sits inside the plan button. Stopping propagation keeps its
                            // click from also reaching the button's ElegirPlan handler.
                            __builder.AddEventStopPropagationAttribute(767, "onclick", true);
                            // MostrarDetalles receives the plan object itself rather than its id.
                            __builder.AddAttribute(768, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MostrarDetalles(p)));
                            __builder.AddAttribute(769, "b-9doq3ih0wk");
                            __builder.AddMarkupContent(770, "Ver más");
                            __builder.CloseElement();
                            __builder.AddMarkupContent(771, "\r\n                                        ");
                            __builder.OpenElement(772, "span");
                            __builder.AddAttribute(773, "class", "subscription-choice");
                            __builder.AddAttribute(774, "b-9doq3ih0wk");
                            __builder.AddContent(775, solicitud.PlanId == p.Id ? "✓ Seleccionado" : "Elegir este paquete");
                            __builder.CloseElement();
                            __builder.CloseElement();
                        }
                        // An empty family shows a notice instead of an empty grid.
                        if (planes.Count == 0)
                        {
                            __builder.AddMarkupContent(776, "<p class=\"subscription-empty\" b-9doq3ih0wk>No hay paquetes publicados de este tipo.</p>");
                        }
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                // The complements, the extra branches and the breakdown all need a selected Plan.
                // Without one, only a prompt shows in their place.
                if (Plan is not null)
                {
                    var facturacion = ModuloEspecial("FACTURACION");
                    // && binds tighter than ||. The checkbox shows when the module exists, is not
                    // included and is sold online, or whenever the contract already has electronic
                    // invoicing, so a subscriber keeps the option even when online sale is off.
                    if (facturacion is not null && !facturacion.IncluidoEnPlan && facturacion.DisponibleVentaOnline || resumen.FacturacionElectronica)
                    {
                        __builder.OpenElement(777, "label");
                        __builder.AddAttribute(778, "class", "billing-option");
                        __builder.AddAttribute(779, "b-9doq3ih0wk");
                        __builder.OpenElement(780, "input");
                        __builder.AddAttribute(781, "type", "checkbox");
                        // Bound two-way on change: the checkbox writes directly into
                        // solicitud.FacturacionElectronica.
                        __builder.AddAttribute(782, "checked", BindConverter.FormatValue(solicitud.FacturacionElectronica));
                        __builder.AddAttribute(783, "onchange", EventCallback.Factory.CreateBinder<bool>(this, __value => solicitud.FacturacionElectronica = __value, solicitud.FacturacionElectronica));
                        __builder.SetUpdatesAttributeName("checked");
                        __builder.AddAttribute(784, "b-9doq3ih0wk");
                        __builder.CloseElement();
                        __builder.AddMarkupContent(785, " Facturación electrónica con Facturama · $");
                        __builder.AddContent(786, PrecioFacturacion.ToString("N2"));
                        // The charge per stamped invoice is fixed text in the markup, not taken
                        // from PrecioFacturacion or from module data.
                        __builder.AddContent(787, " MXN / mes + $1.50 por CFDI timbrado");
                        __builder.CloseElement();
                    }
                    // The complements section shows when any optional module exists, or when
                    // planning is sold online with a positive price or is included, or when the
                    // contract already has planning.
                    if (ModulosOpcionales.Any() || (ModuloEspecial("PLANEACION") is { } planeacionOpcional && ((planeacionOpcional.DisponibleVentaOnline && planeacionOpcional.PrecioMensual > 0) || planeacionOpcional.IncluidoEnPlan)) || resumen.Planeacion)
                    {
                        __builder.OpenElement(788, "section");
                        __builder.AddAttribute(789, "class", "billing-modules");
                        __builder.AddAttribute(790, "b-9doq3ih0wk");
                        __builder.AddMarkupContent(791, "<h3 b-9doq3ih0wk>Complementos disponibles</h3>");
                        __builder.AddMarkupContent(792, "<p b-9doq3ih0wk>Selecciona los que quieras agregar a este paquete.</p>\r\n                            ");
                        __builder.OpenElement(793, "div");
                        __builder.AddAttribute(794, "class", "subscription-addons");
                        __builder.AddAttribute(795, "b-9doq3ih0wk");
                        // The planning card uses the same test as the section, so the section can
                        // also appear for optional modules alone, without this card.
                        if ((ModuloEspecial("PLANEACION") is { } planeacion && ((planeacion.DisponibleVentaOnline && planeacion.PrecioMensual > 0) || planeacion.IncluidoEnPlan)) || resumen.Planeacion)
                        {
                            // A missing module compares null with true, so planeacionIncluido is
                            // false and the card shows a price.
                            var planeacionIncluido = ModuloEspecial("PLANEACION")?.IncluidoEnPlan == true;
                            __builder.OpenElement(796, "article");
                            __builder.AddAttribute(797, "class", "subscription-addon " + (solicitud.Planeacion ? "is-selected" : ""));
                            __builder.AddAttribute(798, "b-9doq3ih0wk");
                            __builder.AddMarkupContent(799, "<div class=\"addon-heading\" b-9doq3ih0wk><span class=\"addon-icon planning\" aria-hidden=\"true\" b-9doq3ih0wk><svg viewBox=\"0 0 24 24\" b-9doq3ih0wk><path d=\"M4 20V10m6 10V5m6 15v-7M3 3l6 2 6-2 6 5\" b-9doq3ih0wk></path></svg></span><div b-9doq3ih0wk><span class=\"addon-kicker\" b-9doq3ih0wk>COMPLEMENTO</span><h4 b-9doq3ih0wk>Planeación</h4></div></div>\r\n                                    ");
                            __builder.AddMarkupContent(800, "<p b-9doq3ih0wk>Anticipa tus necesidades de compra y producción con pronósticos y sugerencias de resurtido.</p>\r\n                                    ");
                            __builder.AddMarkupContent(801, "<ul b-9doq3ih0wk><li b-9doq3ih0wk>Revisa qué necesitas reponer.</li><li b-9doq3ih0wk>Planea compras y producción.</li></ul>\r\n                                    ");
                            __builder.OpenElement(802, "div");
                            __builder.AddAttribute(803, "class", "addon-price");
                            __builder.AddAttribute(804, "b-9doq3ih0wk");
                            if (planeacionIncluido)
                            {
                                __builder.AddMarkupContent(805, "<strong b-9doq3ih0wk>Incluido en tu paquete</strong>");
                            }
                            else
                            {
                                __builder.OpenElement(806, "strong");
                                __builder.AddAttribute(807, "b-9doq3ih0wk");
                                __builder.AddContent(808, "$");
                                __builder.AddContent(809, PrecioPlaneacion.ToString("N2"));
                                __builder.CloseElement();
                                __builder.AddMarkupContent(810, "<span b-9doq3ih0wk>MXN / mes</span>");
                            }
                            __builder.CloseElement();
                            __builder.AddMarkupContent(811, "\r\n                                    ");
                            __builder.OpenElement(812, "button");
                            __builder.AddAttribute(813, "type", "button");
                            __builder.AddAttribute(814, "class", "addon-toggle");
                            // When planning is included, the toggle is disabled and labelled as
                            // included. The price lines elsewhere skip included planning whatever
                            // solicitud.Planeacion holds.
                            __builder.AddAttribute(815, "disabled", planeacionIncluido);
                            __builder.AddAttribute(816, "aria-pressed", solicitud.Planeacion);
                            // The lambda flips solicitud.Planeacion directly. The re-render that
                            // follows the EventCallback recomputes the totals.
                            __builder.AddAttribute(817, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => solicitud.Planeacion = !solicitud.Planeacion));
                            __builder.AddAttribute(818, "b-9doq3ih0wk");
                            __builder.AddContent(819, planeacionIncluido ? "Incluido en tu paquete" : solicitud.Planeacion ? "✓ Agregado · quitar" : "+ Agregar Planeación");
                            __builder.CloseElement();
                            __builder.CloseElement();
                        }
                        foreach (var modulo in ModulosOpcionales)
                        {
                            // Selection is checked once per render and reused for the class,
                            // aria-pressed, the label and the click.
                            var seleccionado = solicitud.ModulosAdicionalesIds.Contains(modulo.Id);
                            __builder.OpenElement(820, "article");
                            __builder.AddAttribute(821, "class", "subscription-addon " + (seleccionado ? "is-selected" : ""));
                            __builder.AddAttribute(822, "b-9doq3ih0wk");
                            // SetKey ties the article to modulo.Id, so the diff matches
                            // complements by id when the list changes order.
                            __builder.SetKey(modulo.Id);
                            __builder.OpenElement(823, "div");
                            __builder.AddAttribute(824, "class", "addon-heading");
                            __builder.AddAttribute(825, "b-9doq3ih0wk");
                            __builder.OpenElement(826, "span");
                            __builder.AddAttribute(827, "class", "addon-icon");
                            __builder.AddAttribute(828, "aria-hidden", "true");
                            __builder.AddAttribute(829, "b-9doq3ih0wk");
                            // PRITERIA_IQ gets a fixed icon, description and bullet list; other
                            // modules show their own Descripcion.
                            __builder.AddContent(830, modulo.Clave == "PRITERIA_IQ" ? "✦" : "+");
                            __builder.CloseElement();
                            __builder.OpenElement(831, "div");
                            __builder.AddAttribute(832, "b-9doq3ih0wk");
                            __builder.AddMarkupContent(833, "<span class=\"addon-kicker\" b-9doq3ih0wk>COMPLEMENTO</span>");
                            __builder.OpenElement(834, "h4");
                            __builder.AddAttribute(835, "b-9doq3ih0wk");
                            __builder.AddContent(836, modulo.Nombre);
                            __builder.CloseElement();
                            __builder.CloseElement();
                            __builder.CloseElement();
                            __builder.AddMarkupContent(837, "\r\n                                    ");
                            __builder.OpenElement(838, "p");
                            __builder.AddAttribute(839, "b-9doq3ih0wk");
                            __builder.AddContent(840, modulo.Clave == "PRITERIA_IQ" ? "Tu gerente virtual: pregunta sobre tu negocio y recibe un análisis con los datos de tu operación." : modulo.Descripcion);
                            __builder.CloseElement();
                            if (modulo.Clave == "PRITERIA_IQ")
                            {
                                __builder.AddMarkupContent(841, "<ul b-9doq3ih0wk><li b-9doq3ih0wk>Entiende tus ventas y horarios.</li><li b-9doq3ih0wk>Recibe recomendaciones para decidir.</li></ul>");
                            }
                            __builder.OpenElement(842, "div");
                            __builder.AddAttribute(843, "class", "addon-price");
                            __builder.AddAttribute(844, "b-9doq3ih0wk");
                            __builder.OpenElement(845, "strong");
                            __builder.AddAttribute(846, "b-9doq3ih0wk");
                            __builder.AddContent(847, "$");
                            __builder.AddContent(848, modulo.PrecioMensual.ToString("N2"));
                            __builder.CloseElement();
                            __builder.AddMarkupContent(849, "<span b-9doq3ih0wk>MXN / mes</span>");
                            __builder.CloseElement();
                            __builder.AddMarkupContent(850, "\r\n                                    ");
                            __builder.OpenElement(851, "button");
                            __builder.AddAttribute(852, "type", "button");
                            __builder.AddAttribute(853, "class", "addon-toggle");
                            __builder.AddAttribute(854, "aria-pressed", seleccionado);
                            // The click passes the opposite of the rendered state, so a selected
                            // module is removed and an unselected one is added.
                            __builder.AddAttribute(855, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CambiarModulo(modulo.Id, !seleccionado)));
                            __builder.AddAttribute(856, "b-9doq3ih0wk");
                            __builder.AddContent(857, seleccionado ? "✓ Agregado · quitar" : "+ Agregar " + modulo.Nombre);
                            __builder.CloseElement();
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                        __builder.AddMarkupContent(858, "\r\n                            ");
                        // Footer note: selecting a complement only changes the summary, and the
                        // change must still be reviewed and confirmed.
                        __builder.AddMarkupContent(859, "<small class=\"addon-payment-note\" b-9doq3ih0wk>Agregar un complemento actualiza el resumen. Revisa y confirma el cambio para contratarlo; no se realiza ningún cargo al seleccionarlo.</small>");
                        __builder.CloseElement();
                    }
                }
                if (Plan is not null)
                {
                    // SucursalesAdicionales gets the plan's included branch count and the unit
                    // price. Cantidad and CantidadChanged together form a two-way binding on
                    // solicitud.SucursalesExtra.
                    __builder.OpenComponent<SucursalesAdicionales>(860);
                    __builder.AddComponentParameter(861, "Incluidas", Plan.MaxSucursales);
                    __builder.AddComponentParameter(862, "PrecioMensual", PrecioSucursalSeleccionada);
                    __builder.AddComponentParameter(863, "Cantidad", solicitud.SucursalesExtra);
                    // The inferred callback writes each new count into solicitud.SucursalesExtra
                    // and re-renders this component.
                    __builder.AddComponentParameter(864, "CantidadChanged", EventCallback.Factory.Create<int>(this, RuntimeHelpers.CreateInferredEventCallback(this, __value => solicitud.SucursalesExtra = __value, solicitud.SucursalesExtra)));
                    __builder.CloseComponent();
                }
                if (Plan is not null)
                {
                    // The breakdown lists the selection's lines for either role, ending with Total
                    // as the monthly figure.
                    __builder.OpenElement(865, "div");
                    __builder.AddAttribute(866, "class", "billing-breakdown");
                    __builder.AddAttribute(867, "b-9doq3ih0wk");
                    __builder.OpenElement(868, "strong");
                    __builder.AddAttribute(869, "b-9doq3ih0wk");
                    // Admins see a generic heading, and customers see the selected plan's name.
                    __builder.AddContent(870, EsAdministrador ? "Tu mensualidad" : "Selección: " + Plan.Nombre);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(871, "\r\n                        ");
                    __builder.OpenElement(872, "div");
                    __builder.AddAttribute(873, "class", "billing-line");
                    __builder.AddAttribute(874, "b-9doq3ih0wk");
                    __builder.OpenElement(875, "span");
                    __builder.AddAttribute(876, "b-9doq3ih0wk");
                    __builder.AddContent(877, Plan.Nombre);
                    __builder.AddMarkupContent(878, " · paquete base");
                    __builder.CloseElement();
                    __builder.OpenElement(879, "span");
                    __builder.AddAttribute(880, "b-9doq3ih0wk");
                    __builder.AddContent(881, "$");
                    __builder.AddContent(882, PrecioBaseSeleccionado.ToString("N2"));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    // These lines use the same conditions as the change summary, so both lists
                    // show the same complements and charges.
                    if (solicitud.Planeacion && ModuloEspecial("PLANEACION")?.IncluidoEnPlan != true)
                    {
                        __builder.OpenElement(883, "div");
                        __builder.AddAttribute(884, "class", "billing-line");
                        __builder.AddAttribute(885, "b-9doq3ih0wk");
                        __builder.AddMarkupContent(886, "<span b-9doq3ih0wk>Planeación</span>");
                        __builder.OpenElement(887, "span");
                        __builder.AddAttribute(888, "b-9doq3ih0wk");
                        __builder.AddContent(889, "$");
                        __builder.AddContent(890, PrecioPlaneacion.ToString("N2"));
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    if (solicitud.FacturacionElectronica && ModuloEspecial("FACTURACION")?.IncluidoEnPlan != true)
                    {
                        __builder.OpenElement(891, "div");
                        __builder.AddAttribute(892, "class", "billing-line");
                        __builder.AddAttribute(893, "b-9doq3ih0wk");
                        __builder.AddMarkupContent(894, "<span b-9doq3ih0wk>Facturación electrónica CFDI</span>");
                        __builder.OpenElement(895, "span");
                        __builder.AddAttribute(896, "b-9doq3ih0wk");
                        __builder.AddContent(897, "$");
                        __builder.AddContent(898, PrecioFacturacion.ToString("N2"));
                        __builder.AddContent(899, " / mes + timbres");
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    foreach (var item in ModulosOpcionales.Where(m => solicitud.ModulosAdicionalesIds.Contains(m.Id)))
                    {
                        __builder.OpenElement(900, "div");
                        __builder.AddAttribute(901, "class", "billing-line");
                        __builder.AddAttribute(902, "b-9doq3ih0wk");
                        __builder.OpenElement(903, "span");
                        __builder.AddAttribute(904, "b-9doq3ih0wk");
                        __builder.AddContent(905, item.Nombre);
                        __builder.CloseElement();
                        __builder.OpenElement(906, "span");
                        __builder.AddAttribute(907, "b-9doq3ih0wk");
                        __builder.AddContent(908, "$");
                        __builder.AddContent(909, item.PrecioMensual.ToString("N2"));
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    if (solicitud.SucursalesExtra > 0)
                    {
                        __builder.OpenElement(910, "div");
                        __builder.AddAttribute(911, "class", "billing-line");
                        __builder.AddAttribute(912, "b-9doq3ih0wk");
                        __builder.OpenElement(913, "span");
                        __builder.AddAttribute(914, "b-9doq3ih0wk");
                        __builder.AddContent(915, solicitud.SucursalesExtra);
                        __builder.AddContent(916, " sucursal(es) adicional(es)");
                        __builder.CloseElement();
                        __builder.OpenElement(917, "span");
                        __builder.AddAttribute(918, "b-9doq3ih0wk");
                        __builder.AddContent(919, "$");
                        // Same branch arithmetic as the summary: unit price times the extra count.
                        __builder.AddContent(920, (PrecioSucursalSeleccionada * solicitud.SucursalesExtra).ToString("N2"));
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.OpenElement(921, "div");
                    __builder.AddAttribute(922, "class", "billing-line billing-line-total");
                    __builder.AddAttribute(923, "b-9doq3ih0wk");
                    __builder.AddMarkupContent(924, "<span b-9doq3ih0wk>Total mensual</span>");
                    __builder.OpenElement(925, "strong");
                    __builder.AddAttribute(926, "b-9doq3ih0wk");
                    __builder.AddContent(927, "$");
                    // Total is printed as it is; the customer comparison below measures it against
                    // the contract fee.
                    __builder.AddContent(928, Total.ToString("N2"));
                    __builder.AddContent(929, " MXN");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    // The comparison rows are customer-only.
                    if (!EsAdministrador)
                    {
                        __builder.OpenElement(930, "div");
                        __builder.AddAttribute(931, "class", "subscription-comparison");
                        __builder.AddAttribute(932, "aria-live", "polite");
                        __builder.AddAttribute(933, "b-9doq3ih0wk");
                        __builder.OpenElement(934, "div");
                        __builder.AddAttribute(935, "b-9doq3ih0wk");
                        __builder.OpenElement(936, "span");
                        __builder.AddAttribute(937, "b-9doq3ih0wk");
                        __builder.AddMarkupContent(938, "CONTRATADO · ");
                        __builder.AddContent(939, resumen.Plan);
                        __builder.CloseElement();
                        __builder.OpenElement(940, "strong");
                        __builder.AddAttribute(941, "b-9doq3ih0wk");
                        __builder.AddContent(942, "$");
                        __builder.AddContent(943, resumen.Mensualidad.ToString("N2"));
                        __builder.AddContent(944, " MXN / mes");
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.AddMarkupContent(945, "\r\n                                ");
                        __builder.OpenElement(946, "div");
                        __builder.AddAttribute(947, "b-9doq3ih0wk");
                        __builder.AddMarkupContent(948, "<span b-9doq3ih0wk>Diferencia mensual</span>");
                        __builder.OpenElement(949, "strong");
                        __builder.AddAttribute(950, "b-9doq3ih0wk");
                        // Equal totals read Sin diferencia. Otherwise the absolute gap is shown
                        // with más or menos, so 1800 against 1500 gives $300.00 MXN más.
                        __builder.AddContent(951, Total == resumen.Mensualidad
                                                    ? "Sin diferencia"
                                                    : $"${Math.Abs(Total - resumen.Mensualidad):N2} MXN {(Total > resumen.Mensualidad ? "más" : "menos")}");
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.AddMarkupContent(952, "\r\n                                ");
                        __builder.OpenElement(953, "div");
                        __builder.AddAttribute(954, "b-9doq3ih0wk");
                        __builder.AddMarkupContent(955, "<span b-9doq3ih0wk>PAGO ÚNICO POR ACTUALIZAR</span>");
                        __builder.OpenElement(956, "strong");
                        __builder.AddAttribute(957, "b-9doq3ih0wk");
                        // PuedeActualizarAhora decides whether the text points to an exact one-off
                        // adjustment.
                        __builder.AddContent(958, PuedeActualizarAhora ? "Calcula el ajuste exacto abajo" : "Consulta las opciones de pago");
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.AddMarkupContent(959, "\r\n                            ");
                        __builder.OpenElement(960, "p");
                        __builder.AddAttribute(961, "class", "subscription-warning");
                        __builder.AddAttribute(962, "b-9doq3ih0wk");
                        // An unchanged selection gets the current-configuration note. A different
                        // selection gets the pay-the-remainder text when an immediate upgrade is
                        // possible, the pick-a-bigger-package text during a manual period, and the
                        // new-contract text otherwise.
                        __builder.AddContent(963, SeleccionDistinta
                                                ? PuedeActualizarAhora
                                                    ? "Pagas únicamente el ajuste por el tiempo restante de tu vigencia. Conservas la misma fecha de vencimiento. El nuevo paquete se activa cuando Stripe confirma el pago."
                                                    : PeriodoManualVigente ? "Selecciona un paquete de mayor mensualidad y capacidad para actualizar durante tu vigencia." : "El total mensual se confirma antes de contratar. La vigencia comienza cuando se confirma el pago."
                                                : "Esta es tu configuración actual. Elige un paquete superior para calcular el costo de actualizar.");
                        __builder.CloseElement();
                        // With electronic invoicing, a note says that stamps are billed by usage,
                        // outside the monthly total.
                        if (solicitud.FacturacionElectronica)
                        {
                            __builder.AddMarkupContent(964, "<p b-9doq3ih0wk>Los timbres CFDI se cobran aparte según consumo; no están incluidos en este total mensual.</p>");
                        }
                    }
                    __builder.OpenElement(965, "p");
                    __builder.AddAttribute(966, "b-9doq3ih0wk");
                    __builder.AddMarkupContent(967, "<strong b-9doq3ih0wk>Tipo:</strong> ");
                    // Plan type in words: RESTAURANTE, or point of sale for any other value.
                    __builder.AddContent(968, Plan.Tipo == "RESTAURANTE" ? "Restaurante" : "Punto de venta");
                    if (!string.IsNullOrWhiteSpace(Plan.Descripcion))
                    {
                        __builder.OpenElement(969, "span");
                        __builder.AddAttribute(970, "b-9doq3ih0wk");
                        __builder.AddMarkupContent(971, " · ");
                        __builder.AddContent(972, Plan.Descripcion);
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.AddMarkupContent(973, "\r\n                        ");
                    __builder.OpenElement(974, "p");
                    __builder.AddAttribute(975, "b-9doq3ih0wk");
                    // The closing line restates the plan's included branches and its cajas per
                    // branch.
                    __builder.AddContent(976, "El plan incluye ");
                    __builder.AddContent(977, Plan.MaxSucursales);
                    __builder.AddContent(978, " sucursal(es) y hasta ");
                    __builder.AddContent(979, Plan.MaxCajas);
                    __builder.AddContent(980, " caja(s) por sucursal. Los adicionales se cobran junto con el plan cada mes.");
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                else
                {
                    // With no plan selected, this prompt stands in for the breakdown.
                    __builder.AddMarkupContent(981, "<p b-9doq3ih0wk>Selecciona un plan para ver cuánto pagarás cada mes.</p>");
                }
                // Admin actions: with an active Stripe renewal the admin quotes a change for the
                // next month; otherwise the cash form shows.
                if (EsAdministrador)
                {
                    if (resumen.RenovacionStripe && resumen.Estado == "active")
                    {
                        __builder.AddMarkupContent(982, "<p class=\"billing-note\" b-9doq3ih0wk>Al cambiar el plan de esta empresa, se actualizará el importe recurrente de Stripe en la próxima mensualidad.</p>\r\n                        ");
                        __builder.OpenElement(983, "button");
                        __builder.AddAttribute(984, "class", "billing-action");
                        __builder.AddAttribute(985, "type", "button");
                        // The quote needs a selected plan, no pending change and Stripe available.
                        __builder.AddAttribute(986, "disabled", Plan is null || resumen.Ampliacion != null || !resumen.StripeDisponible);
                        __builder.AddAttribute(987, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cotizar));
                        __builder.AddAttribute(988, "b-9doq3ih0wk");
                        __builder.AddMarkupContent(989, "<svg aria-hidden=\"true\" viewBox=\"0 0 24 24\" b-9doq3ih0wk><rect x=\"2.5\" y=\"4.5\" width=\"19\" height=\"15\" rx=\"2\" b-9doq3ih0wk></rect><path d=\"M2.5 9h19M6 15h4\" b-9doq3ih0wk></path></svg>Revisar cambio para próxima mensualidad");
                        __builder.CloseElement();
                    }
                    else
                    {
                        __builder.OpenElement(990, "label");
                        __builder.AddAttribute(991, "b-9doq3ih0wk");
                        __builder.AddMarkupContent(992, "Referencia / número de recibo");
                        __builder.OpenElement(993, "input");
                        // maxlength and required are browser checks only. The values reach the
                        // component through the onchange binders into referencia and nota.
                        __builder.AddAttribute(994, "maxlength", "100");
                        __builder.AddAttribute(995, "required");
                        __builder.AddAttribute(996, "value", BindConverter.FormatValue(referencia));
                        __builder.AddAttribute(997, "onchange", EventCallback.Factory.CreateBinder<string>(this, __value => referencia = __value, referencia));
                        __builder.SetUpdatesAttributeName("value");
                        __builder.AddAttribute(998, "b-9doq3ih0wk");
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.AddMarkupContent(999, "\r\n                        ");
                        __builder.OpenElement(1000, "label");
                        __builder.AddAttribute(1001, "b-9doq3ih0wk");
                        __builder.AddContent(1002, "Nota del pago recibido");
                        __builder.OpenElement(1003, "textarea");
                        __builder.AddAttribute(1004, "maxlength", "500");
                        __builder.AddAttribute(1005, "required");
                        __builder.AddAttribute(1006, "value", BindConverter.FormatValue(nota));
                        __builder.AddAttribute(1007, "onchange", EventCallback.Factory.CreateBinder<string>(this, __value => nota = __value, nota));
                        __builder.SetUpdatesAttributeName("value");
                        __builder.AddAttribute(1008, "b-9doq3ih0wk");
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.AddMarkupContent(1009, "\r\n                        ");
                        __builder.OpenElement(1010, "button");
                        __builder.AddAttribute(1011, "class", "billing-action");
                        __builder.AddAttribute(1012, "type", "submit");
                        // The submit button stays disabled without a selected plan, without an
                        // assigned package, or while a Stripe renewal exists, which matches the
                        // notice that cash cannot be recorded alongside Stripe. A valid submit
                        // goes through the form's onsubmit to Preparar.
                        __builder.AddAttribute(1013, "disabled", Plan is null || !TienePaqueteAsignado || resumen.RenovacionStripe);
                        __builder.AddAttribute(1014, "b-9doq3ih0wk");
                        __builder.AddMarkupContent(1015, "<svg aria-hidden=\"true\" viewBox=\"0 0 24 24\" b-9doq3ih0wk><rect x=\"2.5\" y=\"5\" width=\"19\" height=\"14\" rx=\"2\" b-9doq3ih0wk></rect><circle cx=\"12\" cy=\"12\" r=\"3\" b-9doq3ih0wk></circle><path d=\"M6 8h.01M18 16h.01\" b-9doq3ih0wk></path></svg>Revisar pago en efectivo recibido");
                        __builder.CloseElement();
                    }
                }
                else if (PuedeActualizarAhora)
                {
                    __builder.OpenElement(1016, "button");
                    __builder.AddAttribute(1017, "class", "billing-action");
                    __builder.AddAttribute(1018, "type", "button");
                    // Disabled while busy, while a change is pending, or while Stripe is
                    // unavailable.
                    __builder.AddAttribute(1019, "disabled", busy || resumen.Ampliacion != null || !resumen.StripeDisponible);
                    __builder.AddAttribute(1020, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CotizarInmediata));
                    __builder.AddAttribute(1021, "b-9doq3ih0wk");
                    __builder.AddMarkupContent(1022, "Calcular cuánto pago por actualizar →");
                    __builder.CloseElement();
                    __builder.OpenElement(1023, "p");
                    __builder.AddAttribute(1024, "class", "billing-note");
                    __builder.AddAttribute(1025, "b-9doq3ih0wk");
                    // The note gives Total as the next fee, recurring or manual. For Stripe it
                    // names resumen.Hasta as the start date, which formats as empty when null.
                    __builder.AddContent(1026, resumen.RenovacionStripe
                                ? $"Después del cambio, Stripe renovará por ${Total:N2} MXN al mes a partir del {resumen.Hasta?.ToLocalTime():dd/MM/yyyy}."
                                : $"Este pago es único. Tu próxima renovación manual será de ${Total:N2} MXN; no activa cargos automáticos.");
                    __builder.CloseElement();
                }
                else if (resumen.RenovacionStripe && resumen.Estado == "active")
                {
                    // Reached under an active Stripe renewal when no immediate upgrade applies.
                    // The note says that lower or equal fees are scheduled for the next renewal.
                    __builder.AddMarkupContent(1027, "<p class=\"billing-note\" b-9doq3ih0wk>Los cambios a una mensualidad menor o igual se programan para la próxima renovación.</p>");
                    __builder.OpenElement(1028, "button");
                    __builder.AddAttribute(1029, "class", "billing-action");
                    __builder.AddAttribute(1030, "type", "button");
                    // Besides the usual checks, a renewal cancelled at period end, or a selection
                    // equal to the contract, keeps the button disabled.
                    __builder.AddAttribute(1031, "disabled", Plan is null || resumen.Ampliacion != null || !resumen.StripeDisponible || resumen.CancelarAlFinal || !SeleccionDistinta);
                    __builder.AddAttribute(1032, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cotizar));
                    __builder.AddAttribute(1033, "b-9doq3ih0wk");
                    __builder.AddMarkupContent(1034, "Revisar cambio para próxima mensualidad");
                    __builder.CloseElement();
                }
                else if (TienePaqueteAsignado && PeriodoManualVigente)
                {
                    __builder.OpenElement(1035, "p");
                    __builder.AddAttribute(1036, "class", "billing-note");
                    __builder.AddAttribute(1037, "b-9doq3ih0wk");
                    // No action is offered during a manual period. A different selection is
                    // treated as a reduction to settle at renewal, and the same selection points
                    // to the recommendation.
                    __builder.AddContent(1038, SeleccionDistinta ? "Para una reducción de paquete, contacta a PRITERIA al renovar." : "Este es tu paquete contratado. Elige la recomendación para ver cuánto cuesta actualizar.");
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(1039, "button");
                    __builder.AddAttribute(1040, "class", "billing-action");
                    __builder.AddAttribute(1041, "type", "submit");
                    // Needs a selected plan and Stripe available. Any Stripe renewal in a state
                    // other than PENDIENTE keeps the button disabled.
                    __builder.AddAttribute(1042, "disabled", Plan is null || !resumen.StripeDisponible || (resumen.RenovacionStripe && resumen.Estado != "PENDIENTE"));
                    __builder.AddAttribute(1043, "b-9doq3ih0wk");
                    __builder.AddMarkupContent(1044, "<svg aria-hidden=\"true\" viewBox=\"0 0 24 24\" b-9doq3ih0wk><rect x=\"2.5\" y=\"4.5\" width=\"19\" height=\"15\" rx=\"2\" b-9doq3ih0wk></rect><path d=\"M2.5 9h19M6 15h4\" b-9doq3ih0wk></path></svg>");
                    // PENDIENTE changes the label to continue the open payment instead of starting
                    // a new one.
                    __builder.AddContent(1045, resumen.RenovacionStripe && resumen.Estado == "PENDIENTE"
                                ? "Continuar pago pendiente con Stripe"
                                : "Continuar a pago seguro con Stripe");
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
            }
            // A change that is not immediate is shown as a plain panel after the form, for both
            // roles.
            var ampliacion = resumen.Ampliacion;
            if (ampliacion is not null && !ampliacion.Inmediata)
            {
                __builder.OpenElement(1046, "div");
                __builder.AddAttribute(1047, "class", "hint-box");
                __builder.AddAttribute(1048, "b-9doq3ih0wk");
                __builder.OpenElement(1049, "h2");
                __builder.AddAttribute(1050, "b-9doq3ih0wk");
                __builder.AddMarkupContent(1051, "Cambio de paquete · ");
                // Estado is printed raw in the heading.
                __builder.AddContent(1052, ampliacion.Estado);
                __builder.CloseElement();
                __builder.OpenElement(1053, "p");
                __builder.AddAttribute(1054, "b-9doq3ih0wk");
                __builder.AddContent(1055, ampliacion.Plan);
                __builder.AddContent(1056, ": ");
                __builder.AddContent(1057, ampliacion.Sucursales);
                __builder.AddContent(1058, " sucursal(es), ");
                __builder.AddContent(1059, ampliacion.CajasPorSucursal);
                __builder.AddContent(1060, " cajas por sucursal.");
                __builder.CloseElement();
                __builder.OpenElement(1061, "p");
                __builder.AddAttribute(1062, "b-9doq3ih0wk");
                __builder.AddContent(1063, "Mensualidad actual: ");
                __builder.OpenElement(1064, "strong");
                __builder.AddAttribute(1065, "b-9doq3ih0wk");
                __builder.AddContent(1066, "$");
                __builder.AddContent(1067, resumen.Mensualidad.ToString("N2"));
                __builder.AddContent(1068, " MXN");
                __builder.CloseElement();
                __builder.AddContent(1069, ". Nueva mensualidad: ");
                __builder.OpenElement(1070, "strong");
                __builder.AddAttribute(1071, "b-9doq3ih0wk");
                __builder.AddContent(1072, "$");
                __builder.AddContent(1073, ampliacion.Mensualidad.ToString("N2"));
                __builder.AddContent(1074, " MXN");
                __builder.CloseElement();
                __builder.AddContent(1075, ". Diferencia: ");
                __builder.OpenElement(1076, "strong");
                __builder.AddAttribute(1077, "b-9doq3ih0wk");
                // The sign comes from DiferenciaMensual and the amount from its absolute value:
                // −200 shows −$200.00, and zero shows +$0.00. The minus is the Unicode minus sign,
                // not a hyphen.
                __builder.AddContent(1078, ampliacion.DiferenciaMensual >= 0 ? "+" : "−");
                __builder.AddContent(1079, "$");
                __builder.AddContent(1080, Math.Abs(ampliacion.DiferenciaMensual).ToString("N2"));
                __builder.AddContent(1081, " MXN / mes");
                __builder.CloseElement();
                __builder.AddContent(1082, ".");
                __builder.CloseElement();
                // A change in the COTIZADA state can be programmed for the renewal date, with
                // nothing charged now.
                if (ampliacion.Estado == "COTIZADA")
                {
                    __builder.OpenElement(1083, "p");
                    __builder.AddAttribute(1084, "b-9doq3ih0wk");
                    __builder.AddMarkupContent(1085, "El cambio se aplicará al renovar el ");
                    __builder.AddContent(1086, ampliacion.Vence.ToLocalTime().ToString("dd/MM/yyyy"));
                    __builder.AddMarkupContent(1087, ". Hasta entonces conservas el paquete actual. No se cobrará nada ahora.");
                    __builder.CloseElement();
                    __builder.OpenElement(1088, "button");
                    __builder.AddAttribute(1089, "disabled", busy);
                    // Programming reuses ConfirmarCambio, the same handler as the immediate
                    // checkout, with this change's id.
                    __builder.AddAttribute(1090, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmarCambio(ampliacion.Id)));
                    __builder.AddAttribute(1091, "b-9doq3ih0wk");
                    __builder.AddMarkupContent(1092, "Programar para la próxima mensualidad");
                    __builder.CloseElement();
                }
                // PROGRAMADA only states when the new fee takes effect.
                if (ampliacion.Estado == "PROGRAMADA")
                {
                    __builder.OpenElement(1093, "p");
                    __builder.AddAttribute(1094, "b-9doq3ih0wk");
                    __builder.AddContent(1095, "Cambio programado para el ");
                    __builder.AddContent(1096, ampliacion.Vence.ToLocalTime().ToString("dd/MM/yyyy"));
                    __builder.AddMarkupContent(1097, ". Stripe cobrará la nueva mensualidad en esa fecha y el paquete se actualizará cuando confirme el pago.");
                    __builder.CloseElement();
                }
                // ENVIANDO offers to recover the scheduling by calling ConfirmarCambio again.
                if (ampliacion.Estado == "ENVIANDO")
                {
                    __builder.OpenElement(1098, "button");
                    __builder.AddAttribute(1099, "disabled", busy);
                    __builder.AddAttribute(1100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmarCambio(ampliacion.Id)));
                    __builder.AddAttribute(1101, "b-9doq3ih0wk");
                    __builder.AddMarkupContent(1102, "Recuperar programación");
                    __builder.CloseElement();
                }
                // Discarding is allowed for PREPARANDO, COTIZADA and PROGRAMADA. Only the label
                // changes for a change that is already programmed.
                if (ampliacion.Estado is "PREPARANDO" or "COTIZADA" or "PROGRAMADA")
                {
                    __builder.OpenElement(1103, "button");
                    __builder.AddAttribute(1104, "disabled", busy);
                    __builder.AddAttribute(1105, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DescartarCambio(ampliacion.Id)));
                    __builder.AddAttribute(1106, "b-9doq3ih0wk");
                    __builder.AddContent(1107, ampliacion.Estado == "PROGRAMADA" ? "Cancelar cambio programado" : "Descartar cotización");
                    __builder.CloseElement();
                }
                // The payment link opens in a new tab. noopener noreferrer keeps the new page from
                // reaching back into this one through window.opener.
                if (ampliacion.Url is not null)
                {
                    __builder.OpenElement(1108, "p");
                    __builder.AddAttribute(1109, "b-9doq3ih0wk");
                    __builder.OpenElement(1110, "a");
                    __builder.AddAttribute(1111, "href", ampliacion.Url);
                    __builder.AddAttribute(1112, "target", "_blank");
                    __builder.AddAttribute(1113, "rel", "noopener noreferrer");
                    __builder.AddAttribute(1114, "b-9doq3ih0wk");
                    __builder.AddMarkupContent(1115, "Completar pago en Stripe →");
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                // The explanation is skipped once the change is programmed, since the PROGRAMADA
                // text covers that case.
                if (ampliacion.Estado != "PROGRAMADA")
                {
                    __builder.AddMarkupContent(1116, "<p b-9doq3ih0wk>Después de programar el cambio, Stripe actualizará el precio automáticamente en la fecha indicada.</p>");
                }
                __builder.CloseElement();
            }
            // Confirmation dialog for cancelling the Stripe renewal. It needs both the flag and
            // the admin role, so a flag left true shows nothing in the customer view.
            if (confirmarCancelacion && EsAdministrador)
            {
                __builder.OpenElement(1117, "div");
                __builder.AddAttribute(1118, "class", "billing-admin-cancel-confirm");
                __builder.AddAttribute(1119, "role", "alertdialog");
                __builder.AddAttribute(1120, "aria-labelledby", "cancel-stripe-title");
                __builder.AddAttribute(1121, "aria-describedby", "cancel-stripe-description");
                __builder.AddAttribute(1122, "b-9doq3ih0wk");
                __builder.AddMarkupContent(1123, "<div b-9doq3ih0wk><h2 id=\"cancel-stripe-title\" b-9doq3ih0wk>¿Cancelar la renovación de Stripe?</h2><p id=\"cancel-stripe-description\" b-9doq3ih0wk>Se detendrán los próximos cargos al final del periodo actual. El acceso no se corta ahora y no se genera un reembolso.</p></div>\r\n                ");
                __builder.OpenElement(1124, "div");
                __builder.AddAttribute(1125, "b-9doq3ih0wk");
                __builder.OpenElement(1126, "button");
                __builder.AddAttribute(1127, "type", "button");
                __builder.AddAttribute(1128, "class", "billing-cancel-button");
                __builder.AddAttribute(1129, "disabled", busy);
                // CancelarRenovacionAdmin is called from this button and from no other place in
                // the panel.
                __builder.AddAttribute(1130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelarRenovacionAdmin));
                __builder.AddAttribute(1131, "b-9doq3ih0wk");
                __builder.AddMarkupContent(1132, "Confirmar cancelación");
                __builder.CloseElement();
                __builder.OpenElement(1133, "button");
                __builder.AddAttribute(1134, "type", "button");
                __builder.AddAttribute(1135, "class", "billing-cancel-back");
                __builder.AddAttribute(1136, "disabled", busy);
                // Volver only clears the flag, which hides the dialog without calling any handler.
                __builder.AddAttribute(1137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => confirmarCancelacion = false));
                __builder.AddAttribute(1138, "b-9doq3ih0wk");
                __builder.AddContent(1139, "Volver");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            // A non-null confirmacion becomes a review box that shows its text. The heading and
            // the button label depend on the role.
            if (confirmacion != null)
            {
                __builder.OpenElement(1140, "div");
                __builder.AddAttribute(1141, "class", "hint-box");
                __builder.AddAttribute(1142, "b-9doq3ih0wk");
                __builder.OpenElement(1143, "strong");
                __builder.AddAttribute(1144, "b-9doq3ih0wk");
                __builder.AddContent(1145, EsAdministrador ? "Confirmar efectivo recibido" : "Revisar contratación y pago en Stripe");
                __builder.CloseElement();
                __builder.AddMarkupContent(1146, "\r\n                ");
                __builder.OpenElement(1147, "p");
                __builder.AddAttribute(1148, "b-9doq3ih0wk");
                __builder.AddContent(1149, confirmacion);
                __builder.CloseElement();
                __builder.OpenElement(1150, "button");
                __builder.AddAttribute(1151, "disabled", busy);
                // Confirmar carries out the reviewed step. Volver below only clears confirmacion.
                __builder.AddAttribute(1152, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Confirmar));
                __builder.AddAttribute(1153, "b-9doq3ih0wk");
                // Customers get an action icon component before the label.
                if (!EsAdministrador)
                {
                    __builder.OpenComponent<IconoAccion>(1154);
                    __builder.AddComponentParameter(1155, "Accion", "crear");
                    __builder.CloseComponent();
                }
                __builder.AddContent(1156, EsAdministrador ? "Registrar pago y renovar un mes" : "Crear enlace de pago seguro");
                __builder.CloseElement();
                __builder.OpenElement(1157, "button");
                __builder.AddAttribute(1158, "disabled", busy);
                __builder.AddAttribute(1159, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => confirmacion = null));
                __builder.AddAttribute(1160, "b-9doq3ih0wk");
                __builder.AddContent(1161, "Volver");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            // When set, enlace is shown as a link that opens in a new tab, with a reminder to
            // refresh the state after paying.
            if (enlace != null)
            {
                __builder.OpenElement(1162, "p");
                __builder.AddAttribute(1163, "class", "hint-box");
                __builder.AddAttribute(1164, "b-9doq3ih0wk");
                __builder.OpenElement(1165, "a");
                __builder.AddAttribute(1166, "href", enlace);
                __builder.AddAttribute(1167, "target", "_blank");
                __builder.AddAttribute(1168, "rel", "noopener noreferrer");
                __builder.AddAttribute(1169, "b-9doq3ih0wk");
                __builder.AddMarkupContent(1170, "Continuar en Stripe →");
                __builder.CloseElement();
                __builder.AddMarkupContent(1171, "<br b-9doq3ih0wk>Al regresar, pulsa Actualizar estado. El acceso se habilita cuando Stripe confirma el pago.");
                __builder.CloseElement();
            }
            // The admin settings place AdministracionCobro inside a collapsed details element.
            if (EsAdministrador)
            {
                __builder.OpenElement(1172, "details");
                __builder.AddAttribute(1173, "class", "billing-admin-settings");
                __builder.AddAttribute(1174, "b-9doq3ih0wk");
                __builder.AddMarkupContent(1175, "<summary b-9doq3ih0wk>Configuración de cortesía y retrasos</summary>");
                __builder.OpenComponent<AdministracionCobro>(1176);
                // EmpresaId is nullable and is unwrapped here with .Value.
                __builder.AddComponentParameter(1177, "EmpresaId", EmpresaId.Value);
                __builder.AddComponentParameter(1178, "Resumen", resumen);
                // A new SeleccionSuscripcion is built on each render from solicitud. ToList gives
                // the child its own copy of the module ids, and TotalConfirmado carries the Total
                // computed during this render.
                __builder.AddComponentParameter(1179, "Seleccion", new SeleccionSuscripcion
                {
                    PlanId = solicitud.PlanId,
                    Planeacion = solicitud.Planeacion,
                    FacturacionElectronica = solicitud.FacturacionElectronica,
                    ModulosAdicionalesIds = solicitud.ModulosAdicionalesIds.ToList(),
                    SucursalesExtra = solicitud.SucursalesExtra,
                    TotalConfirmado = Total
                });
                // AlCambiar points at Cargar, so a change reported by the child runs Cargar on
                // this component.
                __builder.AddComponentParameter(1180, "AlCambiar", EventCallback.Factory.Create(this, Cargar));
                __builder.CloseComponent();
                __builder.CloseElement();
            }
            // Late charges appear only when there are any. The open attribute is false for admins,
            // so the table starts collapsed for them and expanded for customers.
            if (resumen.Cargos.Count > 0)
            {
                __builder.OpenElement(1181, "details");
                __builder.AddAttribute(1182, "class", "billing-admin-history");
                __builder.AddAttribute(1183, "open", !EsAdministrador);
                __builder.AddAttribute(1184, "b-9doq3ih0wk");
                __builder.OpenElement(1185, "summary");
                __builder.AddAttribute(1186, "b-9doq3ih0wk");
                __builder.AddContent(1187, "Cargos por retraso (");
                __builder.AddContent(1188, resumen.Cargos.Count);
                __builder.AddContent(1189, ")");
                __builder.CloseElement();
                if (!EsAdministrador)
                {
                    __builder.AddMarkupContent(1190, "<p b-9doq3ih0wk>Se liquidan por separado de la mensualidad. Stripe cobra la renovación con tarjeta; este enlace autoriza únicamente el recargo indicado.</p>");
                }
                __builder.OpenElement(1191, "div");
                __builder.AddAttribute(1192, "class", "table-scroll");
                __builder.AddAttribute(1193, "b-9doq3ih0wk");
                __builder.OpenElement(1194, "table");
                __builder.AddAttribute(1195, "b-9doq3ih0wk");
                __builder.AddMarkupContent(1196, "<thead b-9doq3ih0wk><tr b-9doq3ih0wk><th b-9doq3ih0wk>Vencimiento</th><th b-9doq3ih0wk>Fin de gracia</th><th b-9doq3ih0wk>Importe MXN</th><th b-9doq3ih0wk>Estado</th><th b-9doq3ih0wk>Pago</th></tr></thead>");
                __builder.OpenElement(1197, "tbody");
                __builder.AddAttribute(1198, "b-9doq3ih0wk");
                foreach (var cargo in resumen.Cargos)
                {
                    __builder.OpenElement(1199, "tr");
                    __builder.AddAttribute(1200, "b-9doq3ih0wk");
                    __builder.OpenElement(1201, "td");
                    __builder.AddAttribute(1202, "b-9doq3ih0wk");
                    // The g format prints a short date and a short time in the current culture.
                    __builder.AddContent(1203, cargo.Vencimiento.ToLocalTime().ToString("g"));
                    __builder.CloseElement();
                    __builder.OpenElement(1204, "td");
                    __builder.AddAttribute(1205, "b-9doq3ih0wk");
                    __builder.AddContent(1206, cargo.GraciaHasta.ToLocalTime().ToString("g"));
                    __builder.CloseElement();
                    __builder.OpenElement(1207, "td");
                    __builder.AddAttribute(1208, "b-9doq3ih0wk");
                    __builder.AddContent(1209, "$");
                    __builder.AddContent(1210, cargo.Monto.ToString("N2"));
                    __builder.CloseElement();
                    __builder.OpenElement(1211, "td");
                    __builder.AddAttribute(1212, "b-9doq3ih0wk");
                    __builder.AddContent(1213, cargo.Estado);
                    __builder.CloseElement();
                    __builder.OpenElement(1214, "td");
                    __builder.AddAttribute(1215, "b-9doq3ih0wk");
                    // A pending charge gets a card payment button for customers. Admins, and
                    // charges in any other state, show the method and reference instead.
                    if (cargo.Estado == "PENDIENTE" && !EsAdministrador)
                    {
                        __builder.OpenElement(1216, "button");
                        // Paying needs Stripe to be available and the panel not to be busy.
                        __builder.AddAttribute(1217, "disabled", busy || !resumen.StripeDisponible);
                        // The lambda captures this iteration's cargo, so each button pays its own
                        // charge.
                        __builder.AddAttribute(1218, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PagarRecargo(cargo.Id)));
                        __builder.AddAttribute(1219, "b-9doq3ih0wk");
                        __builder.AddContent(1220, "Pagar con tarjeta");
                        __builder.CloseElement();
                    }
                    else
                    {
                        __builder.OpenElement(1221, "span");
                        __builder.AddAttribute(1222, "b-9doq3ih0wk");
                        __builder.AddContent(1223, cargo.Metodo);
                        __builder.AddContent(1224, " ");
                        __builder.AddContent(1225, cargo.Referencia);
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            // Courtesy days are listed the same way, collapsed for admins and expanded for
            // customers.
            if (resumen.Cortesias.Count > 0)
            {
                __builder.OpenElement(1226, "details");
                __builder.AddAttribute(1227, "class", "billing-admin-history");
                __builder.AddAttribute(1228, "open", !EsAdministrador);
                __builder.AddAttribute(1229, "b-9doq3ih0wk");
                __builder.OpenElement(1230, "summary");
                __builder.AddAttribute(1231, "b-9doq3ih0wk");
                __builder.AddMarkupContent(1232, "Días de cortesía (");
                __builder.AddContent(1233, resumen.Cortesias.Count);
                __builder.AddContent(1234, ")");
                __builder.CloseElement();
                __builder.OpenElement(1235, "div");
                __builder.AddAttribute(1236, "class", "table-scroll");
                __builder.AddAttribute(1237, "b-9doq3ih0wk");
                __builder.OpenElement(1238, "table");
                __builder.AddAttribute(1239, "b-9doq3ih0wk");
                __builder.AddMarkupContent(1240, "<thead b-9doq3ih0wk><tr b-9doq3ih0wk><th b-9doq3ih0wk>Días</th><th b-9doq3ih0wk>Desde</th><th b-9doq3ih0wk>Hasta</th><th b-9doq3ih0wk>Motivo</th><th b-9doq3ih0wk>Estado</th></tr></thead>");
                __builder.OpenElement(1241, "tbody");
                __builder.AddAttribute(1242, "b-9doq3ih0wk");
                foreach (var corte in resumen.Cortesias)
                {
                    __builder.OpenElement(1243, "tr");
                    __builder.AddAttribute(1244, "b-9doq3ih0wk");
                    __builder.OpenElement(1245, "td");
                    __builder.AddAttribute(1246, "b-9doq3ih0wk");
                    __builder.AddContent(1247, corte.Dias);
                    __builder.CloseElement();
                    __builder.OpenElement(1248, "td");
                    __builder.AddAttribute(1249, "b-9doq3ih0wk");
                    __builder.AddContent(1250, corte.Desde.ToLocalTime().ToString("g"));
                    __builder.CloseElement();
                    __builder.OpenElement(1251, "td");
                    __builder.AddAttribute(1252, "b-9doq3ih0wk");
                    __builder.AddContent(1253, corte.Hasta.ToLocalTime().ToString("g"));
                    __builder.CloseElement();
                    __builder.OpenElement(1254, "td");
                    __builder.AddAttribute(1255, "b-9doq3ih0wk");
                    __builder.AddContent(1256, corte.Motivo);
                    __builder.CloseElement();
                    __builder.OpenElement(1257, "td");
                    __builder.AddAttribute(1258, "b-9doq3ih0wk");
                    __builder.AddContent(1259, corte.Estado);
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            // Static heading for the history section, anchored by the suscripcion-historial id.
            __builder.AddMarkupContent(1260, "<div id=\"suscripcion-historial\" class=\"subscription-section-heading history-heading\" b-9doq3ih0wk><span class=\"eyebrow\" b-9doq3ih0wk>03 · HISTORIAL</span><h2 b-9doq3ih0wk>Pagos y condiciones</h2><p b-9doq3ih0wk>Revisa pagos registrados, cargos, cortesías y reglas de renovación.</p></div>\r\n        ");
            __builder.OpenElement(1261, "details");
            __builder.AddAttribute(1262, "class", "billing-admin-history");
            // The payment history renders even when there are no payments, expanded for customers.
            __builder.AddAttribute(1263, "open", !EsAdministrador);
            __builder.AddAttribute(1264, "b-9doq3ih0wk");
            __builder.OpenElement(1265, "summary");
            __builder.AddAttribute(1266, "b-9doq3ih0wk");
            __builder.AddContent(1267, "Historial de pagos (");
            __builder.AddContent(1268, resumen.Pagos.Count);
            __builder.AddContent(1269, ")");
            __builder.CloseElement();
            __builder.OpenElement(1270, "div");
            __builder.AddAttribute(1271, "class", "table-scroll");
            __builder.AddAttribute(1272, "b-9doq3ih0wk");
            __builder.OpenElement(1273, "table");
            __builder.AddAttribute(1274, "b-9doq3ih0wk");
            __builder.AddMarkupContent(1275, "<thead b-9doq3ih0wk><tr b-9doq3ih0wk><th b-9doq3ih0wk>Registro</th><th b-9doq3ih0wk>Plan</th><th b-9doq3ih0wk>Método</th><th b-9doq3ih0wk>Importe MXN</th><th b-9doq3ih0wk>Periodo pagado</th><th b-9doq3ih0wk>Referencia</th></tr></thead>");
            __builder.OpenElement(1276, "tbody");
            __builder.AddAttribute(1277, "b-9doq3ih0wk");
            // One row per payment: registration time, plan, method, amount, paid period, and the
            // reference with the note beneath it.
            foreach (var pago in resumen.Pagos)
            {
                __builder.OpenElement(1278, "tr");
                __builder.AddAttribute(1279, "b-9doq3ih0wk");
                __builder.OpenElement(1280, "td");
                __builder.AddAttribute(1281, "b-9doq3ih0wk");
                __builder.AddContent(1282, pago.Fecha.ToLocalTime().ToString("g"));
                __builder.CloseElement();
                __builder.OpenElement(1283, "td");
                __builder.AddAttribute(1284, "b-9doq3ih0wk");
                __builder.AddContent(1285, pago.Plan);
                __builder.CloseElement();
                __builder.OpenElement(1286, "td");
                __builder.AddAttribute(1287, "b-9doq3ih0wk");
                __builder.AddContent(1288, pago.Metodo);
                __builder.CloseElement();
                __builder.OpenElement(1289, "td");
                __builder.AddAttribute(1290, "b-9doq3ih0wk");
                __builder.AddContent(1291, "$");
                __builder.AddContent(1292, pago.Monto.ToString("N2"));
                __builder.CloseElement();
                __builder.OpenElement(1293, "td");
                __builder.AddAttribute(1294, "b-9doq3ih0wk");
                __builder.AddContent(1295, pago.Desde.ToLocalTime().ToString("dd/MM/yyyy"));
                __builder.AddMarkupContent(1296, " — ");
                __builder.AddContent(1297, pago.Hasta.ToLocalTime().ToString("dd/MM/yyyy"));
                __builder.CloseElement();
                __builder.OpenElement(1298, "td");
                __builder.AddAttribute(1299, "b-9doq3ih0wk");
                __builder.AddContent(1300, pago.Referencia);
                __builder.AddMarkupContent(1301, "<br b-9doq3ih0wk>");
                __builder.OpenElement(1302, "small");
                __builder.AddAttribute(1303, "b-9doq3ih0wk");
                __builder.AddContent(1304, pago.Nota);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            // An empty history adds one row that spans all six columns of the header.
            if (resumen.Pagos.Count == 0)
            {
                __builder.AddMarkupContent(1305, "<tr b-9doq3ih0wk><td colspan=\"6\" b-9doq3ih0wk>Todavía no hay pagos registrados.</td></tr>");
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // The plan detail dialog renders whenever planDetalle is set. It sits outside the resumen
        // block, so it can show before a summary loads.
        if (planDetalle is not null)
        {
            __builder.OpenElement(1306, "div");
            __builder.AddAttribute(1307, "class", "plan-detail-backdrop");
            __builder.AddAttribute(1308, "role", "presentation");
            // Clicking the backdrop closes the dialog through CerrarDetalles.
            __builder.AddAttribute(1309, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CerrarDetalles));
            __builder.AddAttribute(1310, "b-9doq3ih0wk");
            __builder.OpenElement(1311, "section");
            __builder.AddAttribute(1312, "class", "plan-detail-modal");
            __builder.AddAttribute(1313, "role", "dialog");
            __builder.AddAttribute(1314, "aria-modal", "true");
            __builder.AddAttribute(1315, "aria-labelledby", "plan-detail-title");
            // Clicks inside the dialog stop here, so they do not reach the backdrop and close it.
            __builder.AddEventStopPropagationAttribute(1316, "onclick", true);
            __builder.AddAttribute(1317, "b-9doq3ih0wk");
            __builder.OpenElement(1318, "button");
            __builder.AddAttribute(1319, "type", "button");
            __builder.AddAttribute(1320, "class", "plan-detail-close");
            __builder.AddAttribute(1321, "aria-label", "Cerrar");
            __builder.AddAttribute(1322, "title", "Cerrar");
            __builder.AddAttribute(1323, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CerrarDetalles));
            __builder.AddAttribute(1324, "b-9doq3ih0wk");
            __builder.AddMarkupContent(1325, "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\" b-9doq3ih0wk><path d=\"m6 6 12 12M18 6 6 18\" b-9doq3ih0wk></path></svg>");
            __builder.CloseElement();
            __builder.AddMarkupContent(1326, "\r\n                ");
            __builder.OpenElement(1327, "span");
            __builder.AddAttribute(1328, "class", "eyebrow");
            __builder.AddAttribute(1329, "b-9doq3ih0wk");
            // Type label: RESTAURANTE, or point of sale for any other value.
            __builder.AddContent(1330, planDetalle.Tipo == "RESTAURANTE" ? "RESTAURANTE" : "PUNTO DE VENTA");
            __builder.CloseElement();
            __builder.AddMarkupContent(1331, "\r\n                ");
            __builder.OpenElement(1332, "h2");
            __builder.AddAttribute(1333, "id", "plan-detail-title");
            __builder.AddAttribute(1334, "b-9doq3ih0wk");
            __builder.AddContent(1335, planDetalle.Nombre);
            __builder.CloseElement();
            __builder.AddMarkupContent(1336, "\r\n                ");
            __builder.OpenElement(1337, "strong");
            __builder.AddAttribute(1338, "class", "plan-detail-price");
            __builder.AddAttribute(1339, "b-9doq3ih0wk");
            // PrecioPlan is rendered for planDetalle twice: in the heading price and again in the
            // selection line below.
            __builder.OpenComponent<PrecioPlan>(1340);
            __builder.AddComponentParameter(1341, "Plan", planDetalle);
            __builder.CloseComponent();
            __builder.AddContent(1342, " ");
            __builder.AddMarkupContent(1343, "<small b-9doq3ih0wk>MXN / mes</small>");
            __builder.CloseElement();
            if (!string.IsNullOrWhiteSpace(planDetalle.Descripcion))
            {
                __builder.OpenElement(1344, "p");
                __builder.AddAttribute(1345, "b-9doq3ih0wk");
                __builder.AddContent(1346, planDetalle.Descripcion);
                __builder.CloseElement();
            }
            __builder.OpenElement(1347, "div");
            __builder.AddAttribute(1348, "class", "plan-detail-capacity");
            __builder.AddAttribute(1349, "b-9doq3ih0wk");
            __builder.OpenElement(1350, "span");
            __builder.AddAttribute(1351, "b-9doq3ih0wk");
            __builder.AddContent(1352, planDetalle.MaxSucursales);
            __builder.AddContent(1353, " sucursal(es)");
            __builder.CloseElement();
            __builder.OpenElement(1354, "span");
            __builder.AddAttribute(1355, "b-9doq3ih0wk");
            __builder.AddContent(1356, planDetalle.MaxCajas);
            __builder.AddContent(1357, " caja(s) por sucursal");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(1358, "\r\n                ");
            __builder.AddMarkupContent(1359, "<h3 b-9doq3ih0wk>Incluye</h3>");
            // Included modules become a list with check marks; an empty list gets a notice
            // instead.
            if (planDetalle.ModulosIncluidos.Any())
            {
                __builder.OpenElement(1360, "ul");
                __builder.AddAttribute(1361, "b-9doq3ih0wk");
                foreach (var modulo in planDetalle.ModulosIncluidos)
                {
                    __builder.OpenElement(1362, "li");
                    __builder.AddAttribute(1363, "b-9doq3ih0wk");
                    __builder.AddMarkupContent(1364, "✓ ");
                    __builder.AddContent(1365, modulo.Nombre);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            else
            {
                __builder.AddMarkupContent(1366, "<p b-9doq3ih0wk>No hay módulos adicionales publicados para este plan.</p>");
            }
            // The selection box prices this plan with the customer's current choices for planning,
            // invoicing and extra branches.
            __builder.OpenElement(1367, "div");
            __builder.AddAttribute(1368, "class", "plan-detail-selection");
            __builder.AddAttribute(1369, "b-9doq3ih0wk");
            __builder.AddMarkupContent(1370, "<h3 b-9doq3ih0wk>Selección</h3>\r\n                    ");
            __builder.OpenElement(1371, "div");
            __builder.AddAttribute(1372, "b-9doq3ih0wk");
            __builder.OpenElement(1373, "span");
            __builder.AddAttribute(1374, "b-9doq3ih0wk");
            __builder.AddContent(1375, planDetalle.Nombre);
            __builder.AddMarkupContent(1376, " · paquete base");
            __builder.CloseElement();
            __builder.OpenElement(1377, "strong");
            __builder.AddAttribute(1378, "b-9doq3ih0wk");
            __builder.OpenComponent<PrecioPlan>(1379);
            __builder.AddComponentParameter(1380, "Plan", planDetalle);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
            // These lines use the same included checks as the summary, but the optional
            // complements chosen in solicitud are not listed here.
            if (solicitud.Planeacion && ModuloEspecial("PLANEACION")?.IncluidoEnPlan != true)
            {
                __builder.OpenElement(1381, "div");
                __builder.AddAttribute(1382, "b-9doq3ih0wk");
                __builder.AddMarkupContent(1383, "<span b-9doq3ih0wk>Planeación</span>");
                __builder.OpenElement(1384, "strong");
                __builder.AddAttribute(1385, "b-9doq3ih0wk");
                __builder.AddContent(1386, "$");
                __builder.AddContent(1387, PrecioPlaneacion.ToString("N2"));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            if (solicitud.FacturacionElectronica && ModuloEspecial("FACTURACION")?.IncluidoEnPlan != true)
            {
                __builder.OpenElement(1388, "div");
                __builder.AddAttribute(1389, "b-9doq3ih0wk");
                __builder.AddMarkupContent(1390, "<span b-9doq3ih0wk>Facturación electrónica CFDI</span>");
                __builder.OpenElement(1391, "strong");
                __builder.AddAttribute(1392, "b-9doq3ih0wk");
                __builder.AddContent(1393, "$");
                __builder.AddContent(1394, PrecioFacturacion.ToString("N2"));
                __builder.AddContent(1395, " / mes + timbres");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            if (solicitud.SucursalesExtra > 0)
            {
                __builder.OpenElement(1396, "div");
                __builder.AddAttribute(1397, "b-9doq3ih0wk");
                __builder.OpenElement(1398, "span");
                __builder.AddAttribute(1399, "b-9doq3ih0wk");
                __builder.AddContent(1400, solicitud.SucursalesExtra);
                __builder.AddContent(1401, " sucursal(es) adicional(es)");
                __builder.CloseElement();
                __builder.OpenElement(1402, "strong");
                __builder.AddAttribute(1403, "b-9doq3ih0wk");
                __builder.AddContent(1404, "$");
                // Extra branches use planDetalle.PrecioSucursal, the unit price of the plan on
                // show, so 3 extra branches at 120 give 360.00.
                __builder.AddContent(1405, (planDetalle.PrecioSucursal * solicitud.SucursalesExtra).ToString("N2"));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.OpenElement(1406, "div");
            __builder.AddAttribute(1407, "class", "plan-detail-total");
            __builder.AddAttribute(1408, "b-9doq3ih0wk");
            __builder.AddMarkupContent(1409, "<span b-9doq3ih0wk>Total mensual</span>");
            __builder.OpenElement(1410, "strong");
            __builder.AddAttribute(1411, "b-9doq3ih0wk");
            __builder.AddContent(1412, "$");
            // The selected plan keeps its own total; another plan's total adds up the lines shown.
            __builder.AddContent(1413, (planDetalle.Id == solicitud.PlanId ? Total : SumaMensual(planDetalle.PrecioVigente, planDetalle.PrecioSucursal)).ToString("N2"));
            __builder.AddContent(1414, " MXN");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(1415, "\r\n                ");
            __builder.OpenElement(1416, "div");
            __builder.AddAttribute(1417, "class", "plan-detail-actions");
            __builder.AddAttribute(1418, "b-9doq3ih0wk");
            __builder.OpenElement(1419, "button");
            __builder.AddAttribute(1420, "type", "button");
            __builder.AddAttribute(1421, "class", "plan-detail-select");
            // ElegirDesdeDetalles takes no argument; the plan on show is held in planDetalle.
            __builder.AddAttribute(1422, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ElegirDesdeDetalles));
            __builder.AddAttribute(1423, "b-9doq3ih0wk");
            __builder.AddContent(1424, "Elegir este plan");
            __builder.CloseElement();
            __builder.OpenElement(1425, "button");
            __builder.AddAttribute(1426, "type", "button");
            __builder.AddAttribute(1427, "class", "plan-detail-cancel");
            // Cerrar and the corner button both call CerrarDetalles, the same handler as a click
            // on the backdrop.
            __builder.AddAttribute(1428, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CerrarDetalles));
            __builder.AddAttribute(1429, "b-9doq3ih0wk");
            __builder.AddContent(1430, "Cerrar");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // Closes the root section opened at the top; the style block follows as a sibling.
        __builder.CloseElement();
        __builder.AddMarkupContent(1431, "\r\n\r\n");
        // A later rule overrides an earlier one of equal weight, and several rules are defined
        // more than once. The customer plan grid is set to two columns with !important, which the
        // later three-column rule without !important cannot override, while below 600px an
        // !important rule drops it to one column.
        __builder.AddMarkupContent(1432, @"<style b-9doq3ih0wk>
.billing-customer .change-summary-line{align-items:flex-start}.billing-customer .change-summary-line>span{min-width:0}.billing-customer .change-summary-line>strong{flex-shrink:0}.billing-customer .change-summary-total{margin-top:8px;padding-top:14px;border-top:1px solid #d8e3e9;font-weight:700}.billing-customer .change-summary-total strong{color:#087568}.billing-customer .subscription-change-summary .hint-box small{display:block;margin-top:5px;line-height:1.5}
.subscription-tabs .subscription-tab{font:inherit;text-align:left;cursor:pointer}
.billing-panel [hidden]{display:none!important}.subscription-tab:not(.active){background:#075f88;color:#fff}.subscription-tab:not(.active) strong{color:#fff}.subscription-tab:not(.active) small{color:#b9d4df}.subscription-tab:not(.active) span{background:#e5eef1;color:#52717d}
.subscription-current-banner{display:grid;grid-template-columns:auto auto minmax(180px,1fr) auto;align-items:center;gap:18px;margin:22px 0 28px;padding:18px 24px;border:1px solid #d6e7dc;border-radius:14px;background:linear-gradient(105deg,#f4fbf6,#fff)}.subscription-banner-status{padding:9px 16px;border-radius:22px;background:#e5f6df;color:#278326;font-weight:750}.subscription-banner-icon{display:grid;place-items:center;width:42px;height:42px;border-radius:50%;background:#e5f0f2;color:#075477;font-size:23px;font-weight:900}.subscription-banner-plan,.subscription-banner-price{display:grid;gap:4px}.subscription-banner-plan strong{font-size:18px;color:#123e58}.subscription-banner-plan small,.subscription-banner-price small{color:#6b7f8b}.subscription-banner-price{text-align:right}.subscription-banner-price strong{font-size:21px;color:#123e58}.subscription-banner-price strong small{font-size:13px}.billing-customer .subscription-journey{display:block;margin:0}.billing-customer .subscription-journey .subscription-current{display:none}.billing-customer .subscription-recommendation{display:none}.billing-customer .subscription-section-heading:first-of-type{display:none}.billing-customer .subscription-family{background:#fff;border-color:#dce7ed;box-shadow:0 3px 12px #173e5210}.billing-customer .subscription-family-title{margin-bottom:8px}.billing-customer .subscription-catalog>summary{font-size:15px;background:#f7fafc;border-color:#d4e2e8}.billing-customer .subscription-plan{min-height:250px;box-shadow:0 4px 12px #173e5210!important}.billing-customer .subscription-plan.selected{box-shadow:0 0 0 2px #087fc0,0 8px 18px #087fc01f!important}.billing-customer .billing-breakdown{margin-top:12px;background:#fff;border-color:#cfe0e7;box-shadow:0 3px 12px #173e5210}.billing-customer .billing-line-total strong{color:#087f3a;font-size:22px}.billing-customer .subscription-comparison{background:#f7fafc;padding:16px;border-radius:10px}.billing-customer .billing-action{min-height:48px;font-size:15px}@media(max-width:800px){.subscription-current-banner{grid-template-columns:auto auto 1fr}.subscription-banner-price{grid-column:3;text-align:left}}@media(max-width:550px){.subscription-current-banner{grid-template-columns:auto 1fr;gap:12px;padding:15px}.subscription-banner-status{grid-column:1/-1}.subscription-banner-price{grid-column:2}.subscription-banner-plan strong{font-size:16px}}
.billing-customer .subscription-plan-grid{grid-template-columns:repeat(auto-fit,minmax(245px,1fr))!important}
@media(min-width:1000px){.billing-customer .subscription-change-summary{position:sticky;top:20px;float:right;transform:none;margin-top:-520px;margin-right:0;z-index:2}.billing-customer form{padding-right:390px}}
.billing-customer .subscription-plan-grid{display:grid!important;grid-template-columns:repeat(2,minmax(0,1fr))!important;width:100%}
@media(min-width:1000px){.billing-customer .subscription-change-summary{margin-top:-900px}}
@media(max-width:600px){.billing-customer .subscription-plan-grid{grid-template-columns:1fr!important}}
@media(min-width:1000px){.billing-customer .subscription-change-summary{float:right;position:sticky;top:20px;transform:none;margin:0 0 24px 24px}.billing-customer form{padding-right:0}}
.billing-customer{color:#163f55}.billing-customer .page-intro{align-items:flex-start;margin-bottom:18px}.billing-customer .page-intro h1{letter-spacing:-1.2px}.billing-customer .subscription-current-banner{min-height:78px;box-shadow:0 4px 16px #163f5510}.billing-banner-status{white-space:nowrap}.billing-customer .subscription-change-summary{border-color:#d5e3ea;box-shadow:0 8px 24px #163f5514}.subscription-change-summary h2{letter-spacing:-.35px}.change-summary-line{border-bottom:1px solid #edf1f3}.change-summary-saving{border:1px solid #d5edcd}.billing-customer .plan-switch-row{margin:28px 0 20px}.billing-customer .plan-type-switch,.billing-customer .plan-period-switch{box-shadow:0 2px 7px #163f5508}.billing-customer .subscription-family-title{padding:0 2px 12px}.billing-customer .subscription-family-title h3{font-size:18px;letter-spacing:-.2px}.billing-customer .subscription-plan{position:relative;min-height:264px;justify-content:flex-start;transition:transform .16s ease,box-shadow .16s ease,border-color .16s ease}.billing-customer .subscription-plan:hover{transform:translateY(-2px);box-shadow:0 8px 18px #163f5518!important}.billing-customer .subscription-plan.selected{border-color:#087fba!important;background:linear-gradient(145deg,#f3fbff,#f0faf4)!important}.billing-customer .subscription-plan-top strong{line-height:1.25}.billing-customer .subscription-price{margin:5px 0 2px;color:#123e58;font-weight:800}.billing-customer .subscription-plan-capacity{min-height:34px;line-height:1.45!important}.billing-customer .plan-more{margin-top:4px}.billing-customer .subscription-choice{margin-top:auto;color:#237035}.billing-customer .subscription-plan.selected .subscription-choice{color:#167337}.billing-customer .form-grid label{color:#315c6d}.billing-customer .form-grid input[type=number]{max-width:100%;border-color:#cadde5}.billing-customer .billing-option{border-color:#dce8ec;background:#fbfdfe}.billing-customer .billing-action{border-radius:9px;box-shadow:0 4px 10px #075f9820}.billing-customer .hint-box{border-radius:10px}.billing-customer .subscription-notifications{margin-bottom:20px}.billing-customer .subscription-notifications .hint-box{font-size:13px;line-height:1.5}
.subscription-header-actions{display:flex;align-items:center;gap:22px}.subscription-history-link{border:0!important;background:transparent!important;color:#075f98!important;padding:8px!important;box-shadow:none!important;font-size:15px}.subscription-history-link:hover{text-decoration:underline}.plan-switch-row{display:flex;justify-content:space-between;align-items:center;gap:18px;margin:20px 0 24px}.plan-type-switch,.plan-period-switch{display:flex;align-items:center;padding:3px;border:1px solid #d4e0e8;border-radius:25px;background:#f8fafb}.plan-type-switch button,.plan-period-switch button{min-width:145px;border:0!important;border-radius:20px;background:transparent!important;color:#657b8a!important;padding:10px 22px;box-shadow:none!important}.plan-type-switch button.selected,.plan-period-switch button.selected{background:#08709e!important;color:#fff!important}.plan-period-switch button{min-width:100px}.billing-customer .subscription-catalog{margin:0}.billing-customer .subscription-catalog>summary{display:none}.billing-customer .subscription-family-title .eyebrow{display:block}.billing-customer .subscription-family-title h3{font-size:16px}.billing-customer .subscription-family-title p{font-size:12px}.billing-customer .subscription-plan-grid{grid-template-columns:repeat(3,minmax(0,1fr))}.billing-customer .subscription-family{padding:0;border:0;box-shadow:none;background:transparent}.billing-customer .subscription-plan{min-height:270px}.billing-customer .billing-breakdown{max-width:100%}@media(min-width:1000px){.billing-customer form .form-grid{display:grid;grid-template-columns:minmax(0,1fr) minmax(290px,360px);align-items:start;column-gap:22px}.billing-customer form .subscription-catalog{grid-column:1}.billing-customer form .billing-included-modules,.billing-customer form .billing-modules,.billing-customer form .billing-breakdown,.billing-customer form>.billing-option,.billing-customer form>.billing-note{grid-column:1}.billing-customer form .billing-breakdown{grid-column:2;grid-row:2 / span 5;position:sticky;top:20px}.billing-customer form .billing-action{grid-column:2;grid-row:7}.billing-customer form .billing-payment-method{grid-column:1/-1}}@media(max-width:900px){.plan-switch-row{flex-wrap:wrap}.billing-customer .subscription-plan-grid{grid-template-columns:repeat(2,minmax(0,1fr))}}@media(max-width:600px){.subscription-header-actions{align-items:flex-start;flex-direction:column;gap:4px}.plan-switch-row{align-items:stretch;flex-direction:column}.plan-type-switch,.plan-period-switch{justify-content:stretch}.plan-type-switch button,.plan-period-switch button{flex:1;min-width:0;padding:9px 10px}.billing-customer .subscription-plan-grid{grid-template-columns:1fr}}
.subscription-notifications{display:grid;gap:10px;margin:0 0 18px}.subscription-notifications .hint-box{margin:0}.subscription-notifications .notification-warning{border-left-color:#d99b2b;background:#fff8e9}.subscription-notifications .notification-info{border-left-color:#75bd27;background:#f2f9ed}
.billing-customer .billing-payment-method{display:none}
.plan-more{display:inline-flex;align-items:center;justify-content:center;color:#075f98;font-size:12px;font-weight:750;text-decoration:underline;cursor:pointer}.plan-more:hover{color:#043d62}.plan-detail-backdrop{position:fixed;inset:0;z-index:30;display:grid;place-items:center;padding:20px;background:#082b3b88}.plan-detail-modal{position:relative;width:min(520px,100%);max-height:min(680px,90vh);overflow:auto;padding:30px;border:1px solid #d7e5eb;border-radius:18px;background:#fff;box-shadow:0 24px 70px #062b3b45}.plan-detail-close{position:absolute;top:12px;right:14px;width:34px!important;height:34px!important;padding:0!important;border:0!important;border-radius:50%!important;background:#edf4f7!important;color:#315b6c!important;font-size:24px!important;line-height:1!important;box-shadow:none!important}.plan-detail-modal h2{margin:8px 0 6px;color:#123e58;font-size:28px}.plan-detail-price{display:block;margin-bottom:14px;color:#087f3a;font-size:26px}.plan-detail-price small{font-size:12px;font-weight:500;color:#617782}.plan-detail-modal p{color:#627783;line-height:1.6}.plan-detail-capacity{display:flex;flex-wrap:wrap;gap:8px;margin:18px 0}.plan-detail-capacity span{padding:8px 11px;border-radius:8px;background:#eef6f8;color:#24586d;font-size:13px;font-weight:650}.plan-detail-modal h3{margin:22px 0 10px;color:#173f52}.plan-detail-modal ul{display:grid;gap:9px;margin:0;padding:0;list-style:none;color:#386b30}.plan-detail-select{width:100%;margin-top:24px;padding:12px 16px!important;border-radius:9px!important;background:#075f88!important;color:#fff!important}
.billing-customer .billing-breakdown{display:none}.plan-detail-selection{margin-top:22px;padding:16px;border:1px solid #d8e5df;border-radius:12px;background:#f7fbf8}.plan-detail-selection h3{margin:0 0 10px}.plan-detail-selection>div{display:flex;justify-content:space-between;gap:15px;padding:9px 0;border-bottom:1px solid #dce8e1;color:#4f6873;font-size:13px}.plan-detail-selection>div:last-child{border-bottom:0}.plan-detail-selection strong{color:#173f52;white-space:nowrap}.plan-detail-selection .plan-detail-total{margin-top:5px;padding-top:13px;font-size:15px}.plan-detail-selection .plan-detail-total strong{color:#087f3a;font-size:20px}.plan-detail-actions{display:flex;gap:10px}.plan-detail-actions .plan-detail-select{flex:1}.plan-detail-cancel{flex:0 0 auto;margin-top:24px;padding:12px 16px!important;border:1px solid #cbdde4!important;border-radius:9px!important;background:#fff!important;color:#315b6c!important}
.subscription-change-summary{width:min(100%,360px);margin:24px 0 0 auto;padding:22px 20px;border:1px solid #d8e3e9;border-radius:14px;background:#fff;box-shadow:0 5px 18px #123b5210}.subscription-change-summary h2{margin:0 0 18px;color:#123e58;font-size:18px}.change-summary-line{display:flex;justify-content:space-between;gap:18px;padding:9px 0;color:#718391;font-size:13px}.change-summary-line strong{color:#123e58;text-align:right}.change-summary-saving{display:flex;gap:10px;margin:12px 0;padding:12px;border-radius:9px;background:#eefbe9;color:#26812b}.change-summary-date{display:flex;gap:10px;margin:14px 0;color:#075f88}.change-summary-date span{display:grid;gap:3px}.change-summary-date strong{font-size:13px;color:#123e58}.change-summary-date small{color:#718391}.change-summary-action{width:100%;padding:12px 16px!important;border-radius:9px!important;background:#08709e!important;color:#fff!important;font-weight:750}.change-summary-action:disabled{opacity:.5;cursor:not-allowed}.subscription-change-summary p,.subscription-change-summary>small{display:block;margin:12px 0 0;color:#718391;font-size:11px;line-height:1.5}@media(min-width:1000px){.subscription-change-summary{position:absolute;right:24px;margin-top:0}.billing-customer form{padding-right:390px;position:relative}.billing-customer form+.subscription-change-summary{top:0;transform:translateY(-100%);margin-top:-18px}}
.subscription-payment-guide{display:grid;grid-template-columns:repeat(3,1fr);gap:12px;margin:16px 0 22px;padding:14px;border:1px solid #d5e4e8;border-radius:14px;background:#f7fafb}.subscription-payment-step{display:flex;align-items:flex-start;gap:10px}.subscription-payment-step>b{display:grid;place-items:center;flex:0 0 28px;height:28px;border-radius:50%;background:#075477;color:#fff;font-size:13px}.subscription-payment-step span{display:grid;gap:3px}.subscription-payment-step strong{font-size:13px;color:#173f52}.subscription-payment-step small{font-size:11px;line-height:1.45;color:#617782}.subscription-catalog summary{display:flex;align-items:center;gap:8px}.subscription-catalog summary span{color:#075477;font-size:11px;letter-spacing:.08em}@media(max-width:700px){.subscription-payment-guide{grid-template-columns:1fr}}
.subscription-family-title{display:flex;align-items:center;gap:12px}.plan-family-icon,.plan-card-icon{display:grid;place-items:center;font-weight:900}.plan-family-icon{flex:0 0 42px;height:42px;border-radius:12px;font-size:23px}.plan-family-pos .plan-family-icon,.plan-family-pos .plan-card-icon{background:#e3f0f8;color:#09618b}.plan-family-restaurant .plan-family-icon,.plan-family-restaurant .plan-card-icon{background:#f8ead8;color:#a85b1c}.subscription-family-title h3{margin:2px 0;font-size:19px}.subscription-family-title p{margin:0 0 14px}.subscription-plan-grid{grid-template-columns:repeat(auto-fit,minmax(190px,1fr));gap:10px}.billing-customer .form-grid .subscription-plan{gap:8px;padding:13px;border-radius:12px}.subscription-plan-top{align-items:center}.subscription-plan-top .plan-card-icon{width:30px;height:30px;border-radius:9px;font-size:16px}.subscription-plan-top strong{flex:1;font-size:14px}.subscription-price{font-size:21px}.subscription-plan-capacity{font-size:12px!important;font-weight:650;color:#315c6a}.subscription-description,.subscription-plan-modules{font-size:11px!important;line-height:1.35!important}.subscription-choice{padding-top:8px;font-size:12px}.subscription-family{padding:17px}.subscription-catalog{gap:14px}@media(max-width:700px){.subscription-plan-grid{grid-template-columns:1fr 1fr}}@media(max-width:500px){.subscription-plan-grid{grid-template-columns:1fr}}
.subscription-tabs{display:grid;grid-template-columns:repeat(3,1fr);gap:10px;margin:24px 0 30px;padding:8px;border:1px solid #d9e5e8;border-radius:16px;background:#f4f7f8;position:sticky;top:12px;z-index:4;box-shadow:0 6px 18px #123b5210}.subscription-tab{display:grid;grid-template-columns:auto 1fr;column-gap:10px;align-items:center;padding:13px 16px;border:1px solid transparent;border-radius:11px;color:#55707c;text-decoration:none;transition:.18s ease}.subscription-tab span{grid-row:span 2;display:grid;place-items:center;width:30px;height:30px;border-radius:50%;background:#e1eaed;color:#52717d;font-size:11px;font-weight:800}.subscription-tab strong{font-size:14px;color:#214d60}.subscription-tab small{font-size:11px;color:#6c818a}.subscription-tab:hover,.subscription-tab.active{border-color:#bdd5dc;background:#fff;box-shadow:0 3px 10px #123b5212}.subscription-tab.active span{background:#075477;color:#fff}.subscription-section-heading{scroll-margin-top:100px;margin:12px 0 4px}.subscription-section-heading h2{margin:5px 0 3px;color:#173e52;font-size:24px;letter-spacing:-.3px}.subscription-section-heading p{margin:0;color:#657984;font-size:13px;line-height:1.5}.subscription-section-heading.history-heading{margin-top:38px;padding-top:28px;border-top:1px solid #dce6e9}@media(max-width:700px){.subscription-tabs{grid-template-columns:1fr;position:static;margin-bottom:22px}.subscription-tab{padding:11px 13px}.subscription-section-heading h2{font-size:21px}}
.billing-included-modules,.billing-modules{display:grid;gap:10px;padding:16px;border:1px solid #dbe7e8;border-radius:12px;background:#f7faf9}.billing-included-modules h3,.billing-modules h3{margin:0;color:#123b52;font-size:16px}.billing-included-modules>div{display:flex;flex-wrap:wrap;gap:8px}.billing-included-modules span{padding:7px 11px;border-radius:20px;background:#eaf4e5;color:#355d24;font-size:13px;font-weight:650}.billing-modules>p{margin:0;color:#607582;font-size:13px}.billing-modules .billing-option{display:grid;grid-template-columns:auto minmax(0,1fr) auto;align-items:center;gap:12px;margin:0;padding:12px;border:1px solid #dfe8eb;border-radius:9px;background:#fff}.billing-modules .billing-option>span{display:grid;gap:3px}.billing-modules .billing-option small{color:#607582;font-weight:400}.billing-modules .billing-option>b{color:#075477;white-space:nowrap}.included-module{color:#376323;font-weight:650}
.billing-admin-cancel,.billing-admin-cancel-confirm{display:flex;align-items:center;justify-content:space-between;gap:18px;margin:16px 0;padding:17px 19px;border:1px solid #d8e6e8;border-radius:12px;background:#f6f9fa}.billing-admin-cancel strong,.billing-admin-cancel-confirm h2{color:#183e52}.billing-admin-cancel p,.billing-admin-cancel-confirm p{margin:5px 0 0;color:#627783;line-height:1.5}.billing-admin-cancel-confirm{border-color:#edc8bd;background:#fff8f5}.billing-admin-cancel-confirm>div:last-child{display:flex;flex-wrap:wrap;gap:9px;flex:0 0 auto}.billing-admin-cancel-confirm h2{margin:0;font-size:19px}.billing-cancel-button,.billing-cancel-back{min-height:42px;padding:9px 14px;border:1px solid #b94839;border-radius:9px;background:#b94839;color:#fff;font-weight:700;cursor:pointer}.billing-cancel-button:hover:not(:disabled){background:#94382d;color:#fff}.billing-cancel-back{border-color:#d8e3e6;background:#fff;color:#285064}.billing-cancel-back:hover:not(:disabled){background:#edf3f5;color:#173e52}.billing-cancel-button:disabled,.billing-cancel-back:disabled{opacity:.6;cursor:wait}
.billing-admin .kpis{margin:18px 0 14px}.billing-admin .billing-state{margin:14px 0;padding:16px 20px}.billing-admin .billing-state p{margin:.35rem 0 0}.billing-admin .billing-next-step{display:flex;align-items:flex-start;gap:16px;margin:22px 0;padding:22px 24px;border:1px solid #cfe4d8;border-left:4px solid #79bd27;border-radius:14px;background:linear-gradient(110deg,#f2f8ef,#f8fbfa)}.billing-next-step-number{display:grid;place-items:center;flex:0 0 38px;height:38px;border-radius:50%;background:#e2f0d7;color:#36711d;font-size:17px;font-weight:800}.billing-next-step h2{margin:2px 0 6px;color:#123b52;font-size:20px}.billing-next-step p{max-width:720px;margin:0 0 12px;color:#5f7480}.billing-next-step-link{display:inline-flex;align-items:center;gap:8px;padding:10px 14px;border-radius:9px;background:#075477;color:#fff;font-weight:700;text-decoration:none}.billing-next-step-link:hover{background:#063d59;color:#fff}.billing-policy-details,.billing-admin-settings,.billing-admin-history{margin:14px 0;padding:13px 16px;border:1px solid #dce7e9;border-radius:11px;background:#f8faf9}.billing-policy-details summary,.billing-admin-settings summary,.billing-admin-history summary{color:#315b6c;font-weight:700;cursor:pointer}.billing-policy-details p,.billing-admin-history>p{margin:10px 0 2px;color:#627783}.billing-admin-settings[open],.billing-admin-history[open]{background:#fff}.billing-admin-settings>*:not(summary){margin-top:14px}.billing-admin-history .table-scroll{margin-top:12px}
@media(max-width:650px){.billing-modules .billing-option{grid-template-columns:auto minmax(0,1fr)}.billing-modules .billing-option>b{grid-column:2}}
</style>");
    }
}
