/*
 * Renders a WebUSB printer diagnostic panel whose buttons, selects and checkboxes are marked with
 * data-usb-* attributes and driven by a JavaScript module, not by Blazor event handlers. After the
 * first render it imports that module, builds four ESC/POS test payloads, encodes them as base64
 * and mounts the module on the captured details element, keeping the returned session object. When
 * registration is permitted, a name field and save button run Guardar, which asks that session for
 * the selected device and raises Registrar with the result. The disposed flag links the async load
 * in OnAfterRenderAsync with DisposeAsync, so a component torn down during an import or mount
 * still releases what was created.
 */
using SelneVik.Shared.Clients;
using SelneVik.Shared.Printing;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace SelneVik.Shared.Components;

public class DiagnosticoWebUsb:ComponentBase,IAsyncDisposable
{
    [Inject]IJSRuntime JS{get;set;}=default!; [Inject]PosApiClient Api{get;set;}=default!;
    /// <summary>
    /// Controls three things in the render: whether the details element starts open, whether the
    /// hint about already installed printers shows, and whether the name field and save button
    /// appear.
    /// </summary>
    [Parameter]public bool PermitirRegistro{get;set;}
    /// <summary>
    /// Receives the configured printer when the user saves; this component only builds the object
    /// and does not store it anywhere itself.
    /// </summary>
    [Parameter]public EventCallback<ImpresoraMovil> Registrar{get;set;}
    /// <summary>
    /// nombre is bound to the name input and starts with a default label. aviso holds the save
    /// result or error text. guardando blocks a second save while one is still awaiting.
    /// </summary>
    string nombre="Impresora USB ESC/POS"; string aviso=""; bool guardando;
    /// <summary>
    /// Returns at once if the JS session is not mounted yet or a save is in progress. A blank name
    /// throws, and that InvalidOperationException is caught below and shown as aviso. The device
    /// data comes from the session's "selection" call. Direccion is VID:PID as four uppercase hex
    /// digits each: VendorId 4660, ProductId 1 gives "1234:0001". Only JSException and
    /// InvalidOperationException become aviso; anything else, including from Registrar, propagates.
    /// guardando is reset in every case.
    /// </summary>
    async Task Guardar(){ if(sesion is null||guardando)return; guardando=true; try{ if(string.IsNullOrWhiteSpace(nombre))throw new InvalidOperationException("Captura un nombre para la impresora."); var usb=await sesion.InvokeAsync<ConfiguracionWebUsb>("selection",true); await Registrar.InvokeAsync(new ImpresoraMovil{Tipo="WEBUSB",Nombre=nombre.Trim(),Usb=usb,Direccion=$"{usb.VendorId:X4}:{usb.ProductId:X4}",Puerto=0}); aviso="Impresora guardada en este equipo. Selecciónala para tickets o cocina y guarda los destinos de impresión."; } catch(Exception ex) when(ex is JSException or InvalidOperationException){ aviso=ex.Message; } finally{guardando=false;} }
    /// <summary>
    /// elemento is filled by the render's reference capture and handed to the script. modulo and
    /// sesion are the JS references this component owns and releases. disposed is set by
    /// DisposeAsync and checked after each await.
    /// </summary>
    ElementReference elemento; IJSObjectReference? modulo,sesion; bool disposed;
    /// <summary>
    /// When non-null, the render adds an alert paragraph with this text.
    /// </summary>
    string? errorCarga;
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Setup runs once, after the first render, because the element reference only exists then.
        if(!firstRender)return;
        try
        {
            modulo=await JS.InvokeAsync<IJSObjectReference>("import","./_content/SelneVik.Shared/usbPrinter.js?v=20261115-usb");
            // DisposeAsync may have run while the import was pending and found modulo still null,
            // so the module is released here and setup stops.
            if(disposed){await modulo.DisposeAsync();modulo=null;return;}
            // Four variants, in this fixed order: default roll, 80 mm roll, default with cut, and
            // 80 mm with cut.
            var payloads=new[]{CodificadorEscPos.PruebaUsb(),CodificadorEscPos.PruebaUsb(rollo80:true),CodificadorEscPos.PruebaUsb(cortar:true),CodificadorEscPos.PruebaUsb(rollo80:true,cortar:true)};
            // Each payload is sent as a base64 string. The returned object is the session that
            // later serves "selection" and "dispose".
            sesion=await modulo.InvokeAsync<IJSObjectReference>("mount",elemento,payloads.Select(Convert.ToBase64String).ToArray());
            // Same race as above: if disposal happened during mount, DisposeAsync saw sesion as
            // null, so the script session is told to dispose here.
            if(disposed)await sesion.InvokeVoidAsync("dispose");
        }
        catch(JSDisconnectedException){}
        catch(JSException)
        {
            // Any other script failure, for example a failed import or mount, is turned into the
            // visible load error.
            errorCarga="No se pudo cargar el diagnóstico WebUSB. Recarga la página y verifica que la Web esté actualizada.";
            // Re-renders only while the component is alive. InvokeAsync marshals the update onto
            // the renderer's context.
            if(!disposed)await InvokeAsync(StateHasChanged);
        }
    }
    public async ValueTask DisposeAsync()
    {
        // Set first so that an OnAfterRenderAsync still awaiting sees it and cleans up what it
        // creates.
        disposed=true;
        try
        {
            if(sesion is not null)
            {
                // The script session gets its own "dispose" call before the .NET reference to it
                // is released.
                await sesion.InvokeVoidAsync("dispose");
                await sesion.DisposeAsync();
            }
            // The module is released last, after the session that came from it.
            if(modulo is not null)await modulo.DisposeAsync();
        }catch(JSDisconnectedException){}catch(ObjectDisposedException){}
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Most content is static markup. The data-usb-* attributes are the hooks the mounted
        // script looks for, so renaming them breaks the panel.
        __builder.OpenElement(0, "details");
        __builder.AddAttribute(1, "class", "usb-diagnostic");
        // A boolean attribute value makes Blazor write "open" when true and leave it out when
        // false.
        __builder.AddAttribute(2, "open", PermitirRegistro);
        // Captures the details element for the mount call in OnAfterRenderAsync.
        __builder.AddElementReferenceCapture(3, __value => elemento = __value);
        __builder.AddMarkupContent(4, "<summary>USB directo · conectar y probar impresora</summary>\r\n    ");
        __builder.AddMarkupContent(5, "<p>Este método envía comandos ESC/POS directamente al USB. Que Windows reconozca la impresora no garantiza que el navegador pueda acceder a ella.</p>\r\n    ");
        __builder.AddMarkupContent(6, "<p class=\"usb-guidance\">En Windows, WebUSB necesita acceso a la interfaz mediante <strong>WinUSB</strong>. Puede funcionar sin el controlador de impresión XPRINTER, pero no con cualquier modelo ni con cualquier configuración USB. Si la conexión está bloqueada, el nombre detectado no confirma compatibilidad.</p>");
        // This hint to use the regular printer setup appears only when registration is not
        // permitted.
        if (!PermitirRegistro) {
            __builder.AddMarkupContent(7, "<p class=\"usb-guidance\"><strong>¿Ya aparece en la lista de impresoras del equipo?</strong> Asígnala en <strong>Tickets y cuentas</strong> o <strong>Comandas</strong> y pulsa <strong>Imprimir prueba</strong> allí. No necesitas esta prueba USB directa.</p>");
        }
        __builder.AddMarkupContent(8, "<p data-usb-status role=\"status\" aria-live=\"polite\">Comprobando compatibilidad del navegador…</p>");
        // Shown only after a JS load failure in OnAfterRenderAsync.
        if(errorCarga is not null)
        {
            __builder.OpenElement(9, "p");
            __builder.AddAttribute(10, "role", "alert");
            __builder.AddContent(11, errorCarga);
            __builder.CloseElement();
        }
        __builder.OpenElement(12, "section");
        __builder.AddAttribute(13, "class", "usb-step");
        __builder.AddMarkupContent(14, "<h3>1. Selecciona la impresora</h3>\r\n    ");
        __builder.AddMarkupContent(15, "<p data-usb-selected-state>Sin impresora seleccionada</p>\r\n    ");
        __builder.AddMarkupContent(16, "<div class=\"usb-actions\"><button type=\"button\" data-usb-search disabled>Seleccionar impresora USB</button><button type=\"button\" data-usb-authorized disabled>Consultar autorizadas</button></div>\r\n    ");
        __builder.OpenElement(17, "label");
        __builder.AddContent(18, "Dispositivos autorizados en este navegador");
        __builder.OpenElement(19, "select");
        __builder.AddAttribute(20, "data-usb-authorized-list");
        __builder.AddAttribute(21, "disabled");
        __builder.OpenElement(22, "option");
        __builder.AddAttribute(23, "value");
        __builder.AddContent(24, "Pulsa Consultar autorizadas");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(25, "\r\n    ");
        __builder.AddMarkupContent(26, "<small>Elige la impresora en la ventana del navegador y concede el permiso. No selecciones otros dispositivos USB.</small>");
        __builder.CloseElement();
        __builder.AddMarkupContent(27, "\r\n    ");
        __builder.OpenElement(28, "section");
        __builder.AddAttribute(29, "class", "usb-step");
        __builder.AddMarkupContent(30, "<h3>2. Conecta</h3>\r\n    ");
        __builder.AddMarkupContent(31, "<p data-usb-connection-state>Primero selecciona una impresora</p>\r\n    ");
        __builder.AddMarkupContent(32, "<label class=\"usb-check\"><input data-usb-escpos type=\"checkbox\"> Confirmo en el manual del modelo que admite comandos ESC/POS.</label>\r\n    ");
        __builder.OpenElement(33, "label");
        __builder.AddMarkupContent(34, "Interfaz de impresión");
        __builder.OpenElement(35, "select");
        __builder.AddAttribute(36, "data-usb-interface");
        __builder.AddAttribute(37, "disabled");
        __builder.OpenElement(38, "option");
        __builder.AddContent(39, "Selecciona primero una impresora");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(40, "\r\n    ");
        __builder.AddMarkupContent(41, "<div class=\"usb-actions\"><button type=\"button\" data-usb-connect disabled>Conectar impresora</button><button type=\"button\" data-usb-disconnect disabled>Desconectar</button></div>");
        __builder.CloseElement();
        __builder.AddMarkupContent(42, "\r\n    ");
        __builder.AddMarkupContent(43, "<section class=\"usb-step\"><h3>3. Imprime y confirma</h3>\r\n    <p data-usb-print-state>La prueba se habilitará al validar la conexión</p>\r\n    <button type=\"button\" data-usb-test disabled>Imprimir ticket de prueba</button>\r\n    <label class=\"usb-check\"><input data-usb-paper type=\"checkbox\" disabled> Sí, salió el ticket completo y legible.</label>\r\n    <small>Si no salió papel, no confirmes la prueba. Revisa encendido, rollo y compatibilidad del modelo antes de repetir.</small></section>\r\n    ");
        __builder.AddMarkupContent(44, "<details class=\"usb-advanced\"><summary>Opciones avanzadas y datos técnicos</summary>\r\n    <div class=\"usb-fields\"><label>Vendor ID opcional (hex)<input data-usb-vendor maxlength=\"6\" placeholder=\"0x1234\"></label>\r\n        <label>Product ID opcional (hex)<input data-usb-product maxlength=\"6\" placeholder=\"0x0001\"></label></div>\r\n    <label class=\"usb-check\"><input data-usb-vendor-interface type=\"checkbox\"> Permitir interfaz propietaria solo para el VID/PID exacto indicado y compatible con ESC/POS.</label>\r\n    <small>Si cambias estos filtros, vuelve a seleccionar la impresora para aplicarlos.</small>\r\n    <pre data-usb-info>No se ha seleccionado ningún dispositivo.</pre>\r\n    <label class=\"usb-check\"><input data-usb-cut type=\"checkbox\"> Verifiqué la compatibilidad del cortador y quiero probar el corte automático.</label>\r\n    <label class=\"usb-check\"><input data-usb-drawer type=\"checkbox\"> Verifiqué la compatibilidad eléctrica del cajón y quiero probar su apertura.</label></details>");
        // The name field, the save button and the save message are rendered only when registration
        // is permitted.
        if(PermitirRegistro)
        {
            __builder.OpenElement(45, "label");
            __builder.AddContent(46, "Nombre para identificarla");
            __builder.OpenElement(47, "input");
            __builder.AddAttribute(48, "maxlength", "100");
            __builder.AddAttribute(49, "placeholder", "Tickets · Marca y modelo");
            __builder.AddAttribute(50, "value", BindConverter.FormatValue(nombre));
            // Bound on change rather than on each keystroke, so nombre updates when the field is
            // committed.
            __builder.AddAttribute(51, "onchange", EventCallback.Factory.CreateBinder(this, __value => nombre = __value, nombre));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(52, "\r\n        ");
            __builder.OpenElement(53, "button");
            __builder.AddAttribute(54, "type", "button");
            __builder.AddAttribute(55, "data-usb-save");
            // The click runs Guardar. The button is rendered with a bare disabled attribute.
            __builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Guardar));
            __builder.AddAttribute(57, "disabled");
            __builder.OpenComponent<IconoAccion>(58);
            __builder.AddComponentParameter(59, "Accion", "crear");
            __builder.CloseComponent();
            __builder.AddContent(60, "Agregar a mis impresoras");
            __builder.CloseElement();
            __builder.AddMarkupContent(61, "\r\n        ");
            __builder.AddMarkupContent(62, "<small>Se habilita después de imprimir y confirmar el ticket de prueba. Después asigna el destino y guarda la configuración general.</small>");
            // aviso starts as an empty string, so this paragraph is emitted even before any save.
            if(aviso is not null)
            {
                __builder.OpenElement(63, "p");
                __builder.AddAttribute(64, "role", "status");
                __builder.AddContent(65, aviso);
                __builder.CloseElement();
            }
        }
        __builder.AddMarkupContent(66, "<p>La prueba usa texto de 30 columnas, válido para papel de 58 y 80 mm. El corte y el cajón están desactivados inicialmente.</p>\r\n    ");
        __builder.AddMarkupContent(67, "<p>Una transferencia USB aceptada no confirma que haya salido papel. Verifica físicamente la prueba antes de habilitar este método para ventas.</p>\r\n    ");
        __builder.AddMarkupContent(68, "<p>Si una aplicación, extensión o controlador utiliza la impresora, ciérralo antes de probar. No se cambian controladores ni permisos del sistema automáticamente.</p>");
        __builder.CloseElement();
        __builder.AddMarkupContent(69, "\r\n");
        // The styles are emitted inline with the component and are keyed to the usb-diagnostic and
        // usb-step classes used above.
        __builder.AddMarkupContent(70, "<style>\r\n.usb-step{margin:14px 0;padding:16px;border:1px solid #d6e4e8;border-radius:12px;background:white}.usb-step h3{margin:0 0 8px;font-size:1rem}.usb-step p{margin:6px 0;color:#4c6574}.usb-diagnostic small{display:block;color:#526b78;line-height:1.5}.usb-guidance,.usb-diagnostic [data-usb-status]{padding:12px 14px;background:#e5f3ef;border-radius:10px}.usb-advanced{padding:12px 0}.usb-advanced .usb-fields{margin-top:14px}.usb-diagnostic label.usb-check{display:flex;align-items:flex-start;gap:10px}.usb-diagnostic label.usb-check input{width:18px;min-width:18px;height:18px;padding:0;flex:0 0 18px}.usb-diagnostic button:disabled{opacity:.5;cursor:not-allowed}\r\n.usb-diagnostic{margin:18px 0;padding:20px;border:1px solid #cfdee4;border-radius:16px;background:#f6fafb;color:#17384c}.usb-diagnostic summary{cursor:pointer;font-weight:750}.usb-diagnostic p{line-height:1.5}.usb-fields{display:grid;grid-template-columns:repeat(auto-fit,minmax(170px,1fr));gap:12px}.usb-diagnostic label:not(.usb-check){display:grid;gap:6px}.usb-diagnostic input:not([type=checkbox]),.usb-diagnostic select{box-sizing:border-box;width:100%;padding:10px;border:1px solid #cbdce2;border-radius:8px}.usb-check{display:flex;align-items:flex-start;gap:9px;margin:14px 0;line-height:1.4}.usb-check input{flex:0 0 auto;width:18px;height:18px;margin-top:1px}.usb-actions{display:flex;flex-wrap:wrap;gap:10px;margin:14px 0}.usb-diagnostic button{padding:10px 14px;border-radius:9px}.usb-diagnostic pre{white-space:pre-wrap;overflow-wrap:anywhere;max-height:240px;overflow:auto;padding:12px;border-radius:9px;background:#eaf1f4;font-size:.8rem}\r\n</style>");
    }
}
