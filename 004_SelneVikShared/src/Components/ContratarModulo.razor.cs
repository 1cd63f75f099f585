/*
 * Shows a locked-module screen whose content comes from four private fields (oferta, cargando,
 * contratado, error), which Cargar refills each time parameters are set. BuildRenderTree either
 * hands those fields and callbacks to a child IQ component or builds a card whose message branch
 * depends on the same fields and on LicenciaVencida. Purchase and subscription buttons both end in
 * Abrir, which prefers the parent's AbrirContratacion callback and navigates only when none is
 * bound. The verify button only forwards to the parent's Revalidar callback, so rechecking access
 * is left to the parent.
 */
using System.Net.Http.Json;
using SelneVik.Contracts.Facturacion;
using SelneVik.Shared.Clients;
using SelneVik.Shared.Dto;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SelneVik.Shared.Components;

/// <summary>
/// Shown when the business lacks a module. For PRITERIA_IQ with a valid licence it delegates to
/// PriteriaIqContratacion. Otherwise it renders its own offer card, and Cargar fills the price and
/// contract state.
/// </summary>
public class ContratarModulo : ComponentBase
    {
        /// <summary>
        /// Only this check ignores case; the catalog and capability lookups in Cargar compare Clave
        /// exactly.
        /// </summary>
        private bool EsIq => string.Equals(Clave, "PRITERIA_IQ", StringComparison.OrdinalIgnoreCase);

        [Parameter] public string? Clave { get; set; }
        [Parameter] public string Nombre { get; set; } = "este módulo";
        [Parameter] public string? Mensaje { get; set; }
        [Parameter] public bool LicenciaVencida { get; set; }
        /// <summary>
        /// Used by the verify button and passed to the IQ child; invoking an EventCallback with no
        /// delegate bound does nothing.
        /// </summary>
        [Parameter] public EventCallback Revalidar { get; set; }
        /// <summary>
        /// Receives the route built by Abrir; when bound, the parent decides how to open it instead
        /// of this component navigating.
        /// </summary>
        [Parameter] public EventCallback<string> AbrirContratacion { get; set; }
        [Inject] private NavigationManager Navigation { get; set; } = default!;
        [Inject] private PosApiClient Api { get; set; } = default!;

        /// <summary>
        /// Catalog entry for Clave under the current plan; stays null when the licence is expired,
        /// Clave is blank, the subscription has no plan id, the catalog has no match, or loading
        /// failed.
        /// </summary>
        private ModuloContratableInfo? oferta;
        private bool cargando;
        /// <summary>
        /// Set when the module already belongs to the contract through the plan, a business add-on,
        /// or one of the two subscription flags checked in Cargar.
        /// </summary>
        private bool contratado;
        /// <summary>
        /// Non-null only after Cargar catches an exception; it switches the card to the retry
        /// branch.
        /// </summary>
        private string? error;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The price must be strictly positive as well as published, so an offer priced at 0
            // counts as unpublished: no buy button, and 'Ver mi suscripción' is shown instead.
            bool ofertaPublicada = oferta is { DisponibleVentaOnline: true, PrecioMensual: > 0 };

            // An expired licence skips the IQ screen even for PRITERIA_IQ and falls through to the
            // generic renewal card.
            if (EsIq && !LicenciaVencida)
            {
                // Each sequence number is used at one call site only, so the render-tree diff can
                // tell the IQ branch (0–9) from the card (10 onward).
                builder.OpenComponent<PriteriaIqContratacion>(0);
                // Passes null when there is no offer, so the child sees a missing price rather
                // than zero.
                builder.AddComponentParameter(1, "Precio", oferta?.PrecioMensual);
                builder.AddComponentParameter(2, "Disponible", ofertaPublicada);
                builder.AddComponentParameter(3, "Contratado", contratado);
                builder.AddComponentParameter(4, "Cargando", cargando);
                builder.AddComponentParameter(5, "Error", error);
                builder.AddComponentParameter(6, "Comprar", EventCallback.Factory.Create(this, Comprar));
                builder.AddComponentParameter(7, "VerSuscripcion", EventCallback.Factory.Create(this, VerSuscripcion));
                // Retrying reruns Cargar directly, which clears all four state fields before
                // querying again.
                builder.AddComponentParameter(8, "Reintentar", EventCallback.Factory.Create(this, Cargar));
                builder.AddComponentParameter(9, "Revalidar", EventCallback.Factory.Create(this, Revalidar));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenElement(10, "section");
                builder.AddAttribute(11, "class", "module-offer");
                builder.AddAttribute(12, "aria-labelledby", "module-offer-title");

                builder.OpenElement(13, "div");
                builder.AddAttribute(14, "class", "module-offer-icon");
                builder.AddAttribute(15, "aria-hidden", "true");
                builder.AddContent(16, EsIq ? "✦" : "＋");
                builder.CloseElement();

                builder.AddMarkupContent(17, "<span class=\"eyebrow\">COMPLEMENTOS PRITERIA</span>");

                builder.OpenElement(18, "h1");
                builder.AddAttribute(19, "id", "module-offer-title");
                // Title priority is expired licence, then already contracted, then the IQ wording,
                // then the generic text; e.g. contratado true with an active licence gives 'Este
                // módulo necesita activación'.
                builder.AddContent(20, LicenciaVencida ? "Renueva tu suscripción" : (contratado ? "Este módulo necesita activación" : (EsIq ? "PRITERIA IQ · Tu gerente virtual" : $"Agrega {Nombre}")));
                builder.CloseElement();

                builder.OpenElement(21, "p");
                builder.AddContent(22, Mensaje);
                builder.CloseElement();

                // The branches are tried in order: loading, error, purchasable offer, already
                // contracted, no offer. With an expired licence nothing after the error branch
                // matches, because Cargar returns before querying.
                if (cargando)
                {
                    builder.AddMarkupContent(23, "<p role=\"status\">Consultando disponibilidad y precio…</p>");
                }
                else if (error is not null)
                {
                    builder.OpenElement(24, "p");
                    builder.AddAttribute(25, "role", "alert");
                    builder.AddContent(26, error);
                    builder.CloseElement();

                    builder.OpenElement(27, "button");
                    builder.AddAttribute(28, "type", "button");
                    builder.AddAttribute(29, "class", "btn ghost");
                    builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cargar));
                    builder.AddContent(31, "Volver a consultar precio");
                    builder.CloseElement();
                }
                else if (!LicenciaVencida && !contratado && oferta is { DisponibleVentaOnline: true, PrecioMensual: > 0 } publicada)
                {
                    builder.OpenElement(32, "div");
                    builder.AddAttribute(33, "class", "module-offer-price");
                    builder.OpenElement(34, "strong");
                    builder.AddContent(35, "$");
                    builder.AddContent(36, publicada.PrecioMensual.ToString("N2"));
                    builder.CloseElement();
                    builder.AddMarkupContent(37, "<span> MXN / mes</span>");
                    builder.CloseElement();

                    builder.OpenElement(38, "p");
                    builder.AddContent(39, publicada.Descripcion);
                    builder.CloseElement();

                    builder.AddMarkupContent(40, "<p class=\"muted\">Precio del módulo individual. Antes de pagar podrás revisar el total de tu suscripción y el ajuste del periodo. Se habilita cuando el pago y la activación estén confirmados.</p>");

                    builder.OpenElement(41, "button");
                    builder.AddAttribute(42, "type", "button");
                    builder.AddAttribute(43, "class", "btn");
                    builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Comprar));
                    builder.AddContent(45, "Contratar ");
                    builder.AddContent(46, publicada.Nombre);
                    builder.CloseElement();
                }
                else if (contratado && !LicenciaVencida)
                {
                    builder.AddMarkupContent(47, "<p>Ya forma parte de tu contrato. Solicita al administrador revisar la activación de la sucursal o la vigencia; no necesitas comprarlo nuevamente.</p>");
                }
                else if (!LicenciaVencida)
                {
                    builder.AddMarkupContent(48, "<p>Este módulo no tiene una oferta individual publicada. Revisa los paquetes o contacta a PRITERIA para contratarlo.</p>");
                }

                builder.OpenElement(49, "div");
                builder.AddAttribute(50, "class", "module-offer-actions");
                // oferta is null while loading and after an error, so this button also appears in
                // those states.
                if (LicenciaVencida || !ofertaPublicada)
                {
                    builder.OpenElement(51, "button");
                    builder.AddAttribute(52, "type", "button");
                    builder.AddAttribute(53, "class", "btn");
                    builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, VerSuscripcion));
                    builder.AddMarkupContent(55, "Ver mi suscripción");
                    builder.CloseElement();
                }
                builder.OpenElement(56, "button");
                builder.AddAttribute(57, "type", "button");
                builder.AddAttribute(58, "class", "btn ghost");
                builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Revalidar));
                builder.AddMarkupContent(60, "Ya actualicé mi acceso · verificar");
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(61, "<small>La función permanece bloqueada. Puedes usar el menú para ir a otro módulo contratado.</small>");
                builder.CloseElement();
            }

            // The stylesheet is written on every render, whichever branch ran.
            builder.AddMarkupContent(62, "<style>\r\n.module-offer{box-sizing:border-box;max-width:740px;margin:28px auto;padding:clamp(22px,4vw,42px);border:1px solid #d7e5e8;border-radius:22px;background:linear-gradient(145deg,#fff,#f2faf8);color:#153b4b;box-shadow:0 12px 35px #1038490b}.module-offer-icon{display:grid;place-items:center;width:54px;height:54px;margin-bottom:18px;border-radius:16px;background:#dff2eb;color:#087d69;font-size:32px;line-height:1}.module-offer h1{margin:12px 0;font-size:clamp(24px,3vw,34px)}.module-offer p{line-height:1.6}.module-offer-price{margin:24px 0;color:#075b79}.module-offer-price strong{font-size:38px}.module-offer-actions{display:flex;flex-wrap:wrap;gap:12px;margin:18px 0}.module-offer small{display:block;color:#607b87;line-height:1.5}.module-offer button{white-space:normal}\r\n</style>");
        }

        /// <summary>
        /// Runs before the first render and after every parameter change, so a new Clave or
        /// LicenciaVencida reloads the data; cargando is set before the first await, so the first
        /// render shows the loading state.
        /// </summary>
        protected override Task OnParametersSetAsync() => Cargar();

        private async Task Cargar()
        {
            // Clearing everything first keeps an offer or error from a previous Clave off screen
            // while the new query runs.
            cargando = true;
            error = null;
            oferta = null;
            contratado = false;
            try
            {
                // The early return still passes through finally, leaving cargando false, no offer
                // and contratado false.
                if (LicenciaVencida || string.IsNullOrWhiteSpace(Clave))
                {
                    return;
                }

                ResumenSuscripcion resumen = await Api.Suscripcion();
                CapacidadModulo? capacidad = (await Api.GetCapacidades()).FirstOrDefault(x => x.Clave == Clave);
                // Any one source is enough; e.g. Clave 'FACTURACION' with
                // resumen.FacturacionElectronica true counts as contracted even when no capability
                // matches.
                contratado = capacidad?.IncluidoEnPlan == true ||
                             capacidad?.AdicionalEmpresa == true ||
                             (Clave == "PLANEACION" && resumen.Planeacion) ||
                             (Clave == "FACTURACION" && resumen.FacturacionElectronica);

                // Without a plan id the catalog is not queried and oferta stays null, which
                // renders the no-offer message.
                if (resumen.PlanId is { } plan)
                {
                    List<ModuloContratableInfo> catalogo = await Api.ModulosContratables(plan);
                    oferta = catalogo.FirstOrDefault(x => x.Clave == Clave);
                }
            }
            catch (Exception)
            {
                // Replaces any exception from the API calls with a fixed message; contratado may
                // already be set if the failure came from the catalog call.
                error = "No fue posible consultar el precio. Revisa tu conexión e inténtalo nuevamente.";
            }
            finally
            {
                cargando = false;
            }
        }

        /// <summary>
        /// A null Clave is escaped as an empty string, giving '/suscripcion?modulo='.
        /// </summary>
        private Task Comprar() => Abrir($"/suscripcion?modulo={Uri.EscapeDataString(Clave ?? "")}");
        private Task VerSuscripcion() => Abrir("/suscripcion");

        private async Task Abrir(string ruta)
        {
            // HasDelegate decides the route: the parent callback when bound, otherwise
            // NavigationManager.
            if (AbrirContratacion.HasDelegate) await AbrirContratacion.InvokeAsync(ruta);
            else Navigation.NavigateTo(ruta);
        }
    }
