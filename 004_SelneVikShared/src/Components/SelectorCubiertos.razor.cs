/*
 * Renders a minus/count/plus control for the number of diners on an order. The control never
 * changes `Cantidad` itself. Each click reports `Cantidad - 1` or `Cantidad + 1` through
 * `CantidadChanged`, and the displayed number changes only when the parent passes the new value
 * back. The minus button is disabled at 1 or below, and the plus button at `Limite` or above.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using SelneVik.Shared.Clients;

namespace SelneVik.Shared.Components;

/// <summary>
/// Selector de "¿Para cuántas personas?" para la orden de servicio de Mesero.
/// </summary>
public class SelectorCubiertos : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder) {
        __builder.OpenElement(1, "div");
        __builder.AddAttribute(2, "class", "selector-cubiertos");
        __builder.AddAttribute(3, "role", "group");
        __builder.AddAttribute(4, "aria-label", "Cantidad de personas");
        __builder.AddMarkupContent(5, "<span>Personas</span>\r\n    ");
        __builder.OpenElement(6, "button");
        __builder.AddAttribute(7, "type", "button");
        __builder.AddAttribute(8, "aria-label", "Quitar una persona");
        // Prevents going below 1. A value of 0 passed in disables minus but leaves plus enabled,
        // which raises it to 1.
        __builder.AddAttribute(9, "disabled", (object) (Ocupado || Cantidad <= 1));
        // Computed from the current parameter, so two quick clicks before the parent updates
        // `Cantidad` both report the same value.
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(10, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object) this, () => CantidadChanged.InvokeAsync(Cantidad - 1)));
        __builder.AddMarkupContent(11, "−");
        __builder.CloseElement();
        __builder.AddMarkupContent(12, "\r\n    ");
        __builder.OpenElement(13, "output");
        __builder.AddAttribute(14, "aria-live", "polite");
        // An `output` element with `aria-live` set to polite lets screen readers announce the new
        // count once the parent updates it.
        __builder.AddContent(15, Cantidad);
        __builder.CloseElement();
        __builder.AddMarkupContent(16, "\r\n    ");
        __builder.OpenElement(17, "button");
        __builder.AddAttribute(18, "type", "button");
        __builder.AddAttribute(19, "aria-label", "Agregar una persona");
        // Blocks going above 100. A value above `Limite` disables plus but leaves minus enabled,
        // which steps it down by one.
        __builder.AddAttribute(20, "disabled", (object) (Ocupado || Cantidad >= Limite));
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(21, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object) this, () => CantidadChanged.InvokeAsync(Cantidad + 1)));
        __builder.AddContent(22, "+");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(23, "\r\n\r\n");
        __builder.AddMarkupContent(24, "<style>\r\n    .selector-cubiertos { display: flex; align-items: center; justify-content: center; gap: 8px; margin-block: 8px; }\r\n    .selector-cubiertos button { min-width: 44px; min-height: 44px; padding: 4px; border: 1px solid #b9d8cf; border-radius: 9px; background: #eaf6f1; color: #075b48; font-size: 1.25rem; }\r\n    .selector-cubiertos button:disabled { opacity: .45; }\r\n    .selector-cubiertos output { min-width: 2ch; text-align: center; font-weight: 750; }\r\n</style>");

    }

    /// <summary>
    /// Cantidad máxima de personas que permite el selector.
    /// </summary>
    public const int Limite = 100;

    [Inject] private PosApiClient Api { get; set; } = default!;
    [Parameter] public int Cantidad { get; set; }
    [Parameter] public EventCallback<int> CantidadChanged { get; set; }
    [Parameter] public bool Ocupado { get; set; }
}
