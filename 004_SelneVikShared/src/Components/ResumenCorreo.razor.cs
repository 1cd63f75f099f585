/*
 * Shows and edits one company's daily email summary settings, previews the email, and lists recent
 * sends. `Cargar` fetches an `EstadoCorreo` through `PosApiClient` into `estado`, and the form
 * binds straight to `estado.Preferencias`. `Guardar` sends those same preferences back, and
 * `Previsualizar` fetches a `VistaCorreo` for the chosen date. All three run through `Ejecutar`,
 * which sets the `busy` flag that disables the buttons and the form, and stores any exception
 * message in `error`. The send time is edited as a `TimeOnly` in `hora`, then converted to and
 * from the minutes-of-day value kept in the preferences.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using SelneVik.Contracts.Correo;
using SelneVik.Shared.Clients;

namespace SelneVik.Shared.Components;

/// <summary>
/// Configuración e historial del resumen diario por correo.
/// </summary>
public class ResumenCorreo : ComponentBase
{
    /// <summary>
    /// Lays out a header with a refresh button, an alert line and a status line, then the form, the
    /// preview and the send table. Everything after the status line renders only once `estado` has
    /// been loaded.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder) {
        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", "card");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "page-intro");
        __builder.AddMarkupContent(4, "<div><span class=\"eyebrow\">Tu negocio, cada mañana</span><h2>Resumen diario por correo</h2><p>Ventas, cobros por forma de pago y cierres de todas tus sucursales, en un solo resumen.</p></div>");
        __builder.OpenElement(5, "button");
        __builder.AddAttribute(6, "class", "btn ghost");
        // Passing `busy` as an object makes the attribute appear only while an operation runs, so
        // the button cannot start a second load on top of one in progress.
        __builder.AddAttribute(7, "disabled", (object) busy);
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(8, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object) this, new System.Func<System.Threading.Tasks.Task>(this.Cargar)));
            __builder.AddContent(9, "Actualizar");
            __builder.CloseElement();
        __builder.CloseElement();
        // Holds the message of the last exception caught by `Ejecutar`; the next operation clears
        // it as it starts.
        if (error != null)
        {
            __builder.OpenElement(10, "p");
            __builder.AddAttribute(11, "role", "alert");
                __builder.AddContent(12, error);
                __builder.CloseElement();
        }

        // Set only by a successful save, and no shown code clears it, so the confirmation stays
        // visible across later reloads and previews.
        if (aviso != null)
        {
            __builder.OpenElement(13, "p");
            __builder.AddAttribute(14, "role", "status");
                __builder.AddContent(15, aviso);
                __builder.CloseElement();
        }

        // After a failed first load, or a load for a newly selected company, `estado` is null and
        // only the header and error show. A failed reload for the same company keeps the previous
        // data on screen.
        if (estado != null)
        {
                // When no mail provider is available the form still renders and saves; only this
                // notice is added.
                if (!estado.ProveedorDisponible)
                {
                    __builder.AddMarkupContent(16, "<p class=\"hint-box\">El servidor todavía no tiene habilitado el servicio de correo. Puedes guardar tus preferencias y previsualizar el resumen; los envíos comenzarán cuando PRITERIA configure el proveedor.</p>");
                }
                __builder.OpenElement(17, "form");
                __builder.AddAttribute<System.EventArgs>(18, "onsubmit", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.EventArgs>((object) this, new System.Func<System.Threading.Tasks.Task>(this.Guardar)));
                    // Prevents the browser's own form submission, so submitting runs `Guardar` and
                    // leaves the page in place.
                    Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventPreventDefaultAttribute(__builder, 19, "onsubmit", true);
                    __builder.OpenElement(20, "fieldset");
                    // A disabled fieldset disables every control inside it, including the submit
                    // button, for as long as an operation runs.
                    __builder.AddAttribute(21, "disabled", (object) busy);
                    __builder.AddAttribute(22, "class", "form-grid");
                    __builder.AddMarkupContent(23, "<legend>Programación de la empresa</legend>\r\n            ");
                    __builder.OpenElement(24, "label");
                    __builder.OpenElement(25, "input");
                    __builder.AddAttribute(26, "type", "checkbox");
                    __builder.AddAttribute(27, "checked", Microsoft.AspNetCore.Components.BindConverter.FormatValue(estado.Preferencias.Activo, null));
                    // Edits write straight into the loaded `estado.Preferencias` object. Nothing
                    // reaches the server until `Guardar`, and a reload replaces unsaved edits.
                    __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(28, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, __value => { estado.Preferencias.Activo = __value; return; }, estado.Preferencias.Activo));
                    __builder.SetUpdatesAttributeName("checked");
                    __builder.CloseElement();
                    __builder.AddContent(29, " Enviar el resumen diario");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(30, "\r\n            ");
                    __builder.OpenElement(31, "label");
                    __builder.AddContent(32, "Correos de los destinatarios");
                    __builder.OpenElement(33, "input");
                    // Caps only the number of characters; the five-address limit in the hint text
                    // is not checked by this component.
                    __builder.AddAttribute(34, "maxlength", "1300");
                    __builder.AddAttribute(35, "placeholder", "dueno@empresa.com, gerente@empresa.com");
                    __builder.AddAttribute(36, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(estado.Preferencias.Destinatarios, null));
                    __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(37, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, __value => { estado.Preferencias.Destinatarios = __value; return; }, estado.Preferencias.Destinatarios));
                    __builder.SetUpdatesAttributeName("value");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(38, "<small>Hasta cinco correos separados por coma. Cada uno recibe su propio mensaje.</small>");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(39, "\r\n            ");
                    __builder.OpenElement(40, "label");
                    __builder.AddMarkupContent(41, "Hora de envío");
                    __builder.OpenElement(42, "input");
                    __builder.AddAttribute(43, "type", "time");
                    __builder.AddAttribute(44, "required", true);
                    __builder.AddAttribute(45, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(hora, "HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
                    // Binds to the `hora` field rather than the preferences. `Guardar` converts it
                    // to minutes, so a changed time is lost if the page reloads before saving.
                    __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(46, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, __value => { hora = __value; return; }, hora, "HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
                    __builder.SetUpdatesAttributeName("value");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(47, "\r\n            ");
                    __builder.OpenElement(48, "label");
                    __builder.AddContent(49, "Zona horaria");
                    __builder.OpenElement(50, "select");
                    __builder.AddAttribute(51, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(estado.Preferencias.ZonaHoraria, null));
                    // The options come from `Zonas`, which always includes the saved zone, so the
                    // select can display a value outside the fixed list.
                    __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(52, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, __value => { estado.Preferencias.ZonaHoraria = __value; return; }, estado.Preferencias.ZonaHoraria));
                    __builder.SetUpdatesAttributeName("value");
                    foreach (var zona in Zonas)
                    {
                        __builder.OpenElement(53, "option");
                        __builder.AddAttribute(54, "value", zona);
                        __builder.AddContent(55, zona);
                        __builder.CloseElement();
                    }

                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(56, "\r\n            ");
                    __builder.AddMarkupContent(57, "<p class=\"muted\">Se envía el día anterior completo. La programación inicia al día siguiente de activarla y requiere que la API esté en ejecución. Las ventas sin conexión se incluyen después de sincronizarse.</p>\r\n            ");
                    __builder.AddMarkupContent(58, "<button type=\"submit\">Guardar preferencias</button>");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(59, "\r\n        ");
                    __builder.OpenElement(60, "details");
                    __builder.AddMarkupContent(61, "<summary>Vista previa del correo</summary>");
                        __builder.AddMarkupContent(62, "<p>Usa la configuración guardada. Esta acción no envía correos.</p>");
                        __builder.OpenElement(63, "label");
                        __builder.AddContent(64, "Fecha del reporte");
                        __builder.OpenElement(65, "input");
                        __builder.AddAttribute(66, "type", "date");
                        __builder.AddAttribute(67, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(fecha, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
                        // Defaults to yesterday, because the summary covers the previous full day.
                        // The date travels as-is to `Previsualizar`.
                        __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(68, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, __value => { fecha = __value; return; }, fecha, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
                        __builder.SetUpdatesAttributeName("value");
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.OpenElement(69, "button");
                        __builder.AddAttribute(70, "disabled", (object) busy);
                        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(71, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object) this, new System.Func<System.Threading.Tasks.Task>(this.Previsualizar)));
                            __builder.AddContent(72, "Ver resumen");
                            __builder.CloseElement();
                            // The sandbox attribute is present with no tokens, so the browser
                            // applies every iframe restriction, scripts included, to the HTML
                            // loaded through `srcdoc`.
                            if (vista != null)
                                {
                                    __builder.OpenElement(73, "h3");
                                    __builder.AddContent(74, vista.Asunto);
                                    __builder.CloseElement();
                                    __builder.OpenElement(75, "iframe");
                                    __builder.AddAttribute(76, "title", "Vista previa del resumen diario");
                                    __builder.AddAttribute(77, "sandbox", true);
                                    __builder.AddAttribute(78, "srcdoc", vista.Html);
                                    __builder.AddAttribute(79, "style", "width:100%;height:650px;border:1px solid #dbe4ec;border-radius:12px");
                                    __builder.CloseElement();
                                }

                                __builder.CloseElement();
                                __builder.AddMarkupContent(80, "\r\n        ");
                                __builder.AddMarkupContent(81, "<h3>Últimos envíos</h3>");
                                __builder.AddMarkupContent(82, "<p class=\"muted\">“Aceptado” confirma recepción por el proveedor, no entrega en la bandeja del destinatario.</p>\r\n        ");
                                __builder.OpenElement(83, "div");
                                __builder.AddAttribute(84, "class", "table-scroll");
                                __builder.OpenElement(85, "table");
                                __builder.AddMarkupContent(86, "<thead><tr><th>Día reportado</th><th>Destinatario</th><th>Estado</th><th>Intentos</th><th>Detalle</th></tr></thead>");
                                __builder.OpenElement(87, "tbody");
                                // Each row shows one send record from `estado.Envios`, in the
                                // order the API returned them.
                                foreach (var e in estado.Envios)
                            {
                                __builder.OpenElement(88, "tr");
                                __builder.OpenElement(89, "td");
                                __builder.AddContent(90, e.FechaReporte.ToString("dd/MM/yyyy"));
                                __builder.CloseElement();
                                __builder.OpenElement(91, "td");
                                __builder.AddContent(92, e.Destinatario);
                                __builder.CloseElement();
                                __builder.OpenElement(93, "td");
                                // Turns the API's status code into a Spanish label; see
                                // `Etiqueta`.
                                __builder.AddContent(94, Etiqueta(e.Estado));
                                __builder.CloseElement();
                                __builder.OpenElement(95, "td");
                                __builder.AddContent(96, e.Intentos);
                                __builder.CloseElement();
                                __builder.OpenElement(97, "td");
                                __builder.AddContent(98, e.Error);
                                __builder.CloseElement();
                                __builder.CloseElement();
                            }

                            // Adds a single placeholder row spanning all five columns so the table
                            // is never empty.
                            if (estado.Envios.Count == 0)
                            {
                                __builder.AddMarkupContent(99, "<tr><td colspan=\"5\">Todavía no hay envíos programados.</td></tr>");
                            }

                            __builder.CloseElement();
                        __builder.CloseElement();
                    __builder.CloseElement();
            }

            __builder.CloseElement();
    }
    [Inject] private PosApiClient Api { get; set; } = default!;
    [Parameter] public Guid? EmpresaId { get; set; }

    /// <summary>
    /// Null until the first successful load. `Cargar` also resets it to null whenever `EmpresaId`
    /// changes.
    /// </summary>
    private EstadoCorreo? estado;
    /// <summary>
    /// Records which `EmpresaId` the current `estado` belongs to, so `Cargar` can tell when the
    /// company has switched.
    /// </summary>
    private Guid? empresaCargada;
    /// <summary>
    /// The last preview fetched. `Guardar` clears it because a preview built from older settings
    /// may no longer match.
    /// </summary>
    private VistaCorreo? vista;
    /// <summary>
    /// Shown as 08:00 until a load overwrites it from `MinutoDelDia`.
    /// </summary>
    private TimeOnly hora = new(8, 0);
    /// <summary>
    /// Set once when the component is created, so it does not move forward if the page stays open
    /// past midnight.
    /// </summary>
    private DateTime fecha = DateTime.Today.AddDays(-1);
    private bool busy;
    private string? error;
    private string? aviso;

    /// <summary>
    /// Appends the saved zone to the fixed list, and `Distinct` removes it again if it is already
    /// listed. For example, a saved "America/Merida" appears once, while an unlisted zone becomes
    /// the last option. With no `estado`, "America/Mexico_City" is appended and then removed as a
    /// duplicate.
    /// </summary>
    private IEnumerable<string> Zonas => new[] { "America/Mexico_City", "America/Merida", "America/Cancun", "America/Tijuana", "America/Hermosillo", "America/Chihuahua", "America/Mazatlan", "America/Monterrey", "America/Matamoros", "UTC", estado?.Preferencias.ZonaHoraria ?? "America/Mexico_City" }.Distinct();

    /// <summary>
    /// Reloads on every parameter update, including re-renders by the parent with the same
    /// `EmpresaId`, which replaces any unsaved edits.
    /// </summary>
    protected override async Task OnParametersSetAsync() => await Cargar();

    private async Task Cargar() => await Ejecutar(async () =>
    {
        // Another company's preferences are dropped first, so a failed load cannot save them
        // under the new EmpresaId.
        if (EmpresaId != empresaCargada) { estado = null; empresaCargada = EmpresaId; }
        // Assigned before the time is derived, so if the next line throws, the rest of the loaded
        // data still shows while `hora` keeps its earlier value.
        estado = await Api.EstadoCorreo(EmpresaId);
        // Splits minutes of the day into hours and minutes; for example, 510 becomes 08:30. A
        // value of 1440 or more gives hour 24 or higher, and the `TimeOnly` constructor throws, so
        // `Ejecutar` reports it as an error.
        hora = new TimeOnly(estado.Preferencias.MinutoDelDia / 60, estado.Preferencias.MinutoDelDia % 60);
    });

    private async Task Guardar() => await Ejecutar(async () =>
    {
        // Does nothing if nothing has been loaded, because there are no preferences to send.
        if (estado is null) return;
        // The reverse of the load conversion: 08:30 becomes 510. Any seconds are dropped.
        estado.Preferencias.MinutoDelDia = hora.Hour * 60 + hora.Minute;
        await Api.GuardarCorreo(EmpresaId, estado.Preferencias);
        aviso = "Preferencias guardadas. El resumen corresponde al día anterior.";
        vista = null;
    });

    private async Task Previsualizar() => await Ejecutar(async () =>
    {
        // Requests a preview for the selected `fecha`. It does not include unsaved form edits.
        vista = await Api.VistaCorreo(EmpresaId, fecha);
    });

    /// <summary>
    /// Runs one operation with `busy` set and `error` cleared. Any exception becomes the `error`
    /// message instead of propagating, and the `finally` block clears `busy` even when the
    /// operation fails.
    /// </summary>
    private async Task Ejecutar(Func<Task> action)
    {
        busy = true; error = null;
        try { await action(); }
        catch (Exception ex) { error = ex.Message; }
        finally { busy = false; }
    }

    /// <summary>
    /// Maps the known status codes to labels. Any other code is shown unchanged, and null becomes
    /// an empty string.
    /// </summary>
    private static string Etiqueta(string? s) => s switch
    {
        "ACEPTADO" => "Aceptado",
        "PENDIENTE" => "Pendiente",
        "CANCELADO" => "Cancelado",
        "REVISAR" => "Requiere revisión",
        _ => s ?? ""
    };
}
