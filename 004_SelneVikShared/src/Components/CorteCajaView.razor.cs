/*
 * Renders a cash-register shift summary as a Blazor component whose render tree is built by hand.
 * From the ResumenCaja parameter it shows sales net of tips, the expected cash figure as supplied,
 * a per-payment-method breakdown with proportional bars, an optional tips panel and the drawer
 * movements. The derived values (total, net and state label) are recomputed from the parameters on
 * every render. Each helper wraps its output in a region keyed by the caller's sequence number, so
 * its own sequence numbers can restart at 0. Nothing is rendered while Resumen is null.
 */
using SelneVik.Shared.Clients;
using SelneVik.Shared.Dto;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Globalization;

namespace SelneVik.Shared.Components;

public class CorteCajaView : ComponentBase
{
    /// <summary>
    /// Added as a valueless attribute to every element, including those written as raw markup
    /// strings, so all of the output carries the same attribute.
    /// </summary>
    private const string Scope = "b-163t6tzgtb";

    /// <summary>
    /// When null, BuildRenderTree returns without emitting anything.
    /// </summary>
    [Parameter]
    public ResumenCaja? Resumen { get; set; }

    /// <summary>
    /// Used as the header subtitle (falling back to "Caja abierta") and also decides EstadoResumen.
    /// </summary>
    [Parameter]
    public string? Subtitulo { get; set; }

    [Inject]
    private PosApiClient Api { get; set; } = default!;

    /// <summary>
    /// Hides only the header block; the metrics, the payment list, the tips panel and the movements
    /// still render.
    /// </summary>
    [Parameter]
    public bool MostrarEncabezado { get; set; } = true;

    /// <summary>
    /// Sum of the four payment channels, which the rendered note says already include tips. For
    /// example, 1000 + 500 + 200 + 0 gives 1700, and with 50 in tips VentasSinPropina shows 1650.
    /// </summary>
    private decimal TotalVentas =>
        Resumen is null ? 0 : Resumen.VentasEfectivo + Resumen.VentasTarjeta + Resumen.VentasTransferencia + Resumen.OtrosPagos;

    // Ventas netas de propinas: la propina se reporta aparte, no cuenta como venta.
    private decimal VentasSinPropina =>
        Resumen is null ? 0 : TotalVentas - Resumen.PropinasCobradas;

    /// <summary>
    /// A case-insensitive match of "definitivo" anywhere in Subtitulo gives the final-close label.
    /// A null Subtitulo compares as not true and falls to the shift label.
    /// </summary>
    private string EstadoResumen =>
        Subtitulo?.Contains("definitivo", StringComparison.OrdinalIgnoreCase) == true
            ? "CIERRE FINAL"
            : "CORTE DE TURNO";

    /// <summary>
    /// Sequence numbers are literal constants that increase in source order, so the diff can match
    /// frames across renders. Conditional blocks keep their reserved numbers (4–24, 66, 70–91)
    /// whether or not they render. Each helper call takes one outer number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Read once into a local; the null check then covers every later use in this method.
        var resumen = Resumen;
        if (resumen is null) return;

        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "cash-summary");
        builder.AddAttribute(2, "aria-label", "Resumen del corte de caja");
        builder.AddAttribute(3, Scope);

        if (MostrarEncabezado)
        {
            builder.OpenElement(4, "header");
            builder.AddAttribute(5, "class", "cash-summary-head");
            builder.AddAttribute(6, Scope);
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, Scope);
            // Raw markup bypasses AddAttribute, so the scope attribute is interpolated into the
            // string by hand.
            builder.AddMarkupContent(9, $"<span class=\"cash-summary-eyebrow\" {Scope}>RESUMEN DEL TURNO</span>\n");
            builder.OpenElement(10, "h2");
            builder.AddAttribute(11, Scope);
            // AddContent writes the text HTML-encoded, unlike the AddMarkupContent calls.
            builder.AddContent(12, resumen.Caja);
            builder.CloseElement();
            builder.AddMarkupContent(13, "\n");
            builder.OpenElement(14, "p");
            builder.AddAttribute(15, Scope);
            builder.AddContent(16, Subtitulo ?? "Caja abierta");
            builder.AddMarkupContent(17, " · Apertura ");
            // The opening time is converted to the local time zone of the process doing the
            // rendering, then formatted as day/month/year with 24-hour time.
            builder.AddContent(18, resumen.FechaApertura.ToLocalTime().ToString("dd/MM/yyyy HH:mm"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(19, "\n");
            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "cash-summary-state");
            builder.AddAttribute(22, Scope);
            builder.AddMarkupContent(23, $"<i {Scope}></i>");
            builder.AddContent(24, EstadoResumen);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "cash-summary-metrics");
        builder.AddAttribute(27, Scope);

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "cash-summary-total");
        builder.AddAttribute(30, Scope);
        builder.AddMarkupContent(31, $"<span {Scope}>VENTAS REGISTRADAS</span>\n");
        builder.OpenElement(32, "strong");
        builder.AddAttribute(33, Scope);
        // The headline amount excludes tips. The " · sin propinas" suffix below flags this only
        // when tips exist.
        builder.AddContent(34, Money(VentasSinPropina));
        builder.CloseElement();
        builder.AddMarkupContent(35, "\n");
        builder.OpenElement(36, "small");
        builder.AddAttribute(37, Scope);
        // Boxed to object so the object overload of AddContent takes the integer.
        builder.AddContent(38, (object)resumen.TicketsVendidos);
        builder.AddMarkupContent(39, " tickets vigentes · desde la apertura del turno");
        builder.AddContent(40, resumen.PropinasCobradas > 0 ? " · sin propinas" : "");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(41, "\n");

        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "cash-expected");
        builder.AddAttribute(44, Scope);
        builder.OpenElement(45, "div");
        builder.AddAttribute(46, Scope);
        builder.AddMarkupContent(47, $"<span {Scope}>EFECTIVO ESPERADO EN CAJA</span>");
        builder.OpenElement(48, "strong");
        builder.AddAttribute(49, Scope);
        // Shown as supplied by the summary; this component does not recompute it from the
        // movements.
        builder.AddContent(50, Money(resumen.EfectivoEsperado));
        builder.CloseElement();
        builder.OpenElement(51, "small");
        builder.AddAttribute(52, Scope);
        // Follows EstadoResumen, so the caption switches with the same "definitivo" test on
        // Subtitulo.
        builder.AddContent(53, EstadoResumen == "CIERRE FINAL"
            ? "Importe del sistema al cierre"
            : "Importe del sistema · pendiente de conteo físico");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(54, "\n");
        builder.AddMarkupContent(55,
            $"<span class=\"cash-expected-icon\" aria-hidden=\"true\" {Scope}>" +
            $"<svg width=\"22\" height=\"22\" focusable=\"false\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.8\" {Scope}>" +
            $"<path d=\"M20 7H5a2 2 0 0 1 0-4h13v4M3 5v14a2 2 0 0 0 2 2h15V7M20 11h-5v6h5M16 14h1\" {Scope}></path></svg></span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(56, "\n\n");

        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "class", "cash-payment-list");
        builder.AddAttribute(59, "aria-label", "Ventas por forma de pago");
        builder.AddAttribute(60, Scope);
        // Bar widths for these rows come from Percent, which divides by TotalVentas, tips
        // included.
        RenderFormaPago(builder, 61, "cash", "Efectivo", resumen.VentasEfectivo);
        builder.AddMarkupContent(62, "\n");
        RenderFormaPago(builder, 63, "card", "Tarjeta", resumen.VentasTarjeta);
        builder.AddMarkupContent(64, "\n");
        RenderFormaPago(builder, 65, "transfer", "Transferencia", resumen.VentasTransferencia);
        if (resumen.OtrosPagos > 0)
        {
            // Only shown when positive. The label contains markup, which works because
            // RenderFormaPago writes etiqueta unencoded.
            RenderFormaPago(builder, 66, "other", $"Otros pagos <small {Scope}>por conciliar</small>", resumen.OtrosPagos);
        }
        builder.CloseElement();

        // The whole tips panel is skipped when no tips were collected, so its breakdown rows never
        // show zeros alone.
        if (resumen.PropinasCobradas > 0)
        {
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "cash-tips");
            builder.AddAttribute(72, "aria-label", "Propinas del turno");
            builder.AddAttribute(73, Scope);
            builder.OpenElement(74, "div");
            builder.AddAttribute(75, "class", "cash-tips-head");
            builder.AddAttribute(76, Scope);
            builder.AddMarkupContent(77, $"<span {Scope}>PROPINAS DEL TURNO</span>");
            builder.OpenElement(78, "strong");
            builder.AddAttribute(79, Scope);
            builder.AddContent(80, Money(resumen.PropinasCobradas));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(81, "\n");
            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "cash-tips-detail");
            builder.AddAttribute(84, Scope);
            RenderDetallePropina(builder, 85, "Efectivo", resumen.PropinasEfectivo);
            builder.AddMarkupContent(86, "\n");
            RenderDetallePropina(builder, 87, "Tarjeta", resumen.PropinasTarjeta);
            builder.AddMarkupContent(88, "\n");
            RenderDetallePropina(builder, 89, "Transferencia", resumen.PropinasTransferencia);
            builder.CloseElement();
            builder.AddMarkupContent(90, "\n");
            builder.AddMarkupContent(91,
                $"<small {Scope}>Las formas de pago incluyen las propinas. La propina en efectivo ya está dentro del efectivo esperado; en pagos mixtos el reparto es proporcional.</small>");
            builder.CloseElement();
        }

        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "cash-drawer-details");
        builder.AddAttribute(102, "aria-label", "Movimientos que forman el efectivo esperado");
        builder.AddAttribute(103, Scope);
        // The opening float gets no CSS class and no sign prefix; the two movement rows after it
        // do.
        RenderMovimiento(builder, 104, "Fondo inicial", null, null, resumen.FondoInicial);
        builder.AddMarkupContent(105, "\n");
        RenderMovimiento(builder, 106, "Entradas de efectivo", "cash-in", "＋ ", resumen.EntradasEfectivo);
        builder.AddMarkupContent(107, "\n");
        // The minus sign is display text only; the amount is formatted exactly as given.
        RenderMovimiento(builder, 108, "Retiros de efectivo", "cash-out", "− ", resumen.RetirosEfectivo);
        builder.CloseElement();
        builder.AddMarkupContent(109, "\n");
        // This formula is explanatory text and is not checked against EfectivoEsperado.
        builder.AddMarkupContent(110,
            $"<p class=\"cash-summary-note\" {Scope}>Efectivo esperado = fondo inicial + ventas en efectivo + entradas − retiros. Tarjetas y transferencias se concilian con la terminal o el banco.</p>");

        builder.CloseElement();
    }

    /// <summary>
    /// Emits one payment row: a coloured dot, the label, the amount, and a track whose inner bar
    /// width is the amount's share of TotalVentas. The tipo value forms both the dot class and the
    /// bar class.
    /// </summary>
    private void RenderFormaPago(RenderTreeBuilder builder, int sequence, string tipo, string etiqueta, decimal monto)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cash-payment-row");
        builder.AddAttribute(2, Scope);
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "cash-payment-label");
        builder.AddAttribute(5, Scope);
        builder.AddMarkupContent(6, $"<span class=\"cash-payment-dot cash-dot-{tipo}\" {Scope}></span>");
        // etiqueta goes in as raw markup, not encoded text.
        builder.AddMarkupContent(7, $"<span {Scope}>{etiqueta}</span>");
        builder.OpenElement(8, "strong");
        builder.AddAttribute(9, Scope);
        builder.AddContent(10, Money(monto));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n");
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "cash-payment-track");
        builder.AddAttribute(14, Scope);
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", $"cash-bar-{tipo}");
        // Percent always yields a whole number, so this becomes for example "width:29%".
        builder.AddAttribute(17, "style", "width:" + Percent(monto) + "%");
        builder.AddAttribute(18, Scope);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// One label plus formatted amount pair for the tips breakdown, wrapped in its own region.
    /// </summary>
    private static void RenderDetallePropina(RenderTreeBuilder builder, int sequence, string etiqueta, decimal monto)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, Scope);
        builder.AddContent(2, etiqueta);
        builder.OpenElement(3, "strong");
        builder.AddAttribute(4, Scope);
        builder.AddContent(5, Money(monto));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// One labelled amount in the drawer movements. Both the class and the prefix are optional, and
    /// each null one is left out.
    /// </summary>
    private static void RenderMovimiento(RenderTreeBuilder builder, int sequence, string etiqueta, string? clase, string? prefijo, decimal monto)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, Scope);
        builder.AddMarkupContent(2, $"<span {Scope}>{etiqueta}</span>");
        builder.OpenElement(3, "strong");
        // Sequence 4 is simply absent when no class is given; the following numbers stay fixed.
        if (clase is not null)
        {
            builder.AddAttribute(4, "class", clase);
        }
        builder.AddAttribute(5, Scope);
        if (prefijo is not null)
        {
            // The prefix is written as markup ahead of the formatted amount.
            builder.AddMarkupContent(6, prefijo);
        }
        builder.AddContent(7, Money(monto));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Returns the share as a whole-number string in 0–100. For example, 500 of 1700 gives 29.41,
    /// rounded to 29. Math.Round on a decimal rounds midpoints to even, so 12.5 gives 12. A
    /// negative amount clamps to 0.
    /// </summary>
    private string Percent(decimal amount)
    {
        // A zero or negative total returns "0" before the division can run.
        if (TotalVentas <= 0) return "0";
        var value = Math.Round(amount / TotalVentas * 100, 0);
        return Math.Clamp(value, 0, 100).ToString("0");
    }

    /// <summary>
    /// Uses es-MX grouping and decimal symbols with two fixed decimals, so 1234.5 gives
    /// "$1,234.50". A negative amount puts the minus after the dollar sign.
    /// </summary>
    private static string Money(decimal amount) =>
        "$" + amount.ToString("#,##0.00", CultureInfo.GetCultureInfo("es-MX"));
}
