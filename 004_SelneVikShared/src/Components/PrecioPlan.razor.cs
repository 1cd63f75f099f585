/*
 * Renders a plan's monthly price. When a lower monthly offer exists, it first shows the
 * struck-through list price and the monthly saving, then the current price.
 */
using SelneVik.Contracts.Facturacion;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace SelneVik.Shared.Components;

public class PrecioPlan : ComponentBase
{
 private const string Scope = "b-luh56eqtiq";

 [Parameter, EditorRequired] public PlanComercial Plan { get; set; } = default!;
 [Inject] private SelneVik.Shared.Clients.PosApiClient Api { get; set; } = default!;

 protected override void BuildRenderTree(RenderTreeBuilder builder)
 {
  // Requires an offer that is non-null and strictly lower. An equal or higher offer shows only the
  // current price. A list price of 50 with an offer of 35 shows "ahorra $15.00 / mes".
  if (Plan.PrecioOfertaMensual is decimal oferta && oferta < Plan.PrecioMensual)
  {
   builder.OpenElement(0, "span");
   builder.AddAttribute(1, "class", "plan-offer-comparison");
   builder.AddAttribute(2, Scope);
   builder.OpenElement(3, "del");
   builder.AddAttribute(4, "aria-label", "Precio de lista");
   builder.AddAttribute(5, Scope);
   builder.AddContent(6, "$");
   builder.AddContent(7, Plan.PrecioMensual.ToString("N2"));
   builder.CloseElement();
   builder.OpenElement(8, "span");
   builder.AddAttribute(9, "class", "plan-offer-label");
   builder.AddAttribute(10, Scope);
   builder.AddMarkupContent(11, "Oferta · ahorra $");
   builder.AddContent(12, (Plan.PrecioMensual - oferta).ToString("N2"));
   builder.AddContent(13, " / mes");
   builder.CloseElement();
   builder.CloseElement();
  }
  builder.OpenElement(14, "span");
  builder.AddAttribute(15, Scope);
  builder.AddContent(16, "$");
  // Shown in both cases, formatted with two decimals in the current culture.
  builder.AddContent(17, Plan.PrecioVigente.ToString("N2"));
  builder.CloseElement();
 }
}
