/*
 * Lists the restaurant accounts kept on this device that still wait for reconciliation with the
 * server, and lets the operator resolve each one. Accounts come from the API client, and local
 * sale totals come from LocalPos. The table offers actions per row. Choosing a row opens a detail
 * panel and runs a server lookup, either automatic or by a typed central folio. The result can
 * then be confirmed, accepted at the server amount, or discarded. Every action shares one busy
 * flag and clears old messages first. On success it reloads the lists; on failure it shows the
 * exception message.
 */
using SelneVik.Contracts.Offline; using SelneVik.Offline; using SelneVik.Shared.Clients;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering; using Microsoft.AspNetCore.Components.Web;
namespace SelneVik.Desktop.Components.Pages;
[Route("/sincronizacion/restaurante")]
public class CotejoRestaurante: ComponentBase
{
    [Inject] private LocalPos Local{get;set;}=null!; [Inject] private PosApiClient Api{get;set;}=null!;
    /// <summary>
    /// cuentas is the pending list shown in the table. importes maps a local sale Id to its ticket
    /// total; Importe reads it. Actualizar refills both together.
    /// </summary>
    List<CuentaRestauranteLocal> cuentas=[]; Dictionary<Guid,decimal> importes=[];
    /// <summary>
    /// seleccion drives the detail panel and resultado holds the last server answer for it. error
    /// and aviso are the alert and status lines. ocupado is set during every server call: it
    /// disables the buttons and makes each handler return early.
    /// </summary>
    CuentaRestauranteLocal? seleccion; PosApiClient.ResultadoCotejo? resultado; string folio=""; string? error; string? aviso; bool ocupado;
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position, so the render diff can match frames
        // between renders; the loop body reuses the same numbers for every row.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1,"ChildContent",(RenderFragment)(titulo=>titulo.AddMarkupContent(2,"Cotejo de cuentas locales · SELNEVIK")));
        builder.CloseComponent();
        builder.AddMarkupContent(3,"<p><a href=\"sincronizacion\">← Ventas locales</a></p>\r\n");
        builder.OpenElement(4,"header");builder.AddAttribute(5,"class","reconcile-head");
        builder.AddMarkupContent(6,"<div><span class=\"reconcile-eyebrow\">RECUPERACIÓN DE OPERACIÓN</span><h1>Resolver cuentas pendientes</h1><p>Revisa cada diferencia antes de volver a cobrar. La cuenta local se conserva y no se duplica la venta.</p></div>");
        builder.OpenElement(7,"span");builder.AddAttribute(8,"class","reconcile-count");
        // The plural is built by appending "s" unless the count is exactly 1, so 0 gives "0
        // pendientes" and 1 gives "1 pendiente".
        builder.AddContent(9,cuentas.Count);builder.AddContent(10," pendiente");builder.AddContent(11,cuentas.Count==1?"":"s");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(12,"<section class=\"reconcile-guide\" aria-label=\"Cómo resolver una cuenta pendiente\"><div class=\"guide-step active\"><b>1</b><span><strong>Selecciona</strong><small>Abre el detalle de la cuenta local.</small></span></div><div class=\"guide-step\"><b>2</b><span><strong>Compara</strong><small>Consulta el ticket que existe en línea.</small></span></div><div class=\"guide-step\"><b>3</b><span><strong>Resuelve</strong><small>Relaciona, sube o descarta con motivo.</small></span></div></section>\r\n");
        builder.AddMarkupContent(13,"<p class=\"reconcile-note\"><strong>¿Qué opción elegir?</strong> Si el ticket ya existe en línea, usa «Aceptar importe en línea». Si no existe, usa «Subir cuenta local». Solo descarta cuando confirmes que la cuenta ya no debe conservarse.</p>");
        // When Api.SesionLocal is true, the row actions and the upload button are disabled. The
        // lookup, confirm and discard buttons in the detail panel still follow only ocupado.
        if(Api.SesionLocal){builder.AddMarkupContent(14,"<p role=\"alert\">Vuelve a iniciar sesión con internet usando la cuenta que registró estas operaciones.</p>");}
        if(error!=null){builder.OpenElement(15,"p");builder.AddAttribute(16,"role","alert");builder.AddContent(17,error);builder.CloseElement();}
        if(aviso!=null){builder.OpenElement(18,"p");builder.AddAttribute(19,"role","status");builder.AddContent(20,aviso);builder.CloseElement();}
        if(cuentas.Count==0){builder.AddMarkupContent(21,"<p>No hay cuentas de Restaurante pendientes para esta sesión.</p>");}
        else
        {
            builder.OpenElement(22,"div");builder.AddAttribute(23,"class","table-scroll reconcile-table-wrap");
            builder.OpenElement(24,"table");
            builder.AddMarkupContent(25,"<thead><tr><th>Cuenta local</th><th>Último cambio</th><th>Importe</th><th>Estado</th><th></th></tr></thead>");
            builder.OpenElement(26,"tbody");
            foreach(var cuenta in cuentas)
            {
                var conflicto=cuenta.EstadoSincronizacion=="CONFLICTO";
                // SetKey on the account Id keeps each row tied to its account when the list is
                // reloaded and rows shift.
                builder.OpenElement(27,"tr");builder.AddAttribute(28,"class",conflicto?"reconcile-conflict":"");builder.SetKey(cuenta.Cuenta.Id);
                builder.OpenElement(29,"td");
                builder.OpenElement(30,"strong");builder.AddContent(31,cuenta.Cuenta.Mesa??"Para llevar");builder.CloseElement();
                // Shown only when the account has a local sale; "N" formats the Guid as 32 digits
                // without hyphens, after the "L-" prefix.
                if(cuenta.Venta!=null){builder.OpenElement(32,"div");builder.AddContent(33,"L-");builder.AddContent(34,cuenta.Venta.Id.ToString("N"));builder.CloseElement();}
                builder.OpenElement(35,"small");builder.AddAttribute(36,"class","reconcile-subtext");
                builder.AddMarkupContent(37,"Cuenta local · ");builder.AddContent(38,cuenta.Cuenta.Lineas.Count);builder.AddContent(39," producto");builder.AddContent(40,cuenta.Cuenta.Lineas.Count==1?"":"s");
                builder.CloseElement();
                builder.CloseElement();
                // UltimoCambio is converted to local time and shown in the current culture's short
                // date and time pattern.
                builder.OpenElement(41,"td");builder.AddContent(42,cuenta.UltimoCambio.ToLocalTime().ToString("g"));builder.CloseElement();
                builder.OpenElement(43,"td");builder.AddContent(44,Importe(cuenta).ToString("C2"));builder.CloseElement();
                builder.OpenElement(45,"td");
                builder.OpenElement(46,"span");builder.AddAttribute(47,"class","reconcile-status "+(conflicto?"status-conflict":"status-pending"));builder.AddContent(48,conflicto?"Requiere decisión":"Pendiente");builder.CloseElement();
                if(cuenta.Error!=null){builder.OpenElement(49,"div");builder.AddAttribute(50,"class","reconcile-error");builder.AddContent(51,cuenta.Error);builder.CloseElement();}
                builder.CloseElement();
                builder.OpenElement(52,"td");builder.AddAttribute(53,"class","reconcile-actions");
                builder.OpenElement(54,"button");builder.AddAttribute(55,"class","primary-action");builder.AddAttribute(56,"type","button");builder.AddAttribute(57,"disabled",ocupado||Api.SesionLocal);
                // The lambda captures this row's cuenta, so each button acts on its own account;
                // Elegir also starts a server lookup right away.
                builder.AddAttribute(58,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,()=>Elegir(cuenta)));
                builder.AddContent(59,"Revisar cuenta");builder.CloseElement();
                builder.OpenElement(60,"button");builder.AddAttribute(61,"type","button");builder.AddAttribute(62,"disabled",ocupado||Api.SesionLocal);
                builder.AddAttribute(63,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,()=>SubirCuentaDirecta(cuenta)));
                builder.AddMarkupContent(64,"No existe en línea · subir");builder.CloseElement();
                // Deletion is offered only when PuedeEliminar holds; EliminarCuenta checks it
                // again at click time.
                if(PuedeEliminar(cuenta))
                {
                    builder.OpenElement(65,"button");builder.AddAttribute(66,"type","button");builder.AddAttribute(67,"disabled",ocupado||Api.SesionLocal);
                    builder.AddAttribute(68,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,()=>EliminarCuenta(cuenta)));
                    builder.AddMarkupContent(69,"Eliminar pendiente vacío");builder.CloseElement();
                }
                if(conflicto)
                {
                    builder.OpenElement(70,"button");builder.AddAttribute(71,"type","button");builder.AddAttribute(72,"disabled",ocupado||Api.SesionLocal);
                    builder.AddAttribute(73,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,()=>DescartarCuentaDirecta(cuenta)));
                    builder.AddMarkupContent(74,"Descartar cuenta");builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        // The detail panel renders only while an account is selected; successful upload, confirm
        // or discard clears seleccion and hides it.
        if(seleccion is{} actual)
        {
            builder.OpenElement(75,"section");builder.AddAttribute(76,"class","card");
            builder.OpenElement(77,"div");builder.AddAttribute(78,"class","reconcile-detail-head");
            builder.OpenElement(79,"div");
            builder.AddMarkupContent(80,"<span class=\"reconcile-eyebrow\">DETALLE LOCAL</span>");
            builder.OpenElement(81,"h2");builder.AddContent(82,actual.Cuenta.Mesa??"Para llevar");builder.AddMarkupContent(83," · ");builder.AddContent(84,Importe(actual).ToString("C2"));builder.CloseElement();
            builder.AddMarkupContent(85,"<p>Este importe está guardado en este equipo. Todavía no se ha confirmado como venta central.</p>");
            builder.CloseElement();
            builder.AddMarkupContent(86,"<span class=\"reconcile-local-badge\">No duplicar cobro</span>");
            builder.CloseElement();
            builder.AddMarkupContent(87,"<div class=\"reconcile-choice\"><div><strong>Busca el registro equivalente</strong><small>Se intentará encontrar la misma comanda automáticamente. Si el cobro se hizo desde otro equipo, captura su folio central.</small></div></div>\r\n");
            builder.OpenElement(88,"form");
            // Submitting the form runs a lookup, not a confirmation, using whatever is typed in
            // folio; an empty folio leaves the search to the server.
            builder.AddAttribute(89,"onsubmit",EventCallback.Factory.Create<EventArgs>(this,()=>Consultar(false)));
            // Prevents the browser's default form submission, so only the callback runs and the
            // page is not reloaded.
            builder.AddEventPreventDefaultAttribute(90,"onsubmit",true);
            builder.OpenElement(91,"label");builder.AddContent(92,"Folio central alternativo");
            builder.OpenElement(93,"input");builder.AddAttribute(94,"maxlength","80");builder.AddAttribute(95,"value",folio);
            // Each keystroke goes to CambiarFolio, which also drops the previous result, so a
            // confirm button from an older lookup cannot remain next to new text.
            builder.AddAttribute(96,"oninput",EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this,CambiarFolio));
            builder.AddAttribute(97,"disabled",ocupado);builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(98,"\r\n");
            builder.OpenElement(99,"button");builder.AddAttribute(100,"class","primary-action");builder.AddAttribute(101,"type","submit");builder.AddAttribute(102,"disabled",ocupado);builder.AddContent(103,"Consultar servidor");builder.CloseElement();
            builder.AddMarkupContent(104,"\r\n");
            builder.OpenElement(105,"button");builder.AddAttribute(106,"type","button");builder.AddAttribute(107,"disabled",ocupado||Api.SesionLocal);
            builder.AddAttribute(108,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,SubirCuenta));
            builder.AddMarkupContent(109,"No existe en línea · subir cuenta");builder.CloseElement();
            builder.CloseElement();
            if(resultado is{} r)
            {
                builder.OpenElement(110,"p");builder.AddContent(111,r.Mensaje);builder.AddContent(112," ");
                builder.AddContent(113,r.EstadoCentral==null?"":"Estado de la comanda central: "+r.EstadoCentral+".");builder.CloseElement();
                if(r.Folio!=null)
                {
                    builder.OpenElement(114,"div");builder.AddAttribute(115,"class","reconcile-server-result");
                    builder.AddMarkupContent(116,"<span class=\"reconcile-eyebrow\">REGISTRO EN LÍNEA ENCONTRADO</span>");
                    builder.OpenElement(117,"strong");builder.AddContent(118,r.Folio);builder.AddMarkupContent(119," · ");builder.AddContent(120,r.Total?.ToString("C2"));builder.CloseElement();
                    builder.OpenElement(121,"span");builder.AddContent(122,r.FormaPago);builder.AddMarkupContent(123," · ");builder.AddContent(124,r.Cajero);builder.AddMarkupContent(125," · ");builder.AddContent(126,r.Fecha?.ToLocalTime().ToString("g"));builder.CloseElement();
                    builder.CloseElement();
                }
                // The confirm button appears if the server allows it and either there is no local
                // sale or both totals match. Example: local 250 and server 250 shows it; server
                // 260 shows the alert below instead. A null server Total never equals the local
                // amount.
                if(r.PuedeConfirmar && (actual.Venta==null || r.Total==Importe(actual)))
                {
                    builder.OpenElement(127,"button");builder.AddAttribute(128,"type","button");builder.AddAttribute(129,"disabled",ocupado);
                    builder.AddAttribute(130,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,()=>Consultar(true)));
                    // With no folio the confirmation just marks the account resolved; otherwise it
                    // links the account to that central ticket.
                    builder.AddContent(131,r.Folio==null?"Marcar cuenta resuelta":"Confirmar relación con "+r.Folio);builder.CloseElement();
                }
                else if(r.PuedeConfirmar){builder.AddMarkupContent(132,"<p role=\"alert\">El importe del ticket local difiere del importe central. La cuenta sigue pendiente.</p>");}
                // The lifted comparison treats a null Total as different, so a found folio without
                // a total also shows this block. Example: local 240 and server 250 shows both
                // amounts and both choices.
                if(r.Folio!=null && r.Total!=Importe(actual))
                {
                    builder.OpenElement(133,"div");builder.AddAttribute(134,"class","reconcile-decision");
                    builder.AddMarkupContent(135,"<strong>Los importes son diferentes</strong>");
                    builder.OpenElement(136,"span");builder.AddContent(137,"Local: ");builder.AddContent(138,Importe(actual).ToString("C2"));builder.AddMarkupContent(139," · En línea: ");builder.AddContent(140,r.Total?.ToString("C2"));builder.CloseElement();
                    builder.OpenElement(141,"button");builder.AddAttribute(142,"class","primary-action");builder.AddAttribute(143,"type","button");builder.AddAttribute(144,"disabled",ocupado);
                    // Confirms against the server's folio with the resolution code
                    // "ACEPTAR_CENTRAL", so the server's amount is kept rather than the local one.
                    builder.AddAttribute(145,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,()=>Consultar(true,"ACEPTAR_CENTRAL")));
                    builder.AddMarkupContent(146,"Aceptar importe en línea y resolver");builder.CloseElement();
                    builder.OpenElement(147,"button");builder.AddAttribute(148,"type","button");builder.AddAttribute(149,"disabled",ocupado);
                    // DescartarSeleccion acts only on accounts in CONFLICTO; for any other
                    // selection this click does nothing.
                    builder.AddAttribute(150,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,DescartarSeleccion));
                    builder.AddContent(151,"Descartar pendiente local");builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
        }
        builder.AddMarkupContent(152,"<style>\r\n.reconcile-head{display:flex;justify-content:space-between;gap:18px;align-items:flex-start;margin:18px 0}.reconcile-eyebrow{display:block;color:#08766f;font-size:11px;font-weight:800;letter-spacing:1.2px}.reconcile-head h1{margin:4px 0 6px;color:#173c52}.reconcile-head p{margin:0;color:#647987}.reconcile-count,.reconcile-local-badge{padding:8px 12px;border-radius:999px;background:#fff5dc;color:#8b5e16;font-size:12px;font-weight:800;white-space:nowrap}.reconcile-guide{display:grid;grid-template-columns:repeat(3,1fr);gap:10px;margin:0 0 14px;padding:14px;border:1px solid #d9e8eb;border-radius:14px;background:#f7fbfc}.guide-step{display:flex;gap:9px;align-items:center;color:#718792}.guide-step b{display:grid;place-items:center;width:28px;height:28px;border-radius:50%;background:#e6eef1;color:#52707d}.guide-step.active{color:#075b58}.guide-step.active b{background:#d8f3eb;color:#08766f}.guide-step strong,.guide-step small{display:block}.guide-step strong{font-size:13px}.guide-step small{font-size:11px}.reconcile-note{padding:12px 14px;border-left:4px solid #0b9d87;border-radius:8px;background:#eefaf7;color:#416573;font-size:13px}.reconcile-table-wrap{margin-top:16px}.reconcile-table-wrap td{vertical-align:top}.reconcile-subtext{display:block;margin-top:4px;color:#718792;font-size:11px}.reconcile-status{display:inline-block;padding:5px 9px;border-radius:999px;font-size:11px;font-weight:800}.status-conflict{background:#fff0ee;color:#a33b31}.status-pending{background:#fff5dc;color:#8b5e16}.reconcile-error{max-width:260px;margin-top:6px;color:#9c3027;font-size:11px}.reconcile-actions{display:flex;flex-wrap:wrap;gap:6px;min-width:260px}.reconcile-actions button,.card button{cursor:pointer}.primary-action{border-color:#08766f!important;background:#08766f!important;color:#fff!important}.reconcile-detail-head{display:flex;justify-content:space-between;gap:16px;align-items:flex-start}.reconcile-detail-head h2{margin:4px 0}.reconcile-detail-head p{margin:0;color:#647987}.reconcile-choice{margin:14px 0;padding:12px 14px;border-radius:10px;background:#f5fafb;border:1px solid #d9e8eb}.reconcile-choice strong,.reconcile-choice small{display:block}.reconcile-choice small{margin-top:4px;color:#647987}.reconcile-server-result,.reconcile-decision{display:grid;gap:5px;margin:14px 0;padding:14px;border-radius:10px;background:#eefaf7;border:1px solid #cfe5dc}.reconcile-server-result>strong{font-size:18px;color:#075b58}.reconcile-server-result>span:last-child,.reconcile-decision>span{color:#647987;font-size:12px}.reconcile-decision{background:#fff7e8;border-color:#f0d8a6}.reconcile-decision button{justify-self:start}@media(max-width:700px){.reconcile-head,.reconcile-detail-head{display:block}.reconcile-count,.reconcile-local-badge{display:inline-block;margin-top:10px}.reconcile-guide{grid-template-columns:1fr}.reconcile-actions{min-width:0}.reconcile-actions button{width:100%}}\r\n</style>");
    }
    /// <summary>
    /// The lists are loaded once here; afterwards they refresh only through Actualizar after a
    /// successful action.
    /// </summary>
    protected override void OnInitialized()
    { Actualizar(); }
    /// <summary>
    /// ToDictionary throws if Local.Ventas holds two entries with the same sale Id. Both
    /// collections are replaced together, so Importe always reads totals matching the current
    /// snapshot.
    /// </summary>
    void Actualizar(){cuentas=Api.CuentasParaCotejo();importes=Local.Ventas.ToDictionary(v=>v.Venta.Id,v=>v.Ticket.Total);}
    /// <summary>
    /// An account without a local sale uses its own Total. With a sale, the ticket total wins and
    /// the account Total is the fallback. Example: Cuenta.Total 240 and ticket total 250 gives 250;
    /// a sale missing from importes gives 240.
    /// </summary>
    decimal Importe(CuentaRestauranteLocal cuenta){var venta=cuenta.Venta;return venta==null?cuenta.Cuenta.Total:importes.GetValueOrDefault(venta.Id,cuenta.Cuenta.Total);}
    /// <summary>
    /// Only an empty conflict qualifies: state CONFLICTO, no local sale, and an amount of exactly
    /// zero.
    /// </summary>
    bool PuedeEliminar(CuentaRestauranteLocal cuenta)=>cuenta.EstadoSincronizacion=="CONFLICTO" && cuenta.Venta==null && Importe(cuenta)==0m;
    /// <summary>
    /// Selecting resets folio and the old result before the automatic lookup, so nothing from the
    /// previous account carries over.
    /// </summary>
    Task Elegir(CuentaRestauranteLocal cuenta){seleccion=cuenta;folio="";resultado=null;return Consultar(false);}
    void CambiarFolio(Microsoft.AspNetCore.Components.ChangeEventArgs args){folio=args.Value?.ToString()??"";resultado=null;}
    async Task Consultar(bool confirmar,string? resolucion=null)
    {
        // Returns early if another call is running or nothing is selected. A confirmation also
        // needs a prior result with PuedeConfirmar true; a null result blocks it, since null !=
        // true.
        if(ocupado||seleccion==null||(confirmar&&resultado?.PuedeConfirmar!=true))return;
        // A confirmation targets the folio the server returned, not the typed text. Clearing
        // resultado first hides the old answer while waiting; if the call throws it stays null and
        // only the error shows.
        var objetivo=confirmar?resultado?.Folio:folio;ocupado=true;resultado=null;error=aviso=null;
        try{resultado=await Api.CotejarRestaurante(seleccion,objetivo,confirmar,resolucion);
            // The account is closed only when the confirming answer still reports PuedeConfirmar.
            // Otherwise the new result is shown and the selection stays open.
            if(confirmar&&resultado.PuedeConfirmar){aviso=resultado.Folio==null?"Cuenta marcada como resuelta.":"Cuenta resuelta con el ticket "+resultado.Folio+".";seleccion=null;Actualizar();}}
        catch(Exception ex){error=ex.Message;}finally{ocupado=false;}
    }
    async Task SubirCuenta()
    {
        // Uploads whichever account is selected; the detail panel button and SubirCuentaDirecta
        // both come through here.
        if(ocupado||seleccion==null)return;
        ocupado=true;error=aviso=null;
        // After a successful upload the selection and result are cleared and the lists reloaded,
        // so the account drops out of the table once the API no longer returns it.
        try{await Api.SubirCuentaRestaurante(seleccion);aviso="La cuenta local se subió correctamente y quedó disponible en línea.";seleccion=null;resultado=null;Actualizar();}
        catch(Exception ex){error=ex.Message;}finally{ocupado=false;}
    }
    async Task SubirCuentaDirecta(CuentaRestauranteLocal cuenta)
    {
        // Folio and result are reset only when a different account becomes selected, so a lookup
        // made for the current account is kept. If the upload fails, the account stays selected
        // and its detail panel opens.
        if(seleccion?.Cuenta.Id!=cuenta.Cuenta.Id){folio="";resultado=null;}
        seleccion=cuenta;
        await SubirCuenta();
    }
    async Task EliminarCuenta(CuentaRestauranteLocal cuenta)
    {
        // Re-checks the rule at click time, because the rendered button can be older than the
        // data.
        if(ocupado||!PuedeEliminar(cuenta))return;
        ocupado=true;error=aviso=null;
        try{await Api.EliminarCuentaRestaurante(cuenta);aviso="El conflicto sin importe se eliminó de este equipo.";Actualizar();}
        catch(Exception ex){error=ex.Message;}finally{ocupado=false;}
    }
    async Task DescartarSeleccion()
    {
        // Discarding needs a selected account in CONFLICTO; other states return without a call or
        // message.
        if(ocupado||seleccion==null||seleccion.EstadoSincronizacion!="CONFLICTO")return;
        ocupado=true;error=aviso=null;
        try{await Api.DescartarCuentaRestaurante(seleccion);aviso="El pendiente local se descartó y no se creará una venta en línea.";seleccion=null;resultado=null;Actualizar();}
        catch(Exception ex){error=ex.Message;}finally{ocupado=false;}
    }
    async Task DescartarCuentaDirecta(CuentaRestauranteLocal cuenta)
    {
        // Works from a table row without opening the detail panel; the state check matches the one
        // used to show the button.
        if(ocupado||cuenta.EstadoSincronizacion!="CONFLICTO")return;
        ocupado=true;error=aviso=null;
        // The selection is cleared only when it is the discarded account, so a different open
        // detail panel stays as it was.
        try{await Api.DescartarCuentaRestaurante(cuenta);aviso="El pendiente local se descartó y ya no bloqueará la sincronización.";if(seleccion?.Cuenta.Id==cuenta.Cuenta.Id){seleccion=null;resultado=null;}Actualizar();}
        catch(Exception ex){error=ex.Message;}finally{ocupado=false;}
    }
}
