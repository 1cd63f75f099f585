/*
 * A card that shows and edits one cash-closing setting: whether the register may be closed while
 * there are open accounts. OnInitializedAsync loads the current value through PosApiClient into
 * _permitirCierreConCuentas, and the checkbox binds to that field in both directions. The button
 * calls GuardarPoliticaCierreAsync, which sends the value and stores the one the server returns.
 * Three flags drive the markup: _guardandoCierre disables the controls during a save,
 * _cierreGuardado shows a saved notice, and _errorCierre shows an alert with the exception
 * message.
 */
#pragma warning disable 1591

namespace SelneVik.Shared.Components
{
    using global::Microsoft.AspNetCore.Components;
    using global::Microsoft.AspNetCore.Components.Forms;
    using global::Microsoft.AspNetCore.Components.Routing;
    using global::Microsoft.AspNetCore.Components.Web;
    using global::Microsoft.JSInterop;
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Net.Http;
    using global::System.Net.Http.Json;
    using global::System.Threading.Tasks;
    using global::SelneVik.Shared;
    using global::SelneVik.Shared.Clients;
    using global::SelneVik.Shared.Components;
    using global::SelneVik.Contracts;


    public partial class PoliticaCierreCaja : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        #pragma warning disable 1998
        /// <summary>
        /// The sequence numbers 0 to 26 are fixed constants for each position in the markup, and
        /// the renderer diffs on them, so they must stay the same from one render to the next.
        /// </summary>
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "section");
            __builder.AddAttribute(1, "class", "cash-config-card card");
            __builder.AddAttribute(2, "aria-label", "Política de cierre de caja");
            __builder.OpenElement(3, "label");
            __builder.AddAttribute(4, "class", "cash-config-option");
            __builder.OpenElement(5, "input");
            __builder.AddAttribute(6, "type", "checkbox");
            // The checkbox is locked while a save is running, so the value cannot change between
            // sending it and receiving the stored result.
            __builder.AddAttribute(7, "disabled", 
#nullable restore
#line (3,34)-(3,52) 29 "SelneVik/SelneVik.Shared/Components/PoliticaCierreCaja.razor"
_guardandoCierre

#line default
#line hidden
#nullable disable
            );
            // Renders the field as the checked state, and the onchange binder writes the box's new
            // state back. SetUpdatesAttributeName marks checked as the attribute that this event
            // updates.
            __builder.AddAttribute(8, "checked", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(
#nullable restore
#line (4,19)-(4,43) 30 "SelneVik/SelneVik.Shared/Components/PoliticaCierreCaja.razor"
_permitirCierreConCuentas

#line default
#line hidden
#nullable disable
            ));
            // Ticking the box only changes the local field and sends nothing to the server. The
            // value is stored only when the save button is pressed.
            __builder.AddAttribute(9, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(__value => 
#nullable restore
#line (4,44)-(4,67) 30 "SelneVik/SelneVik.Shared/Components/PoliticaCierreCaja.razor"
                          _permitirCierreConCuentas = __value

#line default
#line hidden
#nullable disable
                , 
#nullable restore
#line (4,19)-(4,43) 30 "SelneVik/SelneVik.Shared/Components/PoliticaCierreCaja.razor"
_permitirCierreConCuentas

#line default
#line hidden
#nullable disable
            ), _permitirCierreConCuentas, global::System.Globalization.CultureInfo.InvariantCulture));
            __builder.SetUpdatesAttributeName("checked");
            __builder.CloseElement();
            __builder.AddContent(10, " ");
            __builder.AddMarkupContent(11, "<strong>Permitir cerrar caja con cuentas abiertas</strong>");
            __builder.CloseElement();
            __builder.AddMarkupContent(12, "\r\n    ");
            __builder.AddMarkupContent(13, "<small>Si está desactivado, no se puede cerrar caja mientras haya cuentas abiertas de mesa, persona, para llevar o delivery en la sucursal.</small>\r\n    ");
            __builder.OpenElement(14, "div");
            __builder.AddAttribute(15, "class", "cash-config-actions");
            __builder.OpenElement(16, "button");
            __builder.AddAttribute(17, "type", "button");
            __builder.AddAttribute(18, "class", "soft-button");
            __builder.AddAttribute(19, "disabled", 
#nullable restore
#line (9,40)-(9,58) 34 "SelneVik/SelneVik.Shared/Components/PoliticaCierreCaja.razor"
_guardandoCierre

#line default
#line hidden
#nullable disable
            );
            // Because the callback is bound to this component, the component renders again once
            // the save task finishes, which shows the flags set after the await.
            __builder.AddAttribute(20, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line (9,73)-(9,107) 34 "SelneVik/SelneVik.Shared/Components/PoliticaCierreCaja.razor"
GuardarPoliticaCierreAsync

#line default
#line hidden
#nullable disable
            ));
            __builder.AddMarkupContent(21, "Guardar política");
            __builder.CloseElement();
#nullable restore
#line (10,6)-(10,34) 34 "SelneVik/SelneVik.Shared/Components/PoliticaCierreCaja.razor"
 // The notice reflects only the latest attempt: the flag is cleared at the start of each save and
 // set only after a successful response.
 if (_cierreGuardado) {

#line default
#line hidden
#nullable disable
            __builder.AddMarkupContent(22, "<span class=\"muted\">Guardado.</span>");
#nullable restore
#line (11,6)-(13,5) 34 "SelneVik/SelneVik.Shared/Components/PoliticaCierreCaja.razor"
}

#line default
#line hidden
#nullable disable
#nullable restore
#line (14,6)-(14,31) 36 "SelneVik/SelneVik.Shared/Components/PoliticaCierreCaja.razor"
 // The same field carries both load and save failures, so one alert covers either.
 if (_errorCierre != null) {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(23, "span");
            __builder.AddAttribute(24, "class", "alerta");
            __builder.AddAttribute(25, "role", "alert");
            __builder.AddContent(26, 
#nullable restore
#line (16,38)-(16,52) 38 "SelneVik/SelneVik.Shared/Components/PoliticaCierreCaja.razor"
_errorCierre

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
#nullable restore
#line (18,5)-(20,5) 38 "SelneVik/SelneVik.Shared/Components/PoliticaCierreCaja.razor"
}

#line default
#line hidden
#nullable disable
            // Closes the actions div and then the outer section.
            __builder.CloseElement();
            __builder.CloseElement();
        }
        #pragma warning restore 1998
#nullable restore
#line (23,13)-(23,16) 42 "SelneVik/SelneVik.Shared/Components/PoliticaCierreCaja.razor"
       

    /// <summary>
    /// Bound to the checkbox. It stays false if the initial load fails.
    /// </summary>
    private bool _permitirCierreConCuentas;
    private bool _guardandoCierre;
    private bool _cierreGuardado;
    private string? _errorCierre;

    [Inject] private PosApiClient Api { get; set; } = default!;

    /// <summary>
    /// A failed load leaves the checkbox at false with the error visible, and the load is not
    /// retried.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            var config = await Api.GetConfiguracionCierreCaja();
            _permitirCierreConCuentas = config.PermitirConCuentasAbiertas;
        }
        catch (Exception ex)
        {
            _errorCierre = ex.Message;
        }
    }

    /// <summary>
    /// The flags are reset before the await, so the render during the request shows disabled
    /// controls and no stale notice or error.
    /// </summary>
    private async Task GuardarPoliticaCierreAsync()
    {
        _guardandoCierre = true;
        _cierreGuardado = false;
        _errorCierre = null;
        try
        {
            var res = await Api.SaveConfiguracionCierreCaja(_permitirCierreConCuentas);
            // Takes the server's returned value rather than keeping the local one, so the checkbox
            // shows what was actually stored.
            _permitirCierreConCuentas = res.PermitirConCuentasAbiertas;
            _cierreGuardado = true;
        }
        catch (Exception ex)
        {
            _errorCierre = ex.Message;
        }
        finally
        {
            // Runs on success and failure alike, so the controls are enabled again even after an
            // exception.
            _guardandoCierre = false;
        }
    }

#line default
#line hidden
#nullable disable
    }
}
#pragma warning restore 1591
