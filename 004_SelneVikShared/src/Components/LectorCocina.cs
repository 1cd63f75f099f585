/*
 * Confirms kitchen orders from QR scans. A keyboard-emulating scanner types into a text input and
 * its Enter key submits the form, which runs Escanear. Escanear reduces the read to an order value
 * and sends it to Api.ConfirmarCocinaQr, then shows either the result or the error message. An
 * Orden parameter is processed the same way after render, once for each distinct value. Every
 * attempt clears the input and sets a flag so the next render puts focus back on it for the
 * following scan.
 */
using SelneVik.Shared.Clients;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace SelneVik.Shared.Components;

public class LectorCocina:ComponentBase
{
    [Inject]IJSRuntime JS{get;set;}=default!;
    [Inject]PosApiClient Api{get;set;}=default!;

    /// <summary>
    /// The value is handled in OnAfterRenderAsync, not when parameters are set, and is compared
    /// with procesada so each new value is processed only once.
    /// </summary>
    [Parameter]public string? Orden{get;set;}

    private ElementReference entrada;
    string lectura="";
    string? aviso;
    /// <summary>
    /// busy blocks re-entry and disables the input and button. error picks the red or green
    /// background for the message. enfocar asks the next render to refocus the input.
    /// </summary>
    bool busy,error,enfocar;
    string? procesada;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Repeated renders with the same Orden do nothing. A different non-blank value is copied
        // into lectura and scanned.
        if(!string.IsNullOrWhiteSpace(Orden)&&Orden!=procesada)
        {
            procesada=Orden;
            lectura=Orden;
            await Escanear();
            await InvokeAsync(StateHasChanged);
        }
        // Focus is needed on the first render and after every scan, because the input was disabled
        // while busy.
        if(firstRender||enfocar)
        {
            enfocar=false;
            // Focus errors are ignored, for example when the element is not available.
            try{await entrada.FocusAsync();}catch{}
        }
    }

    private async Task Escanear()
    {
        // Blank reads and reads that arrive while a call is still running are ignored.
        if(busy||string.IsNullOrWhiteSpace(lectura))return;
        busy=true;error=false;
        try
        {
            var value=lectura.Trim();
            // A full URL is accepted only with https and this exact path; any other URL is
            // rejected. Text that is not an absolute URL is sent as it is.
            if(Uri.TryCreate(value,UriKind.Absolute,out var url))
            {
                if(url.Scheme!="https"||url.AbsolutePath!="/restaurante/cocina-escanear")throw new InvalidOperationException("El QR no corresponde a una orden de cocina.");
                // Takes the first "orden=" parameter, and [6..] skips those six characters.
                // "...cocina-escanear?x=1&orden=A%2FB" yields "A/B". Without the parameter, an
                // empty string is passed on.
                var claim=url.Query.TrimStart('?').Split('&').FirstOrDefault(p=>p.StartsWith("orden=",StringComparison.Ordinal));
                value=claim is null?"":Uri.UnescapeDataString(claim[6..]);
            }
            var resultado=await Api.ConfirmarCocinaQr(value);
            // The 0.#### format shows up to four decimals: 2.5 prints as "2.5" and 3 as "3".
            aviso=$"{(resultado.YaEstabaLista?"Ya estaba lista":"ORDEN LISTA")} · {resultado.Cantidad:0.####} × {resultado.Producto}";
        }
        catch(Exception ex)
        {
            // Any failure, whether from validation or from the API call, is shown as a red
            // message.
            error=true;aviso=ex.Message;
        }
        finally
        {
            // The input is cleared even after an error, so the next scan starts from an empty
            // field.
            lectura="";
            busy=false;
            enfocar=true;
        }
        await InvokeAsync(StateHasChanged);
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", "card");
        __builder.AddAttribute(2, "style", "max-width:700px;margin:auto");
        __builder.AddMarkupContent(3, "<h1>Lector de órdenes de cocina</h1>\r\n    ");
        __builder.AddMarkupContent(4, "<p>Escanea el QR del ticket con un lector configurado como teclado y terminador Enter. La orden se marcará como lista al recibir la lectura.</p>\r\n    ");
        __builder.OpenElement(5, "form");
        __builder.AddAttribute(6, "onsubmit", EventCallback.Factory.Create<EventArgs>(this,Escanear));
        // Prevents the browser from submitting the form, so Enter only runs Escanear.
        __builder.AddEventPreventDefaultAttribute(7, "onsubmit", true);
        __builder.OpenElement(8, "label");
        __builder.AddContent(9, "QR de la orden");
        __builder.OpenElement(10, "input");
        __builder.AddAttribute(11, "type", "text");
        __builder.AddAttribute(12, "autocomplete", "off");
        __builder.AddAttribute(13, "autocapitalize", "off");
        __builder.AddAttribute(14, "spellcheck", "false");
        __builder.AddAttribute(15, "maxlength", "4000");
        __builder.AddAttribute(16, "disabled", busy);
        __builder.AddAttribute(17, "placeholder", "Esperando lectura…");
        __builder.AddAttribute(18, "style", "width:100%;box-sizing:border-box;min-height:54px");
        __builder.AddAttribute(19, "value", BindConverter.FormatValue(lectura));
        // Bound on each input event so that lectura already holds the full scan when the scanner's
        // Enter submits the form.
        __builder.AddAttribute(20, "oninput", EventCallback.Factory.CreateBinder(this, __value => lectura = __value, lectura));
        __builder.SetUpdatesAttributeName("value");
        __builder.AddElementReferenceCapture(21, __value => entrada = __value);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(22, "\r\n        ");
        __builder.OpenElement(23, "button");
        __builder.AddAttribute(24, "type", "submit");
        __builder.AddAttribute(25, "disabled", busy);
        __builder.AddContent(26, busy?"Procesando…":"Procesar lectura");
        __builder.CloseElement();
        __builder.CloseElement();
        if (aviso != null) {
            __builder.OpenElement(27, "div");
            __builder.AddAttribute(28, "role", "status");
            __builder.AddAttribute(29, "style", "margin-top:20px;padding:20px;border-radius:12px;background:"+(error?"#ffeded":"#e6f6eb")+";color:#17384c;font-size:1.2rem");
            __builder.AddContent(30, aviso);
            __builder.CloseElement();
        }
        __builder.AddMarkupContent(31, "<a href=\"/restaurante\">Volver a restaurante</a>");
        __builder.CloseElement();
    }
}
