/*
 * Renders a Blazor sales page for the PRITERIA IQ add-on by building its render tree directly in
 * code. Fixed HTML fragments held in constants supply the header, demo, feature list, benefits and
 * privacy notice. BuildRenderTree places these fragments around an activation panel and a footer
 * whose contents depend on the parameters. The activation panel shows one state, chosen in
 * priority order: loading, error, already contracted, or offer. The component acts on nothing
 * itself: each button forwards its click to one of the parent's EventCallback parameters, so the
 * parent owns loading, pricing and purchase state and re-renders the component by changing those
 * parameters.
 */
using SelneVik.Shared.Clients;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SelneVik.Shared.Components;

/* ───────── Parámetros ────────────────────────────────────────────────────── */

public class PriteriaIqContratacion : ComponentBase {
    /// <summary>
    /// Monthly price. It is shown only when it is greater than zero and Disponible is true, so null
    /// or zero hides both the price block and the purchase button.
    /// </summary>
    [Parameter] public decimal? Precio { get; set; }
    /// <summary>
    /// Chooses the badge text in the offer state and is one of the two conditions of TieneOferta.
    /// </summary>
    [Parameter] public bool Disponible { get; set; }
    /// <summary>
    /// Wins over the offer state but not over Cargando or Error. It also switches the heading text
    /// on its own, even while loading.
    /// </summary>
    [Parameter] public bool Contratado { get; set; }
    /// <summary>
    /// Highest-priority state: while it is true, the error, contracted and offer content and the
    /// footer verify button are all suppressed.
    /// </summary>
    [Parameter] public bool Cargando { get; set; }
    /// <summary>
    /// Any non-null value selects the error state, including an empty string, which then renders an
    /// empty alert paragraph.
    /// </summary>
    [Parameter] public string? Error { get; set; }
    /// <summary>
    /// Raised only by the purchase button, which exists only when TieneOferta is true.
    /// </summary>
    [Parameter] public EventCallback Comprar { get; set; }
    /// <summary>
    /// Raised by the button shown in the offer state when there is no priced offer.
    /// </summary>
    [Parameter] public EventCallback VerSuscripcion { get; set; }
    /// <summary>
    /// Raised by the retry button in the error state.
    /// </summary>
    [Parameter] public EventCallback Reintentar { get; set; }
    /// <summary>
    /// Two different buttons raise it: "Verificar mi acceso" in the contracted state and the footer
    /// verify button in the offer state. The parent cannot tell which one was clicked.
    /// </summary>
    [Parameter] public EventCallback Revalidar { get; set; }

    [Inject] private PosApiClient Api { get; set; } = default!;

    /* ───────── Marcado ───────────────────────────────────────────────────── */

    private const string Alcance = "b-ixz5ar1yb9";

    /// <summary>
    /// Emitted through AddMarkupContent, so it is inserted as raw HTML, not encoded, and must stay
    /// well-formed. It holds the iq-sales-title id that the outer section names in aria-labelledby.
    /// </summary>
    private const string Encabezado =
        "<div class=\"iq-breadcrumb\" b-ixz5ar1yb9>Complementos <span b-ixz5ar1yb9>/</span> <strong b-ixz5ar1yb9>PRITERIA IQ</strong></div>\r\n    " +
        "<header class=\"iq-sales-header\" b-ixz5ar1yb9><span class=\"iq-brand-icon\" aria-hidden=\"true\" b-ixz5ar1yb9>✦</span>\r\n        <div b-ixz5ar1yb9><div class=\"iq-title-line\" b-ixz5ar1yb9><h1 id=\"iq-sales-title\" b-ixz5ar1yb9>PRITERIA IQ</h1><span class=\"iq-badge\" b-ixz5ar1yb9>Complemento</span></div><p b-ixz5ar1yb9>Tu gerente virtual, siempre al día.</p></div></header>\r\n    ";

    /// <summary>
    /// Illustrative figures and a bar chart that do not depend on any parameter, so this block
    /// renders the same in every state.
    /// </summary>
    private const string Demostracion =
        "<section class=\"iq-demo-card\" aria-labelledby=\"iq-demo-title\" b-ixz5ar1yb9><h2 id=\"iq-demo-title\" b-ixz5ar1yb9>Menos reportes. Más decisiones.</h2>\r\n            <p b-ixz5ar1yb9>Pregunta sobre tus ventas, detecta oportunidades y planea tus compras con la información de tu negocio.</p>\r\n            <div class=\"iq-demo\" b-ixz5ar1yb9><div class=\"iq-demo-heading\" b-ixz5ar1yb9><h3 b-ixz5ar1yb9>Así te ayuda PRITERIA IQ</h3><span class=\"iq-badge\" b-ixz5ar1yb9>Vista de ejemplo <span aria-hidden=\"true\" b-ixz5ar1yb9>ⓘ</span></span></div>\r\n                <div class=\"iq-chat-row\" b-ixz5ar1yb9><span class=\"iq-chat-avatar person\" aria-hidden=\"true\" b-ixz5ar1yb9><svg viewBox=\"0 0 24 24\" b-ixz5ar1yb9><circle cx=\"12\" cy=\"7\" r=\"4\" b-ixz5ar1yb9></circle><path d=\"M4 22v-3a8 8 0 0 1 16 0v3\" b-ixz5ar1yb9></path></svg></span><p class=\"iq-chat-question\" b-ixz5ar1yb9>¿Cómo van mis ventas esta semana?</p></div>\r\n                <div class=\"iq-chat-row\" b-ixz5ar1yb9><span class=\"iq-chat-avatar assistant\" aria-hidden=\"true\" b-ixz5ar1yb9>✦</span><p class=\"iq-chat-answer\" b-ixz5ar1yb9>Tus ventas crecieron <strong b-ixz5ar1yb9>12%</strong> respecto a la semana anterior.</p></div>\r\n                <div class=\"iq-demo-data\" b-ixz5ar1yb9><div class=\"iq-demo-metrics\" b-ixz5ar1yb9><div b-ixz5ar1yb9><span b-ixz5ar1yb9>Ventas</span><strong b-ixz5ar1yb9>$24,850</strong></div><div b-ixz5ar1yb9><span b-ixz5ar1yb9>Tickets</span><strong b-ixz5ar1yb9>186</strong></div><div b-ixz5ar1yb9><span b-ixz5ar1yb9>Ticket promedio</span><strong b-ixz5ar1yb9>$133.60</strong></div></div>\r\n                    <svg class=\"iq-demo-chart\" viewBox=\"0 0 270 140\" role=\"img\" aria-label=\"Ejemplo ilustrativo de ventas por día de la semana\" b-ixz5ar1yb9><g class=\"chart-grid\" b-ixz5ar1yb9><path d=\"M38 15H263M38 49H263M38 83H263M38 117H263\" b-ixz5ar1yb9></path></g>\r\n                        <g class=\"chart-label\" b-ixz5ar1yb9><text x=\"29\" y=\"19\" text-anchor=\"end\" b-ixz5ar1yb9>6,000</text><text x=\"29\" y=\"53\" text-anchor=\"end\" b-ixz5ar1yb9>4,000</text><text x=\"29\" y=\"87\" text-anchor=\"end\" b-ixz5ar1yb9>2,000</text><text x=\"29\" y=\"121\" text-anchor=\"end\" b-ixz5ar1yb9>0</text></g>\r\n                        <g class=\"chart-bars\" b-ixz5ar1yb9><rect x=\"46\" y=\"76\" width=\"23\" height=\"41\" rx=\"2\" b-ixz5ar1yb9></rect><rect x=\"77\" y=\"70\" width=\"23\" height=\"47\" rx=\"2\" b-ixz5ar1yb9></rect><rect x=\"108\" y=\"63\" width=\"23\" height=\"54\" rx=\"2\" b-ixz5ar1yb9></rect><rect x=\"139\" y=\"55\" width=\"23\" height=\"62\" rx=\"2\" b-ixz5ar1yb9></rect><rect x=\"170\" y=\"39\" width=\"23\" height=\"78\" rx=\"2\" b-ixz5ar1yb9></rect><rect x=\"201\" y=\"24\" width=\"23\" height=\"93\" rx=\"2\" b-ixz5ar1yb9></rect><rect x=\"232\" y=\"38\" width=\"23\" height=\"79\" rx=\"2\" b-ixz5ar1yb9></rect></g>\r\n                        <path class=\"chart-axis\" d=\"M38 15v102h225\" b-ixz5ar1yb9></path>\r\n                        <g class=\"chart-label\" text-anchor=\"middle\" b-ixz5ar1yb9><text x=\"57\" y=\"136\" b-ixz5ar1yb9>L</text><text x=\"88\" y=\"136\" b-ixz5ar1yb9>M</text><text x=\"119\" y=\"136\" b-ixz5ar1yb9>M</text><text x=\"150\" y=\"136\" b-ixz5ar1yb9>J</text><text x=\"181\" y=\"136\" b-ixz5ar1yb9>V</text><text x=\"212\" y=\"136\" b-ixz5ar1yb9>S</text><text x=\"243\" y=\"136\" b-ixz5ar1yb9>D</text></g></svg></div>\r\n                <div class=\"iq-demo-insight\" b-ixz5ar1yb9><svg viewBox=\"0 0 24 24\" aria-hidden=\"true\" b-ixz5ar1yb9><circle cx=\"12\" cy=\"12\" r=\"9\" b-ixz5ar1yb9></circle><path d=\"M12 6v6h5\" b-ixz5ar1yb9></path></svg><span b-ixz5ar1yb9>Tu mayor actividad se concentra de <strong b-ixz5ar1yb9>2 a 4 p. m.</strong></span></div>\r\n                <small class=\"iq-example-note\" b-ixz5ar1yb9>Datos ilustrativos. No representan las ventas de tu negocio.</small></div></section>\r\n        ";

    /// <summary>
    /// Rendered only inside RenderOferta, between the price block and the action button.
    /// </summary>
    private const string Incluye =
        "<ul class=\"iq-includes\" b-ixz5ar1yb9><li b-ixz5ar1yb9>Análisis de ventas y operación</li><li b-ixz5ar1yb9>Consultas en lenguaje natural</li><li b-ixz5ar1yb9>Recomendaciones para decidir</li><li b-ixz5ar1yb9>Información según tus permisos</li></ul>";

    /// <summary>
    /// Placed after the grid closes but still inside the outer section.
    /// </summary>
    private const string Beneficios =
        "\r\n    <section class=\"iq-value\" aria-labelledby=\"iq-value-title\" b-ixz5ar1yb9><h2 id=\"iq-value-title\" b-ixz5ar1yb9>De tus preguntas a la acción</h2>\r\n        <div class=\"iq-value-grid\" b-ixz5ar1yb9><article b-ixz5ar1yb9><div class=\"iq-value-heading\" b-ixz5ar1yb9><span class=\"iq-value-icon\" aria-hidden=\"true\" b-ixz5ar1yb9><svg viewBox=\"0 0 24 24\" b-ixz5ar1yb9><path d=\"m3 18 7-7 4 4 7-10M14 5h7v7\" b-ixz5ar1yb9></path></svg></span><div b-ixz5ar1yb9><h3 b-ixz5ar1yb9>Entiende tus ventas</h3><p b-ixz5ar1yb9>Ingresos, tickets y formas de pago.</p></div></div><blockquote b-ixz5ar1yb9>“Resume mis ventas de esta semana”</blockquote></article>\r\n            <article b-ixz5ar1yb9><div class=\"iq-value-heading\" b-ixz5ar1yb9><span class=\"iq-value-icon\" aria-hidden=\"true\" b-ixz5ar1yb9><svg viewBox=\"0 0 24 24\" b-ixz5ar1yb9><circle cx=\"12\" cy=\"12\" r=\"9\" b-ixz5ar1yb9></circle><path d=\"M12 5v7h7\" b-ixz5ar1yb9></path></svg></span><div b-ixz5ar1yb9><h3 b-ixz5ar1yb9>Encuentra oportunidades</h3><p b-ixz5ar1yb9>Identifica tus horas de mayor actividad.</p></div></div><blockquote b-ixz5ar1yb9>“¿En qué horario vendo más?”</blockquote></article>\r\n            <article b-ixz5ar1yb9><div class=\"iq-value-heading\" b-ixz5ar1yb9><span class=\"iq-value-icon\" aria-hidden=\"true\" b-ixz5ar1yb9><svg viewBox=\"0 0 24 24\" b-ixz5ar1yb9><rect x=\"4\" y=\"3\" width=\"16\" height=\"18\" rx=\"1\" b-ixz5ar1yb9></rect><path d=\"M8 3v18M12 3v18M16 3v18M4 8h16M4 12h16M4 16h16\" b-ixz5ar1yb9></path></svg></span><div b-ixz5ar1yb9><h3 b-ixz5ar1yb9>Planea tus compras</h3><p b-ixz5ar1yb9>Consulta existencias y mínimos disponibles.</p></div></div><blockquote b-ixz5ar1yb9>“¿Qué productos debo revisar?”</blockquote></article></div></section>\r\n    ";

    /// <summary>
    /// Always the first child of the footer, whatever the state.
    /// </summary>
    private const string AvisoPrivacidad =
        "<span b-ixz5ar1yb9><svg viewBox=\"0 0 24 24\" aria-hidden=\"true\" b-ixz5ar1yb9><rect x=\"5\" y=\"10\" width=\"14\" height=\"11\" rx=\"2\" b-ixz5ar1yb9></rect><path d=\"M8 10V7a4 4 0 0 1 8 0v3M12 14v3\" b-ixz5ar1yb9></path></svg> Solo consulta la información autorizada de tu operación.</span>";

    /// <summary>
    /// Precio is &gt; 0m fails for null, so null, zero and negative prices all count as no offer.
    /// For example, Disponible true with Precio 199 gives true; Disponible true with Precio null
    /// gives false.
    /// </summary>
    private bool TieneOferta => Disponible && Precio is > 0m;

    /// <summary>
    /// Sequence numbers are literal constants tied to each call site so the renderer can diff
    /// consecutive renders. A new call needs its own unused, increasing constant, not a computed
    /// value.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "iq-sales");
        builder.AddAttribute(2, "aria-labelledby", "iq-sales-title");
        // The single-string AddAttribute overload adds the attribute with no value, which is the
        // form the scoped styles match.
        builder.AddAttribute(3, Alcance);
        builder.AddMarkupContent(4, Encabezado);

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "iq-sales-grid");
        builder.AddAttribute(7, Alcance);
        builder.AddMarkupContent(8, Demostracion);
        // Must run while the grid div is open, so the aside becomes the grid's second child after
        // the demo.
        RenderActivacion(builder);
        builder.CloseElement();

        builder.AddMarkupContent(90, Beneficios);
        RenderPie(builder);
        // Closes the section opened at sequence 0. Open and close calls must balance across the
        // helper methods.
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the aside panel: a heading that depends only on Contratado, then exactly one state
    /// body, then the closing tag.
    /// </summary>
    private void RenderActivacion(RenderTreeBuilder builder) {
        builder.OpenElement(10, "aside");
        builder.AddAttribute(11, "class", "iq-activation");
        builder.AddAttribute(12, "aria-labelledby", "iq-activation-title");
        builder.AddAttribute(13, Alcance);

        builder.OpenElement(14, "h2");
        builder.AddAttribute(15, "id", "iq-activation-title");
        builder.AddAttribute(16, Alcance);
        builder.AddMarkupContent(17, "<span aria-hidden=\"true\" b-ixz5ar1yb9>✦</span> ");
        builder.AddContent(18, Contratado ? "Ya tienes PRITERIA IQ" : "Activa PRITERIA IQ");
        builder.CloseElement();

        // Order sets priority. For example, Cargando true with an Error set shows only the loading
        // message, and Error set with Contratado true shows the error.
        if (Cargando) {
            builder.AddMarkupContent(19, "<p role=\"status\" b-ixz5ar1yb9>Consultando disponibilidad y precio…</p>");
        } else if (Error != null) {
            RenderError(builder);
        } else if (Contratado) {
            RenderContratado(builder);
        } else {
            RenderOferta(builder);
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Shows the error text, HTML-encoded because it goes through AddContent, followed by a retry
    /// button.
    /// </summary>
    private void RenderError(RenderTreeBuilder builder) {
        builder.OpenElement(20, "p");
        builder.AddAttribute(21, "role", "alert");
        builder.AddAttribute(22, Alcance);
        builder.AddContent(23, Error);
        builder.CloseElement();

        builder.OpenElement(24, "button");
        builder.AddAttribute(25, "type", "button");
        builder.AddAttribute(26, "class", "iq-buy");
        // Wraps the parent's callback as the click handler, so the parent's handler runs on click
        // with this component as the receiver.
        builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reintentar));
        builder.AddAttribute(28, Alcance);
        builder.AddContent(29, "Volver a consultar precio");
        builder.CloseElement();
    }

    /// <summary>
    /// Tells the user the add-on is already included and offers only an access check, with no
    /// purchase path.
    /// </summary>
    private void RenderContratado(RenderTreeBuilder builder) {
        builder.AddMarkupContent(30, "<span class=\"iq-badge\" b-ixz5ar1yb9>Incluido en tu contrato</span>\r\n                ");
        builder.AddMarkupContent(31, "<p b-ixz5ar1yb9>Solicita al administrador revisar la activación de tu sucursal o la vigencia. No necesitas comprarlo nuevamente.</p>\r\n                ");

        builder.OpenElement(32, "button");
        builder.AddAttribute(33, "type", "button");
        builder.AddAttribute(34, "class", "iq-buy");
        builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Revalidar));
        builder.AddAttribute(36, Alcance);
        builder.AddContent(37, "Verificar mi acceso");
        builder.CloseElement();
    }

    /// <summary>
    /// Reached only when not loading, with no error and not contracted. It renders either the
    /// priced offer with a buy button or a fallback pointing to the subscription.
    /// </summary>
    private void RenderOferta(RenderTreeBuilder builder) {
        builder.OpenElement(38, "span");
        builder.AddAttribute(39, "class", "iq-badge");
        builder.AddAttribute(40, Alcance);
        // Depends only on Disponible, so Disponible true with no positive price still reads as
        // available while showing the no-offer fallback.
        builder.AddContent(41, Disponible ? "Disponible para tu negocio" : "Consulta disponibilidad");
        builder.CloseElement();

        // Read once so the price block and the button choice below always agree within one render.
        var conOferta = TieneOferta;

        if (conOferta) {
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "iq-price");
            builder.AddAttribute(44, Alcance);
            builder.OpenElement(45, "strong");
            builder.AddAttribute(46, Alcance);
            builder.AddContent(47, "$");
            // N2 formats with the current culture to two decimals. In a culture using comma groups
            // and a dot decimal, 1234.5 becomes "1,234.50", shown after the literal "$".
            builder.AddContent(48, Precio.GetValueOrDefault().ToString("N2"));
            builder.CloseElement();
            builder.AddMarkupContent(49, "<span b-ixz5ar1yb9>MXN / mes</span>");
            builder.CloseElement();
            builder.AddMarkupContent(50, "\r\n                    <p class=\"iq-price-caption\" b-ixz5ar1yb9>Se agrega a tu suscripción actual.</p>");
        }

        // Shown in both offer branches, between the price block (if any) and the action.
        builder.AddMarkupContent(52, Incluye);

        if (conOferta) {
            builder.OpenElement(53, "button");
            builder.AddAttribute(54, "type", "button");
            builder.AddAttribute(55, "class", "iq-buy");
            builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Comprar));
            builder.AddAttribute(57, Alcance);
            builder.AddContent(58, "Contratar PRITERIA IQ ");
            builder.AddMarkupContent(59, "<span aria-hidden=\"true\" b-ixz5ar1yb9>→</span>");
            builder.CloseElement();
            builder.AddMarkupContent(60, "\r\n                    <p class=\"iq-payment-note\" b-ixz5ar1yb9>Revisa el total y el ajuste de tu periodo antes de pagar.</p>");
            builder.AddMarkupContent(62, "<p class=\"iq-payment-note\" b-ixz5ar1yb9>La activación se confirma después del pago.</p>");
        } else {
            // Covers both Disponible false and Disponible true without a positive price.
            builder.AddMarkupContent(63, "<p b-ixz5ar1yb9>Este complemento aún no tiene una oferta individual publicada. Revisa los paquetes o contacta a PRITERIA.</p>\r\n                    ");
            builder.OpenElement(64, "button");
            builder.AddAttribute(65, "type", "button");
            builder.AddAttribute(66, "class", "iq-buy");
            builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, VerSuscripcion));
            builder.AddAttribute(68, Alcance);
            builder.AddContent(69, "Ver mi suscripción");
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Renders the footer: the privacy notice always, plus a verify button in one state only.
    /// </summary>
    private void RenderPie(RenderTreeBuilder builder) {
        builder.OpenElement(72, "footer");
        builder.AddAttribute(73, "class", "iq-sales-footer");
        builder.AddAttribute(74, Alcance);
        builder.AddMarkupContent(75, AvisoPrivacidad);

        // This condition is the exact complement of the first three branches in RenderActivacion,
        // so the button appears exactly when RenderOferta ran.
        if (!Cargando && Error == null && !Contratado) {
            builder.OpenElement(76, "button");
            builder.AddAttribute(77, "type", "button");
            builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Revalidar));
            builder.AddAttribute(79, Alcance);
            builder.AddContent(80, "Ya actualicé mi acceso · verificar");
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
