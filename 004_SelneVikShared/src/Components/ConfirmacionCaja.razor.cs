/*
 * Renders a modal dialog that asks the user to confirm a cash operation and turns the answer into
 * a Task<bool>. A caller awaits Ask, which stores the heading, button text and label/value rows,
 * marks the dialog for opening and rerenders. After that render, OnAfterRenderAsync imports a
 * JavaScript module once and opens the dialog element. The cancel, close and confirm buttons go
 * through Close, which records the answer and asks the module to close the dialog. The dialog's
 * close event then reaches Closed, which completes the pending task; only one task is outstanding
 * at a time, and disposal resolves it as false.
 */
using SelneVik.Shared.Clients;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace SelneVik.Shared.Components;

/// Confirmación modal reutilizable para operaciones de caja que mueven dinero.
public class ConfirmacionCaja : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Valueless attribute added to every element built here; the same token is also written inside
    /// each markup literal, so changing it means changing every occurrence to keep them matching.
    /// </summary>
    private const string Scope = "b-m8lap6xfmg";

    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private PosApiClient Api { get; set; } = null!;

    private string title = "";
    private string action = "Confirmar";
    /// <summary>
    /// Label/value pairs rendered as dt/dd rows in array order; each Ask call replaces them, and an
    /// empty array renders an empty list.
    /// </summary>
    private (string Label, string Value)[] rows = [];
    /// <summary>
    /// Filled by the element reference capture during render and passed to the module's open and
    /// close calls.
    /// </summary>
    private ElementReference dialog;
    /// <summary>
    /// Imported on the first open and reused afterwards; it stays null if the import fails, which
    /// also turns Close into a no-op.
    /// </summary>
    private IJSObjectReference? module;
    /// <summary>
    /// Non-null only while a confirmation is outstanding; Ask refuses a second request while it is
    /// set.
    /// </summary>
    private TaskCompletionSource<bool>? pending;
    /// <summary>
    /// Set by Ask and consumed by the next OnAfterRenderAsync, so the dialog opens once per Ask and
    /// not on later renders.
    /// </summary>
    private bool show;
    /// <summary>
    /// Reset to false by Ask, so a dialog closed without a button click resolves as not confirmed.
    /// </summary>
    private bool answer;
    /// <summary>
    /// Set by the first Close so repeated clicks send no further close calls; only Ask resets it.
    /// </summary>
    private bool closing;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "dialog");
        builder.AddAttribute(1, "class", "cash-confirm");
        builder.AddAttribute(2, "aria-labelledby", "cash-confirm-title");
        // The dialog's close event is what resolves the pending task; the buttons only request the
        // close.
        builder.AddAttribute(3, "onclose", EventCallback.Factory.Create<EventArgs>(this, Closed));
        builder.AddAttribute(4, Scope);
        builder.AddElementReferenceCapture(5, value => dialog = value);

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "cash-confirm__card");
        builder.AddAttribute(8, Scope);

        builder.OpenElement(9, "header");
        builder.AddAttribute(10, "class", "cash-confirm__header");
        builder.AddAttribute(11, Scope);
        builder.AddMarkupContent(12,
            "<div class=\"cash-confirm__icon\" aria-hidden=\"true\" b-m8lap6xfmg>"
            + "<svg width=\"20\" height=\"20\" focusable=\"false\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" b-m8lap6xfmg>"
            + "<path d=\"M12 9v4\" b-m8lap6xfmg></path>\r\n                    "
            + "<path d=\"M12 17h.01\" b-m8lap6xfmg></path>\r\n                    "
            + "<path d=\"M10.29 3.86 1.82 18a2 2 0 0 0 1.71 3h16.94a2 2 0 0 0 1.71-3L13.71 3.86a2 2 0 0 0-3.42 0z\" b-m8lap6xfmg></path>"
            + "</svg></div>\r\n            ");

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "cash-confirm__titles");
        builder.AddAttribute(15, Scope);
        builder.AddMarkupContent(16, "<small class=\"cash-confirm__eyebrow\" b-m8lap6xfmg>Revisa los datos</small>\r\n                ");
        builder.OpenElement(17, "h2");
        builder.AddAttribute(18, "id", "cash-confirm-title");
        builder.AddAttribute(19, "class", "cash-confirm__title");
        builder.AddAttribute(20, Scope);
        builder.AddContent(21, title);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(22, "\r\n            ");

        builder.OpenElement(23, "button");
        builder.AddAttribute(24, "type", "button");
        builder.AddAttribute(25, "class", "cash-confirm__close");
        builder.AddAttribute(26, "aria-label", "Cerrar confirmación");
        builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Close(false)));
        builder.AddAttribute(28, Scope);
        builder.AddMarkupContent(29,
            "<svg width=\"18\" height=\"18\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" aria-hidden=\"true\" focusable=\"false\" b-m8lap6xfmg>"
            + "<path d=\"m6 6 12 12M18 6 6 18\" b-m8lap6xfmg></path></svg>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(30, "\r\n\r\n        ");

        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "cash-confirm__body");
        builder.AddAttribute(33, Scope);
        builder.AddMarkupContent(34, "<p class=\"cash-confirm__hint\" b-m8lap6xfmg>La operación se realizará únicamente al confirmar.</p>\r\n\r\n            ");
        builder.OpenElement(35, "dl");
        builder.AddAttribute(36, "class", "cash-confirm__details");
        builder.AddAttribute(37, Scope);
        // Rows have no key, so a rerender diffs them by position and reuses sequence numbers 38 to
        // 49 for every row.
        foreach (var (label, value) in rows)
        {
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "cash-confirm__row");
            builder.AddAttribute(40, Scope);
            builder.OpenElement(41, "dt");
            builder.AddAttribute(42, "class", "cash-confirm__label");
            builder.AddAttribute(43, Scope);
            builder.AddContent(44, label);
            builder.CloseElement();
            builder.AddMarkupContent(45, "\r\n                        ");
            builder.OpenElement(46, "dd");
            builder.AddAttribute(47, "class", "cash-confirm__value");
            builder.AddAttribute(48, Scope);
            builder.AddContent(49, value);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(50, "\r\n\r\n        ");

        builder.OpenElement(51, "footer");
        builder.AddAttribute(52, "class", "cash-confirm__footer");
        builder.AddAttribute(53, Scope);

        builder.OpenElement(54, "button");
        builder.AddAttribute(55, "type", "button");
        builder.AddAttribute(56, "class", "btn ghost");
        // Puts the initial focus on the cancel button rather than on the confirm button.
        builder.AddAttribute(57, "autofocus");
        builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Close(false)));
        builder.AddAttribute(59, Scope);
        builder.AddMarkupContent(60,
            "<svg width=\"20\" height=\"20\" focusable=\"false\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\" b-m8lap6xfmg>"
            + "<path d=\"M19 12H5\" b-m8lap6xfmg></path>\r\n                    "
            + "<path d=\"m12 19-7-7 7-7\" b-m8lap6xfmg></path></svg>\r\n                Cancelar y corregir\r\n            ");
        builder.CloseElement();
        builder.AddMarkupContent(61, "\r\n            ");

        builder.OpenElement(62, "button");
        builder.AddAttribute(63, "type", "button");
        builder.AddAttribute(64, "class", "btn cash-confirm__confirm");
        builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Close(true)));
        builder.AddAttribute(66, Scope);
        builder.AddContent(67, action);
        builder.AddMarkupContent(68, "\r\n                ");
        builder.AddMarkupContent(69,
            "<svg width=\"20\" height=\"20\" focusable=\"false\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\" b-m8lap6xfmg>"
            + "<path d=\"M20 6 9 17l-5-5\" b-m8lap6xfmg></path></svg>");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// Muestra la confirmación y devuelve true únicamente cuando el usuario confirma.
    public Task<bool> Ask(string heading, string button, params (string Label, string Value)[] details)
    {
        // Una confirmación a la vez: evita dos tareas colgantes y la última
        // gana.
        if (pending != null) return Task.FromResult(false);
        title = heading;
        action = button;
        rows = details;
        answer = false;
        closing = false;
        show = true;
        // RunContinuationsAsynchronously keeps the awaiting caller's code from running inline
        // inside Closed or DisposeAsync when the result is set.
        pending = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Ask is called from outside the component's own event handlers, so an explicit rerender
        // is needed to show the new title and rows and to reach OnAfterRenderAsync with show set.
        StateHasChanged();
        return pending.Task;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!show) return;
        // Cleared before any await, so a render that happens during the JS import does not open
        // the dialog a second time.
        show = false;
        try
        {
            module ??= await JS.InvokeAsync<IJSObjectReference>(
                "import", "./_content/SelneVik.Shared/cash-confirmation.js");
            await module.InvokeVoidAsync("open", dialog);
        }
        catch (Exception ex)
        {
            // If the import or the open call fails, the pending task faults with that exception,
            // so the caller's await throws instead of waiting indefinitely.
            var completion = pending;
            pending = null;
            completion?.TrySetException(ex);
        }
    }

    private async Task Close(bool confirmed)
    {
        // Ignores clicks when nothing is pending, when the module never loaded, or when a close is
        // already in progress.
        if (pending == null || module == null || closing) return;
        closing = true;
        answer = confirmed;
        // The task is not completed here; completion waits for the dialog's close event, which
        // Closed handles.
        await module.InvokeVoidAsync("close", dialog);
    }

    private void Closed()
    {
        // Escape, fondo o botones convergen al mismo resultado seguro.
        var completion = pending;
        // Cleared before completing, so a new Ask made by the caller after its await is accepted.
        pending = null;
        completion?.TrySetResult(answer);
    }

    public async ValueTask DisposeAsync()
    {
        // Resolves an outstanding confirmation as false so the caller does not hang after the
        // component is gone.
        pending?.TrySetResult(false);
        pending = null;
        if (module != null)
        {
            // JSDisconnectedException is ignored because the JavaScript side may already be
            // disconnected when the component is disposed.
            try { await module.DisposeAsync(); } catch (JSDisconnectedException) { }
        }
    }
}
