/*
 * Shows one error toast at a time, published through ToastService's Raised event, which is
 * subscribed in OnInitialized and removed in Dispose. Each new toast replaces the current one,
 * cancels its pending timer and starts an 8-second auto-close. Rendering goes through InvokeAsync
 * because the event or timer may fire outside the renderer's context. Nothing renders while no
 * toast is set.
 */
using SelneVik.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
namespace SelneVik.Shared.Components;
public class PosToastHost : ComponentBase, IDisposable
{
 private const string Scope = "b-i3omspzwcn";

 [Inject] private ToastService Toasts { get; set; } = default!;
 [Inject] private SelneVik.Shared.Clients.PosApiClient Api { get; set; } = default!;

 private PosToast? toast;
 private CancellationTokenSource? cierre;

 protected override void BuildRenderTree(RenderTreeBuilder builder)
 {
  if (toast is null) return;
  builder.OpenElement(0, "aside");
  builder.AddAttribute(1, "class", "pos-global-toast pos-global-toast-error");
  builder.AddAttribute(2, "role", "alert");
  builder.AddAttribute(3, "aria-live", "assertive");
  builder.AddAttribute(4, "aria-atomic", "true");
  builder.AddAttribute(5, Scope);
  builder.AddMarkupContent(6, "<span class=\"pos-global-toast-icon\" aria-hidden=\"true\" b-i3omspzwcn>!</span>");
  builder.OpenElement(7, "div");
  builder.AddAttribute(8, Scope);
  builder.OpenElement(9, "strong");
  builder.AddAttribute(10, Scope);
  builder.AddContent(11, toast.Title);
  builder.CloseElement();
  builder.OpenElement(12, "p");
  builder.AddAttribute(13, Scope);
  builder.AddContent(14, toast.Message);
  builder.CloseElement();
  builder.CloseElement();
  builder.OpenElement(15, "button");
  builder.AddAttribute(16, "type", "button");
  builder.AddAttribute(17, "aria-label", "Cerrar aviso");
  builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cerrar));
  builder.AddAttribute(19, Scope);
  builder.AddMarkupContent(20, "×");
  builder.CloseElement();
  builder.CloseElement();
 }

 protected override void OnInitialized() => Toasts.Raised += Mostrar;

 private void Mostrar(PosToast value)
 {
  // Cancels the previous timer so it cannot close the new toast early.
  cierre?.Cancel();
  cierre?.Dispose();
  cierre = new CancellationTokenSource();
  toast = value;
  // Fire-and-forget: cancellation is caught inside Ocultar.
  _ = Ocultar(cierre.Token);
  _ = InvokeAsync(StateHasChanged);
 }

 private async Task Ocultar(CancellationToken ct)
 {
  try
  {
   await Task.Delay(TimeSpan.FromSeconds(8), ct);
   // Checked again because cancellation may arrive just as the delay ends.
   if (!ct.IsCancellationRequested) await InvokeAsync(Cerrar);
  }
  catch (OperationCanceledException) { }
 }

 private void Cerrar()
 {
  // Serves both the close button and the timer. The source is disposed only on the next Mostrar or
  // on Dispose.
  cierre?.Cancel();
  toast = null;
  _ = InvokeAsync(StateHasChanged);
 }

 public void Dispose()
 {
  // Without unsubscribing, the service would keep calling into this disposed component.
  Toasts.Raised -= Mostrar;
  cierre?.Cancel();
  cierre?.Dispose();
 }
}
