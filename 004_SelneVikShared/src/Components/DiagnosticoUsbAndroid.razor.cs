/*
 * A Blazor component that checks whether Android can see a USB printer, gets permission to use it,
 * sends one ESC/POS test ticket and hands the confirmed setup to the parent. Enumerar loads the
 * inventory from Servicio. Seleccionar picks a device and its first Bulk OUT output, Autorizar
 * asks for permission and reloads the inventory, Probar sends the test, and Guardar passes an
 * ImpresoraMovil to Registrar. Every async step goes through Ejecutar, which lets only one run at
 * a time and turns exceptions into the error text. All service calls share one cancellation token
 * that Dispose cancels.
 */
using SelneVik.Shared.Clients;
using SelneVik.Shared.Printing;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SelneVik.Shared.Components;

/// <summary>
/// The selection, output choice, checkbox, byte count and confirmation flags move forward together;
/// Seleccionar and Enumerar reset them all, so each device selection allows a single test and save.
/// </summary>
public class DiagnosticoUsbAndroid : ComponentBase, IDisposable
{
    /// <summary>
    /// This token goes to every service call. Cancelling it in Dispose stops pending calls, and
    /// Ejecutar then ignores the resulting OperationCanceledException.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Set only after Registrar finishes without throwing. Seleccionar and Enumerar clear it so a
    /// new selection can be saved again.
    /// </summary>
    private bool registrada;
    [Parameter, EditorRequired] public IDiagnosticoUsbAndroid Servicio { get; set; } = default!;
    [Inject] private PosApiClient Api { get; set; } = default!;
    /// <summary>
    /// The save button is rendered only when the parent supplies a handler.
    /// </summary>
    [Parameter] public EventCallback<ImpresoraMovil> Registrar { get; set; }
    private InventarioUsbAndroid? inventario;
    /// <summary>
    /// seleccionado stores the device key, not the device object, so after re-enumeration
    /// DispositivoSeleccionado returns the fresh entry with its current TienePermiso.
    /// </summary>
    private string? error, mensaje, seleccionado;
    /// <summary>
    /// Key of the chosen output in the form "interface:alternate:endpoint", or "" when the device
    /// has no usable output.
    /// </summary>
    private string salida = "";
    private bool ocupado, confirmaEscPos, confirmacionFisica;
    /// <summary>
    /// A value above zero locks the output select, the ESC/POS checkbox and the test button, so
    /// each selection is tested once until Seleccionar or Enumerar resets it.
    /// </summary>
    private int bytesEnviados;
    private string etapa = "Consultando USB…";
    /// <summary>
    /// Null when nothing is selected or the selected key is missing from the current inventory, for
    /// example after the device disconnects and the list is reloaded.
    /// </summary>
    private DispositivoUsbAndroid? DispositivoSeleccionado => inventario?.Dispositivos.FirstOrDefault(x => x.Clave == seleccionado);

    /// <summary>
    /// The render tree is built by hand with literal sequence numbers that Blazor's diffing uses to
    /// match nodes. New elements need their own numbers rather than reusing or shifting existing
    /// ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "section");
        b.AddAttribute(1, "class", "usb-native-panel");
        b.AddAttribute(2, "aria-label", "Diagnóstico USB de Android");
        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "usb-native-heading");
        b.AddMarkupContent(7, "<div><strong>Impresora USB en Android / ChromeOS</strong><p>Comprueba si Android puede ver la impresora conectada por USB. Esta prueba usa el acceso nativo de Android, no WebUSB.</p></div>");
        b.OpenElement(8, "button");
        b.AddAttribute(9, "type", "button");
        b.AddAttribute(10, "disabled", ocupado);
        b.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Enumerar));
        // While busy the button shows the current stage text. Otherwise it reads "Diagnóstico USB"
        // before the first inventory and "Actualizar diagnóstico USB" after one exists.
        b.AddContent(13, ocupado ? etapa : inventario is null ? "Diagnóstico USB" : "Actualizar diagnóstico USB");
        b.CloseElement();
        b.CloseElement();

        if (error is not null)
        {
            b.OpenElement(14, "p");
            b.AddAttribute(15, "class", "usb-native-error");
            b.AddAttribute(16, "role", "alert");
            b.AddContent(18, error);
            b.CloseElement();
        }
        if (mensaje is not null)
        {
            b.OpenElement(19, "p");
            b.AddAttribute(20, "class", "usb-native-message");
            b.AddAttribute(21, "role", "status");
            b.AddContent(23, mensaje);
            b.CloseElement();
        }

        // Enumerar sets inventario to null before calling the service, so a failed refresh leaves
        // this whole block hidden and only the error shows.
        if (inventario is not null)
        {
            if (inventario.Dispositivos.Count == 0)
            {
                b.AddMarkupContent(24, "<div class=\"usb-native-empty\" role=\"status\"><strong>La impresora no está disponible para el entorno Android.</strong><p>Android no devuelve dispositivos USB. Que ChromeOS reconozca la Rongta RP336 no significa que la comparta con las aplicaciones Android. Revisa la conexión, el cable de datos y las opciones de compartir USB de ChromeOS; después repite el diagnóstico.</p></div>");
            }
            else
            {
                b.OpenElement(25, "p");
                b.AddAttribute(26, "class", "usb-native-count");
                b.OpenElement(28, "strong");
                b.AddContent(30, inventario.Dispositivos.Count);
                b.AddContent(31, " dispositivos detectados");
                b.CloseElement();
                b.AddMarkupContent(32, " · Si tu Rongta RP336 no aparece aquí, no está disponible para el entorno Android.");
                b.CloseElement();

                foreach (var dispositivo in inventario.Dispositivos)
                {
                    // This only checks PermitePrueba. A device whose testable interface has no
                    // Bulk OUT endpoint can still be selected, but Salidas returns nothing for it,
                    // salida stays "" and Probar refuses to send.
                    var permitePrueba = dispositivo.Interfaces.Any(x => x.PermitePrueba);
                    b.OpenElement(33, "article");
                    b.AddAttribute(34, "class", "usb-native-device " + (seleccionado == dispositivo.Clave ? "selected" : ""));
                    // The device key lets Blazor match articles across renders. Keys must be
                    // unique among siblings for the diff to work.
                    b.SetKey(dispositivo.Clave);

                    b.OpenElement(36, "header");
                    b.OpenElement(38, "strong");
                    b.AddContent(40, dispositivo.Modelo ?? "Dispositivo USB");
                    b.CloseElement();
                    b.OpenElement(41, "span");
                    b.AddContent(43, dispositivo.TienePermiso ? "Permiso concedido" : "Sin permiso");
                    b.CloseElement();
                    b.CloseElement();

                    b.OpenElement(45, "dl");
                    b.OpenElement(47, "div");
                    b.AddMarkupContent(49, "<dt>Nombre Android</dt>");
                    b.OpenElement(50, "dd");
                    b.AddContent(52, dispositivo.Nombre);
                    b.CloseElement();
                    b.CloseElement();
                    b.OpenElement(53, "div");
                    b.AddMarkupContent(55, "<dt>Fabricante</dt>");
                    b.OpenElement(56, "dd");
                    b.AddContent(58, dispositivo.Fabricante ?? "No informado");
                    b.CloseElement();
                    b.CloseElement();
                    b.OpenElement(59, "div");
                    b.AddMarkupContent(61, "<dt>VendorId</dt>");
                    b.OpenElement(62, "dd");
                    b.AddContent(64, dispositivo.VendorId);
                    b.AddMarkupContent(65, " · 0x");
                    // Hex with four digits: a VendorId of 1155 shows as 1155 · 0x0483.
                    b.AddContent(66, dispositivo.VendorId.ToString("X4"));
                    b.CloseElement();
                    b.CloseElement();
                    b.OpenElement(67, "div");
                    b.AddMarkupContent(69, "<dt>ProductId</dt>");
                    b.OpenElement(70, "dd");
                    b.AddContent(72, dispositivo.ProductId);
                    b.AddMarkupContent(73, " · 0x");
                    b.AddContent(74, dispositivo.ProductId.ToString("X4"));
                    b.CloseElement();
                    b.CloseElement();
                    b.CloseElement();

                    foreach (var interfaz in dispositivo.Interfaces)
                    {
                        b.OpenElement(75, "div");
                        b.AddAttribute(76, "class", "usb-native-interface");
                        b.OpenElement(78, "strong");
                        b.AddContent(80, "Interfaz ");
                        b.AddContent(81, interfaz.Id);
                        b.AddMarkupContent(82, " · alternativa ");
                        b.AddContent(83, interfaz.Alternativa);
                        b.CloseElement();
                        b.OpenElement(84, "span");
                        b.AddContent(86, "Clase ");
                        b.AddContent(87, interfaz.Clase);
                        b.AddMarkupContent(88, " · subclase ");
                        b.AddContent(89, interfaz.Subclase);
                        b.AddMarkupContent(90, " · protocolo ");
                        b.AddContent(91, interfaz.Protocolo);
                        b.CloseElement();
                        foreach (var endpoint in interfaz.Endpoints)
                        {
                            b.OpenElement(92, "small");
                            b.AddContent(94, "Endpoint 0x");
                            // A two-digit hex address: 1 shows as 0x01 and 129 as 0x81.
                            b.AddContent(95, endpoint.Direccion.ToString("X2"));
                            b.AddMarkupContent(96, " · ");
                            b.AddContent(97, endpoint.Salida ? "OUT" : "IN");
                            b.AddMarkupContent(98, " · tipo ");
                            b.AddContent(99, endpoint.Tipo);
                            b.AddContent(100, " ");
                            // Type 2 is the USB bulk transfer type, the only type Salidas accepts
                            // for a test output.
                            b.AddContent(101, endpoint.Tipo == 2 ? "(Bulk)" : "");
                            b.AddMarkupContent(102, " · paquete ");
                            b.AddContent(103, endpoint.TamanoPaquete);
                            b.AddContent(104, " bytes");
                            b.CloseElement();
                        }
                        if (interfaz.Endpoints.Count == 0)
                            b.AddMarkupContent(105, "<small>Sin endpoints disponibles.</small>");
                        b.CloseElement();
                    }
                    if (dispositivo.Interfaces.Count == 0)
                        b.AddMarkupContent(106, "<p>Android no expone interfaces para este dispositivo.</p>");

                    b.OpenElement(107, "button");
                    b.AddAttribute(108, "type", "button");
                    // Disabled while busy, or when no interface of this device allows a test.
                    b.AddAttribute(109, "disabled", ocupado || !permitePrueba);
                    // C# foreach gives each iteration its own variable, so each button's lambda
                    // selects its own device.
                    b.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Seleccionar(dispositivo)));
                    b.AddContent(112, seleccionado == dispositivo.Clave ? "Dispositivo seleccionado" : "Seleccionar para prueba");
                    b.CloseElement();
                    if (!permitePrueba)
                        b.AddMarkupContent(113, "<small class=\"usb-native-help\">No tiene una interfaz de impresora o de fabricante con salida Bulk OUT. No se enviarán comandos ESC/POS a este dispositivo.</small>");
                    b.CloseElement();
                }
            }

            var d = DispositivoSeleccionado;
            if (d is not null)
            {
                b.OpenElement(114, "section");
                b.AddAttribute(115, "class", "usb-native-test");
                b.AddAttribute(116, "aria-label", "Permiso y prueba de impresión");
                b.AddMarkupContent(118, "<h3>Prueba del dispositivo seleccionado</h3>");

                b.OpenElement(119, "label");
                b.AddContent(121, "Interfaz y salida");
                b.OpenElement(122, "select");
                // The output can't change after a test, so the output Guardar stores is the one
                // that was tested.
                b.AddAttribute(123, "disabled", ocupado || bytesEnviados > 0);
                b.AddAttribute(124, "value", BindConverter.FormatValue(salida));
                // The binder writes the chosen option value into salida and turns null into "".
                b.AddAttribute(125, "onchange", EventCallback.Factory.CreateBinder(this, valor => salida = valor ?? "", salida));
                // Marks value as the attribute the browser updates, so Blazor keeps the rendered
                // value in step with the user's choice.
                b.SetUpdatesAttributeName("value");
                foreach (var s in Salidas(d))
                {
                    b.OpenElement(127, "option");
                    b.AddAttribute(128, "value", s.Clave);
                    b.AddContent(130, "Interfaz ");
                    b.AddContent(131, s.Interfaz);
                    b.AddMarkupContent(132, " · alternativa ");
                    b.AddContent(133, s.Alternativa);
                    b.AddMarkupContent(134, " · OUT 0x");
                    b.AddContent(135, s.Endpoint.ToString("X2"));
                    b.CloseElement();
                }
                b.CloseElement();
                b.CloseElement();

                // The permission request appears only while the current inventory entry has no
                // permission. After Autorizar reloads, this switches to the granted text.
                if (!d.TienePermiso)
                {
                    b.OpenElement(136, "button");
                    b.AddAttribute(137, "type", "button");
                    b.AddAttribute(138, "disabled", ocupado);
                    b.AddAttribute(139, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Autorizar));
                    b.AddContent(141, "Solicitar permiso USB a Android");
                    b.CloseElement();
                }
                else
                {
                    b.AddMarkupContent(142, "<p class=\"usb-native-permission\">Android autorizó el acceso a este dispositivo.</p>");
                }

                b.OpenElement(143, "label");
                b.AddAttribute(144, "class", "usb-native-check");
                b.OpenElement(146, "input");
                b.AddAttribute(147, "type", "checkbox");
                b.AddAttribute(148, "disabled", ocupado || bytesEnviados > 0);
                b.AddAttribute(149, "checked", BindConverter.FormatValue(confirmaEscPos));
                b.AddAttribute(150, "onchange", EventCallback.Factory.CreateBinder(this, valor => confirmaEscPos = valor, confirmaEscPos));
                b.SetUpdatesAttributeName("checked");
                b.CloseElement();
                b.AddMarkupContent(152, "<span>Confirmo que seleccioné una impresora compatible con ESC/POS.</span>");
                b.CloseElement();

                b.OpenElement(154, "div");
                b.AddAttribute(155, "class", "usb-native-actions");
                b.OpenElement(157, "button");
                b.AddAttribute(158, "type", "button");
                // These conditions repeat the guard inside Probar, which checks them again in case
                // the state changed between render and click.
                b.AddAttribute(159, "disabled", ocupado || !d.TienePermiso || !confirmaEscPos || bytesEnviados > 0);
                b.AddAttribute(160, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Probar));
                b.AddContent(162, "Enviar prueba ESC/POS");
                b.CloseElement();
                b.CloseElement();

                b.AddMarkupContent(164, "<p class=\"usb-native-help\">Cierra la extensión Rongta y otras aplicaciones de impresión antes de probar. La prueba solicita acceso exclusivo a la interfaz de impresora y lo libera al finalizar. Imprime un ticket corto, sin cortar papel ni abrir cajón; no se reenvía automáticamente ni cambia las impresoras asignadas.</p>");

                if (bytesEnviados > 0)
                {
                    b.OpenElement(165, "div");
                    b.AddAttribute(166, "class", "usb-native-result");
                    b.AddAttribute(167, "role", "status");
                    b.OpenElement(169, "strong");
                    b.AddContent(171, bytesEnviados);
                    b.AddContent(172, " bytes enviados por USB.");
                    b.CloseElement();
                    b.AddMarkupContent(173, "<p>Esto confirma la transferencia, no la impresión física. Revisa si salió el ticket.</p>");
                    b.OpenElement(174, "button");
                    b.AddAttribute(175, "type", "button");
                    b.AddAttribute(176, "disabled", confirmacionFisica);
                    // Only flips the local flag, which reveals the save button; nothing is sent to
                    // the device or the server.
                    b.AddAttribute(177, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { confirmacionFisica = true; }));
                    b.AddContent(179, confirmacionFisica ? "Ticket físico confirmado" : "Confirmar que salió el ticket");
                    b.CloseElement();
                    b.AddMarkupContent(180, "<p>Para una nueva prueba, vuelve a ejecutar el diagnóstico.</p>");
                    // Saving needs both the physical confirmation and a parent handler; the button
                    // stays disabled once registrada is true.
                    if (confirmacionFisica && Registrar.HasDelegate)
                    {
                        b.OpenElement(181, "button");
                        b.AddAttribute(182, "type", "button");
                        b.AddAttribute(183, "disabled", ocupado || registrada);
                        b.AddAttribute(184, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Guardar));
                        b.AddContent(186, registrada ? "Impresora guardada" : "Guardar impresora USB para usarla");
                        b.CloseElement();
                        b.AddMarkupContent(187, "<p>Después selecciónala para tickets o cocina y guarda los destinos.</p>");
                    }
                    b.CloseElement();
                }
                b.CloseElement();
            }

            b.OpenElement(188, "small");
            b.AddAttribute(189, "class", "usb-native-help");
            b.AddContent(191, "USB Host declarado por Android: ");
            b.AddContent(192, inventario.HostUsbDeclarado ? "Sí" : "No");
            b.AddMarkupContent(193, ". Esta característica por sí sola no confirma que ChromeOS exponga la impresora.");
            b.CloseElement();
        }
        b.CloseElement();
    }

    /// <summary>
    /// Yields one entry per Bulk OUT endpoint of each testable interface, in interface order and
    /// then endpoint order. For interface 0, alternate 0 and endpoint address 1, the key is "0:0:1"
    /// and the option shows OUT 0x01. The first entry becomes the default output.
    /// </summary>
    private static IEnumerable<SalidaUsb> Salidas(DispositivoUsbAndroid dispositivo) =>
        from i in dispositivo.Interfaces
        where i.PermitePrueba
        from e in i.Endpoints
        where e.Salida && e.Tipo == 2
        select new SalidaUsb($"{i.Id}:{i.Alternativa}:{e.Direccion}", i.Id, i.Alternativa, e.Direccion);

    private sealed record SalidaUsb(string Clave, int Interfaz, int Alternativa, int Endpoint);

    /// <summary>
    /// Ignored while an action is running. Otherwise it clears all progress from any earlier device
    /// so the test, confirmation and save start over.
    /// </summary>
    private void Seleccionar(DispositivoUsbAndroid dispositivo)
    {
        if (ocupado) return;
        registrada = false;
        seleccionado = dispositivo.Clave;
        // Defaults to the first usable output, or "" when there is none, which keeps the test
        // guard failing.
        salida = Salidas(dispositivo).FirstOrDefault()?.Clave ?? "";
        confirmaEscPos = confirmacionFisica = false;
        bytesEnviados = 0; error = mensaje = null;
    }

    /// <summary>
    /// Clears all selection and test state before the service call, so a new diagnosis always
    /// starts from a clean state.
    /// </summary>
    private Task Enumerar() => Ejecutar("Consultando USB…", async () =>
    {
        registrada = false;
        seleccionado = null; salida = "";
        bytesEnviados = 0;
        confirmaEscPos = confirmacionFisica = false;
        inventario = null;
        inventario = await Servicio.EnumerarUsb(lifetime.Token);
    });

    /// <summary>
    /// Permission is judged from both the request result and a fresh inventory, because
    /// TienePermiso comes only from the inventory. The reload also detects a device that
    /// disappeared in the meantime.
    /// </summary>
    private Task Autorizar() => Ejecutar("Esperando permiso de Android…", async () =>
    {
        // With no selection it returns quietly, and Ejecutar still clears the busy flag.
        if (seleccionado is null) return;
        var concedido = await Servicio.SolicitarPermisoUsb(seleccionado, lifetime.Token);
        inventario = await Servicio.EnumerarUsb(lifetime.Token);
        if (DispositivoSeleccionado is null)
            throw new InvalidOperationException("El dispositivo se desconectó o dejó de estar disponible para Android. Repite el diagnóstico.");
        // Either a refused request or an inventory entry still without permission counts as
        // failure. The thrown message becomes the error text through Ejecutar.
        if (!concedido || !DispositivoSeleccionado.TienePermiso)
            throw new InvalidOperationException("Android no concedió el permiso USB. No se enviaron datos a la impresora.");
        mensaje = "Permiso concedido. Confirma la compatibilidad ESC/POS y envía la prueba.";
    });

    private Task Probar() => Ejecutar("Enviando prueba USB…", async () =>
    {
        var d = DispositivoSeleccionado;
        // The output is looked up by key among the current device's outputs, so a key that no
        // longer matches after re-enumeration fails the guard below.
        var s = d is null ? null : Salidas(d).FirstOrDefault(x => x.Clave == salida);
        if (d is null || s is null || !d.TienePermiso || !confirmaEscPos || bytesEnviados > 0)
            throw new InvalidOperationException("Selecciona una salida válida, autoriza el permiso y confirma que se trata de una impresora ESC/POS.");
        // Only BytesEnviados from the result is kept. If it is 0, the result panel stays hidden
        // and the test button remains enabled.
        bytesEnviados = (await Servicio.ProbarUsb(d.Clave, s.Interfaz, s.Alternativa, s.Endpoint, lifetime.Token)).BytesEnviados;
        mensaje = "Prueba enviada por USB. Confirma el resultado físico abajo.";
    });

    private Task Guardar() => Ejecutar("Guardando impresora…", async () =>
    {
        // The same lookup as in Probar, so the saved interface, alternate and endpoint are those
        // of the tested output.
        var d = DispositivoSeleccionado;
        var s = d is null ? null : Salidas(d).FirstOrDefault(x => x.Clave == salida);
        if (d is null || s is null || !confirmacionFisica || bytesEnviados <= 0)
            throw new InvalidOperationException("Confirma primero que salió el ticket físico.");
        // The address is the IDs in four-digit hex: VendorId 1155 and ProductId 22339 give
        // "0483:5743". Both confirmation flags are set true because the guard above required a
        // sent test and a physical confirmation.
        await Registrar.InvokeAsync(new ImpresoraMovil
        {
            Nombre = d.Modelo ?? "Impresora USB",
            Tipo = "USB",
            Direccion = $"{d.VendorId:X4}:{d.ProductId:X4}",
            Puerto = 0,
            Usb = new ConfiguracionWebUsb
            {
                VendorId = d.VendorId,
                ProductId = d.ProductId,
                Interface = s.Interfaz,
                Alternate = s.Alternativa,
                Endpoint = s.Endpoint,
                Fabricante = d.Fabricante,
                Modelo = d.Modelo,
                EscPosConfirmado = true,
                PruebaFisicaConfirmada = true
            }
        });
        // Reached only if the parent handler completes. If it throws, Ejecutar shows the message
        // and the save button stays enabled.
        registrada = true;
        mensaje = "Impresora USB guardada. Ya puedes asignarla a tickets, cocina y zonas.";
    });

    /// <summary>
    /// Returns at once if another action is running, which prevents overlapping service calls. The
    /// stage text and cleared messages are set before the first await, so the busy label shows
    /// while the action is pending. Cancellation from this component's own token is swallowed
    /// silently, and any other exception, including cancellation from another token, becomes the
    /// error text. The finally block always clears ocupado.
    /// </summary>
    private async Task Ejecutar(string texto, Func<Task> accion)
    {
        if (ocupado) return;
        ocupado = true; etapa = texto; error = mensaje = null;
        try { await accion(); }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception ex) { error = ex.Message; }
        finally { ocupado = false; }
    }

    /// <summary>
    /// Cancels before disposing, so pending service calls see cancellation and Ejecutar's catch
    /// ignores it.
    /// </summary>
    public void Dispose() { lifetime.Cancel(); lifetime.Dispose(); }
}
