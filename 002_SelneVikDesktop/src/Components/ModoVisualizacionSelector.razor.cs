/*
 * Shows a dialog for switching display mode. Clásico is always offered, the tablet and mobile
 * restaurant views are enabled only when Permitido, and mobile POS is listed only when
 * PosPermitido. Opening and closing go through a JavaScript module that receives the captured
 * dialog element. While Modo.Estado.Ocupado is true a notice replaces the options. Choosing a mode
 * applies it through the service, closes the dialog and navigates to "/" for mobile POS or
 * "/restaurante" for the restaurant views.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using SelneVik.Contracts;
using SelneVik.Desktop.Services;
using SelneVik.Shared.Clients;

namespace SelneVik.Desktop.Components;

/// Modal cerrable para cambiar presentación por usuario y por equipo sin afectar sesión ni impresoras.
public class ModoVisualizacionSelector:ComponentBase
{
    [Inject]NavigationManager Navigation{get;set;}=null!;[Inject]IJSRuntime JS{get;set;}=null!;
    [Inject]ModoVisualizacionService Modo{get;set;}=null!;[Inject]PosApiClient Api{get;set;}=null!;
    [Parameter]public bool Permitido{get;set;}
    [Parameter]public bool PosPermitido{get;set;}
    /// <summary>
    /// Filled by the element reference capture during rendering, so Abrir has a real element to
    /// pass only after the component has rendered once.
    /// </summary>
    ElementReference dialog;
    /// <summary>
    /// While true, the close button is disabled, Cerrar does nothing and closedby becomes "none".
    /// </summary>
    bool guardando;
    bool confirmarDescarte;
    string? error;

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0,"dialog");b.AddAttribute(1,"class","mobile-mode-dialog");
        // The dialog's cancel event goes through Cerrar too, so it follows the same guardando rule
        // as the close button.
        b.AddAttribute(2,"oncancel",EventCallback.Factory.Create<EventArgs>(this,Cerrar));
        // "none" gives the user no browser way to close the dialog; "closerequest" allows close
        // requests such as Escape.
        b.AddAttribute(3,"closedby",guardando?"none":"closerequest");
        b.AddElementReferenceCapture(4,r=>dialog=r);
        b.OpenElement(5,"header");
        b.AddMarkupContent(6,"<div><span>ESTE USUARIO · ESTE DISPOSITIVO</span><h2>Modo de visualización</h2></div>");
        b.OpenElement(7,"button");b.AddAttribute(8,"type","button");b.AddAttribute(9,"class","modal-close");b.AddAttribute(10,"aria-label","Cerrar");b.AddAttribute(11,"title","Cerrar");
        b.AddAttribute(12,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,Cerrar));b.AddAttribute(13,"disabled",guardando);
        b.AddMarkupContent(14,"<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"m6 6 12 12M18 6 6 18\"></path></svg>");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(15,"<p>Conserva tu sesión, sucursal e impresoras. El cambio solo afecta la presentación.</p>");
        if(error is not null){b.OpenElement(16,"p");b.AddAttribute(17,"role","alert");b.AddAttribute(18,"class","alerta");b.AddContent(19,error);b.CloseElement();}
        // While an operation is still being saved, no mode buttons are rendered, so the only
        // action offered is closing.
        if(Modo.Estado.Ocupado)
        {
            b.OpenElement(20,"div");b.AddAttribute(21,"class","mobile-mode-warning");
            b.AddMarkupContent(22,"<strong>Guardando la operación en curso</strong>");
            b.AddMarkupContent(23,"<p>Espera unos segundos y vuelve a intentarlo. Tus datos se conservan.</p>");
            b.OpenElement(24,"button");b.AddAttribute(25,"type","button");b.AddAttribute(26,"class","btn");b.AddAttribute(27,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,Cerrar));b.AddContent(28,"Permanecer en la operación");b.CloseElement();
            b.CloseElement();
        }
        else
        {
            // The pending-draft note sits above the options and does not disable any of them.
            if(Modo.Estado.Borrador)b.AddMarkupContent(29,"<p class=\"mobile-mode-note\" role=\"status\">Tienes productos por enviar. Quedan guardados en este dispositivo y los retomas al abrir la cuenta.</p>");
            b.OpenElement(30,"div");b.AddAttribute(31,"class","view-mode-group");
            b.AddMarkupContent(32,"<h3>Restaurante</h3>");
            b.AddMarkupContent(33,"<p>Elige cómo quieres trabajar en este dispositivo.</p>");

            b.OpenElement(34,"button");b.AddAttribute(35,"type","button");
            // Clásico is marked by comparing Modo.Modo, while the other options use the service's
            // Tablet, Movil and MovilPos flags.
            b.AddAttribute(36,"class","mobile-mode-option "+(Modo.Modo==ModoVisualizacion.Clasico?"selected":""));
            b.AddAttribute(37,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,()=>Elegir(ModoVisualizacion.Clasico)));
            b.AddMarkupContent(38,"<strong>Clásico</strong>");
            b.AddMarkupContent(39,"<span>Vista completa de operación y configuración.</span>");
            b.AddMarkupContent(40,"<small>La presentación habitual de SELNEVIK.</small>");
            b.CloseElement();

            // A disabled button blocks the click in the browser, and Elegir repeats the same
            // permission check on its own.
            b.OpenElement(42,"button");b.AddAttribute(43,"type","button");b.AddAttribute(44,"disabled",!Permitido);
            b.AddAttribute(45,"class","mobile-mode-option "+(Modo.Tablet?"selected":""));
            b.AddAttribute(46,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,()=>Elegir(ModoVisualizacion.TabletRestaurante)));
            b.AddMarkupContent(47,"<strong>Tablet</strong>");
            b.AddMarkupContent(48,"<span>Mesas, productos y cuenta visibles al mismo tiempo.</span>");
            b.OpenElement(49,"small");b.AddContent(50,Permitido?"Tres productos por fila y acceso a todas las opciones de la cuenta.":"Requiere acceso al módulo Restaurante.");b.CloseElement();
            b.CloseElement();

            b.OpenElement(52,"button");b.AddAttribute(53,"type","button");b.AddAttribute(54,"disabled",!Permitido);
            b.AddAttribute(55,"class","mobile-mode-option "+(Modo.Movil?"selected":""));
            b.AddAttribute(56,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,()=>Elegir(ModoVisualizacion.MovilRestaurante)));
            b.AddMarkupContent(57,"<strong>Móvil</strong>");
            b.AddMarkupContent(58,"<span>Mesas, agregar productos y cuenta paso a paso.</span>");
            b.OpenElement(59,"small");b.AddContent(60,Permitido?"Interfaz compacta para teléfonos.":"Requiere acceso al módulo Restaurante.");b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            // The POS option sits in a collapsed details element and is left out entirely without
            // PosPermitido, so it needs no disabled state.
            if(PosPermitido)
            {
                b.OpenElement(61,"details");b.AddAttribute(62,"class","view-mode-pos");
                b.AddMarkupContent(63,"<summary>Vista móvil del Punto de venta</summary>");
                b.OpenElement(64,"button");b.AddAttribute(65,"type","button");
                b.AddAttribute(66,"class","mobile-mode-option "+(Modo.MovilPos?"selected":""));
                b.AddAttribute(67,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,()=>Elegir(ModoVisualizacion.MovilPos)));
                b.AddMarkupContent(68,"<strong>Móvil POS</strong>");
                b.AddMarkupContent(69,"<span>Venta en mostrador y cobro táctil.</span>");
                b.AddMarkupContent(70,"<small>Para operar el módulo Punto de venta.</small>");
                b.CloseElement();
                b.CloseElement();
            }
        }
        b.CloseElement();
    }

    /// <summary>
    /// Imports the module on every call, invokes the named export ("open" or "close") with the
    /// dialog element, and disposes the module reference in finally even when that call throws.
    /// </summary>
    async Task Modulo(string accion){var m=await JS.InvokeAsync<IJSObjectReference>("import","./_content/SelneVik.Shared/cash-confirmation.js");try{await m.InvokeVoidAsync(accion,dialog);}finally{if(m is not null)await m.DisposeAsync();}}
    /// <summary>
    /// Clears any earlier error before showing the dialog, then re-renders so the stale alert
    /// paragraph disappears.
    /// </summary>
    public async Task Abrir(){error=null;confirmarDescarte=false;await Modulo("open");await InvokeAsync(StateHasChanged);}
    /// <summary>
    /// Skipping close while guardando keeps the dialog open for the whole save or discard.
    /// </summary>
    async Task Cerrar(){if(!guardando)await Modulo("close");}
    async Task Elegir(ModoVisualizacion modo)
    {
        // Restaurant views need Permitido and MovilPos needs PosPermitido; Clásico always passes.
        // For example, with Permitido false, choosing TabletRestaurante returns before the mode
        // changes.
        if(((modo is ModoVisualizacion.MovilRestaurante or ModoVisualizacion.TabletRestaurante)&&!Permitido)||(modo==ModoVisualizacion.MovilPos&&!PosPermitido))return;
        // The mode changes before the dialog closes. If Cambiar throws, the dialog stays open and
        // the message goes to error, which Blazor shows when it re-renders after the click
        // handler.
        try{Modo.Cambiar(modo);await Cerrar();
            // Clásico changes the mode without navigating; replace:false keeps the previous page
            // in browser history.
            if(modo==ModoVisualizacion.MovilPos)Navigation.NavigateTo("/",forceLoad:false,replace:false);
            else if(modo is ModoVisualizacion.MovilRestaurante or ModoVisualizacion.TabletRestaurante)Navigation.NavigateTo("/restaurante",forceLoad:false,replace:false);
        }catch(Exception ex){error=ex.Message;}
    }
    async Task GuardarPendiente()
    {
        guardando=true;error=null;
        try{if(Modo.GuardarBorrador is null||!await Modo.GuardarBorrador())error="El pedido no se pudo confirmar. Revisa la cuenta y reintenta; el borrador se conserva.";}
        catch(Exception ex){error=ex.Message;}
        finally{guardando=false;await InvokeAsync(StateHasChanged);}
    }
    async Task DescartarPendiente()
    {
        guardando=true;
        try{if(Modo.DescartarBorrador is not null)await Modo.DescartarBorrador();}
        catch(Exception ex){error=ex.Message;}
        finally{guardando=false;}
    }
}
