/*
 * Shows this month's courtesy budget: budget, applied, reserved and available amounts. When
 * `Importe` is above zero, it also shows what would remain after the current adjustment. The
 * balance is fetched once when the component initializes. Either the panel or the error line
 * renders, never both, because a failed fetch leaves `saldo` null.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using SelneVik.Contracts;
using SelneVik.Shared.Clients;

namespace SelneVik.Shared.Components;

/// <summary>
/// Saldo del mes de cortesías con límite presupuestario.
/// Solo se muestra cuando hay un límite activo. Es informativo:
/// se valida de nuevo al autorizar y cobrar.
/// </summary>
public class SaldoCortesiasView : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder) {
        
SaldoCortesias? actual = saldo;
// Hidden when the fetch failed or returned nothing, and also when the month has no active limit.
if (actual != null
    && (actual.Activa))
{
    __builder.OpenElement(0, "aside");
    __builder.AddAttribute(1, "class", "courtesy-budget");
    __builder.AddAttribute(2, "role", "status");
    __builder.OpenElement(3, "strong");
    __builder.AddMarkupContent(4, "Cortesías del mes · ");
        __builder.AddContent(5, saldo.Mes);
        __builder.CloseElement();
        __builder.AddMarkupContent(6, "\r\n        ");
    __builder.OpenElement(7, "span");
    __builder.AddContent(8, "Presupuesto: $");
        // The "N2" format uses the current culture, so it shows two decimals with that culture's
        // separators.
        __builder.AddContent(9, saldo.Presupuesto.ToString("N2"));
        __builder.AddMarkupContent(10, " · Aplicado: $");
        __builder.AddContent(11, saldo.Aplicado.ToString("N2"));
        __builder.AddMarkupContent(12, " · Reservado: $");
        __builder.AddContent(13, saldo.Reservado.ToString("N2"));
        __builder.CloseElement();
        __builder.AddMarkupContent(14, "\r\n        ");
    __builder.OpenElement(15, "b");
    __builder.AddContent(16, "Disponible: $");
        __builder.AddContent(17, saldo.Disponible.ToString("N2"));
        __builder.AddContent(18, " sin IVA");
        __builder.CloseElement();
    // For a zero or negative `Importe` the line is omitted.
    if (Importe > 0m)
    {
        __builder.OpenElement(19, "span");
        __builder.AddMarkupContent(20, "Después de este ajuste: $");
        // Clamped at zero; for example, 500.00 available with an `Importe` of 620 shows 0.00
        // rather than -120.00.
        __builder.AddContent(21, Math.Max(0m, saldo.Disponible - Importe).ToString("N2"));
        __builder.CloseElement();
    }

        if (saldo.Alerta)
        {
            __builder.AddMarkupContent(22, "<small>El presupuesto está próximo a agotarse o ya fue excedido.</small>");
        }

        __builder.AddMarkupContent(23, "<small>Saldo informativo. Se valida de nuevo al autorizar y cobrar.</small>");
        __builder.CloseElement();
}

// Set when the fetch throws. Any exception type is caught, and there is no retry.
if (error)
{
    __builder.AddMarkupContent(24, "<small role=\"status\">No se pudo consultar el presupuesto. Las cortesías con límite requieren conexión.</small>");
}
        
        __builder.AddMarkupContent(25, "<style>.courtesy-budget{display:grid;gap:6px;padding:14px;border:1px solid #bdded4;border-radius:12px;background:#eff9f5;color:#174b44;font-size:.85rem;margin:12px 0}.courtesy-budget small{color:#546c69}</style>");
    }
    [Inject] private PosApiClient Api { get; set; } = default!;

    /// <summary>Importe del ajuste que se está capturando, para mostrar lo que
    /// quedaría después de aplicarlo.</summary>
    [Parameter] public decimal Importe { get; set; }

    private SaldoCortesias? saldo;
    private bool error;

    /// <summary>
    /// Runs only at initialization, so later changes to `Importe` recompute the "after" line from
    /// the same `saldo` without fetching it again.
    /// </summary>
    protected override async Task OnInitializedAsync() {
        try { saldo = await Api.GetSaldoCortesias(); }
        catch { error = true; }
    }
}
