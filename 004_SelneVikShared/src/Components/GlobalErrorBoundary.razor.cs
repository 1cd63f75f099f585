/*
 * Wraps child content in an error boundary that, once a descendant throws, replaces that content
 * with an alert panel and a retry button and also raises an error toast. OnErrorAsync stores the
 * exception in a private field, and BuildRenderTree checks that field to choose between the child
 * content and the fallback panel. The retry handler clears the field before calling Recover, so
 * the next render shows the child content again.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using SelneVik.Shared.Clients;
using SelneVik.Shared.Services;

namespace SelneVik.Shared.Components;

public class GlobalErrorBoundary : ErrorBoundary
{
    private Exception? _caughtException;

    [Inject] private PosApiClient Api { get; set; } = default!;
    [Inject] private ToastService Toasts { get; set; } = default!;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // While no exception is held, only ChildContent is rendered and the boundary adds no
        // markup of its own.
        if (_caughtException is null)
        {
            __builder.AddContent(0, ChildContent);
            return;
        }

        __builder.OpenElement(1, "div");
        __builder.AddAttribute(2, "class", "global-error-fallback");
        __builder.AddAttribute(3, "role", "alert");
        __builder.AddAttribute(4, "b-ao2yzaipqy");
        __builder.AddMarkupContent(5, "<strong b-ao2yzaipqy>Ocurrió un error en esta pantalla.</strong>");
        __builder.AddMarkupContent(6, "<span b-ao2yzaipqy>El aviso se mostró arriba. Puedes intentar nuevamente.</span>");
        __builder.OpenElement(7, "button");
        __builder.AddAttribute(8, "type", "button");
        __builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RecoverAndReload));
        __builder.AddAttribute(10, "b-ao2yzaipqy");
        __builder.AddContent(11, "Reintentar");
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// The base ErrorBoundary calls this when a child fails, and storing the exception here is what
    /// sends the next render into the fallback branch.
    /// </summary>
    protected override Task OnErrorAsync(Exception exception)
    {
        _caughtException = exception;
        Toasts.Error("La pantalla encontró un problema inesperado. Intenta nuevamente.", "No se pudo completar la operación");
        return Task.CompletedTask;
    }

    private void RecoverAndReload()
    {
        // The field is cleared before Recover so the re-render that Recover triggers sees null and
        // draws ChildContent instead of the panel.
        _caughtException = null;
        Recover();
    }
}
