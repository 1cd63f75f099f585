/*
 * Edits a company profile in a Blazor form. It loads the profile through PosApiClient whenever the
 * EmpresaId parameter is set, binds each field of the loaded PerfilEmpresa to inputs, and shows a
 * live ticket preview built from the same object. Edits change only the in-memory perfil until the
 * form is submitted, when Guardar sends it to the API and reloads it. CargarLogo has the browser
 * resize a chosen logo and stores it on perfil as a base64 data URL. Both handlers share the busy,
 * error and aviso fields, which drive the disabled form, the submit label and the alert and status
 * messages.
 */
using SelneVik.Contracts;
using SelneVik.Shared.Clients;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SelneVik.Shared.Components;

public class DatosEmpresa : ComponentBase
{
    /// <summary>
    /// Supplied by dependency injection; all loading and saving goes through this client.
    /// </summary>
    [Inject]
    PosApiClient Api { get; set; } = null!;

    /// <summary>
    /// Passed unchanged to every API call, including when it is null; a new value makes
    /// OnParametersSetAsync reload the profile.
    /// </summary>
    [Parameter]
    public Guid? EmpresaId { get; set; }

    /// <summary>
    /// The profile being edited and previewed; while it is null, the form and preview are not
    /// rendered, only the heading and any messages.
    /// </summary>
    private PerfilEmpresa? perfil;
    /// <summary>
    /// Id whose profile perfil holds, so OnParametersSetAsync can tell a change of company from a
    /// re-render for the same one.
    /// </summary>
    private Guid? empresaCargada;

    /// <summary>
    /// Colour choices for the theme picker, rendered in this order. Codigo is compared with and
    /// stored in perfil.TemaColor, Color feeds the swatch, and Nombre and Detalle are the visible
    /// labels.
    /// </summary>
    private static readonly (string Codigo, string Nombre, string Color, string Detalle)[] Temas =
    [
        ("VERDE", "Verde PRITERIA", "#087160", "Equilibrado y original"),
        ("AZUL", "Azul ejecutivo", "#075477", "Sobrio y corporativo"),
        ("TURQUESA", "Turquesa", "#087f8a", "Fresco y tecnológico"),
        ("AMBAR", "Ámbar", "#a86616", "Cálido y comercial"),
    ];

    /// <summary>
    /// True while a logo upload or a save runs; it disables the whole form fieldset and changes the
    /// submit button text.
    /// </summary>
    private bool busy;
    /// <summary>
    /// error is shown with role alert and aviso with role status; each handler clears both before
    /// it starts, so only the latest outcome shows.
    /// </summary>
    private string? error, aviso;

    /// <summary>
    /// Styles for the theme picker, emitted as raw markup after the section on every render. The
    /// picker has four columns, two below 760px wide and one below 430px. Each choice reads its
    /// colour from the --theme-swatch custom property set inline, and color-mix derives the hover
    /// and selected tint from it.
    /// </summary>
    private const string Estilos = """
        <style>
            .theme-picker-fieldset { grid-column: 1 / -1; margin: 4px 0 8px; padding: 18px; background: #f8fbfa; }
            .theme-picker-fieldset > p { margin: 0 0 14px; }
            .theme-picker { display: grid; grid-template-columns: repeat(4, minmax(0, 1fr)); gap: 10px; }
            .theme-choice { display: flex; align-items: center; gap: 10px; min-height: 66px; margin: 0; padding: 10px 12px; border: 1px solid #d6e5e3; border-radius: 12px; background: #fff; color: #173b45; cursor: pointer; transition: border-color .15s, box-shadow .15s, background .15s; }
            .theme-choice:hover, .theme-choice.selected { border-color: var(--theme-swatch); background: color-mix(in srgb, var(--theme-swatch) 7%, white); box-shadow: 0 0 0 2px color-mix(in srgb, var(--theme-swatch) 18%, transparent); }
            .theme-choice input { position: absolute; opacity: 0; pointer-events: none; }
            .theme-swatch { flex: 0 0 auto; width: 30px; height: 30px; border-radius: 50%; background: var(--theme-swatch); box-shadow: inset 0 0 0 3px #fff, 0 0 0 1px #d5e0df; }
            .theme-choice > span:last-child { display: grid; gap: 2px; min-width: 0; }
            .theme-choice strong { font-size: .86rem; }
            .theme-choice small { color: #6b7f8b; font-size: .72rem; font-weight: 500; }
            @media (max-width: 760px) { .theme-picker { grid-template-columns: repeat(2, minmax(0, 1fr)); } }
            @media (max-width: 430px) { .theme-picker { grid-template-columns: 1fr; } }
        </style>
        """;

    /// <summary>
    /// Builds the markup by hand with a RenderTreeBuilder. The sequence numbers are fixed literals
    /// so the renderer's diff can match frames between renders, and inside the theme loop the same
    /// numbers repeat on each pass. Each OpenElement or OpenComponent must be paired with a Close
    /// call in the same nesting order.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "section");
        b.AddAttribute(1, "class", "card");
        b.AddMarkupContent(2, "<h2>Perfil de empresa</h2>\n    ");
        b.AddMarkupContent(3, "<p class=\"muted\">Actualiza la información del negocio y el encabezado que aparece en tickets y documentos.</p>");

        if (error != null)
        {
            b.OpenElement(4, "p");
            b.AddAttribute(5, "role", "alert");
            b.AddContent(6, error);
            b.CloseElement();
        }
        if (aviso != null)
        {
            b.OpenElement(7, "p");
            b.AddAttribute(8, "role", "status");
            b.AddContent(9, aviso);
            b.CloseElement();
        }

        if (perfil != null)
        {
            b.OpenElement(10, "form");
            // The callback and preventDefault on the same event stop the browser's native form
            // submission and page load, so submitting only runs Guardar.
            b.AddAttribute(11, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, Guardar));
            b.AddEventPreventDefaultAttribute(12, "onsubmit", true);

            b.OpenElement(13, "fieldset");
            // A disabled fieldset disables every control nested in it, here including the radios,
            // the file input and both buttons, so no second upload or save can start while busy;
            // when busy is false the attribute is left out.
            b.AddAttribute(14, "disabled", busy);
            b.AddAttribute(15, "class", "form-grid");
            b.AddMarkupContent(16, "<legend>Información general</legend>\n            ");

            b.OpenElement(17, "label");
            b.AddContent(18, "Nombre comercial");
            b.OpenElement(19, "input");
            b.AddAttribute(20, "required");
            b.AddAttribute(21, "maxlength", "150");
            b.AddAttribute(22, "autocomplete", "organization");
            // Manual two-way binding: the value is formatted into the input, and the binder writes
            // the input's text back to perfil on change, which fires when the field loses focus
            // after an edit, not on each keystroke. SetUpdatesAttributeName tells the renderer
            // that the browser changes value itself. Every text field below uses the same pattern.
            b.AddAttribute(23, "value", BindConverter.FormatValue(perfil.Nombre));
            b.AddAttribute(24, "onchange", EventCallback.Factory.CreateBinder(this, (string? v) => perfil!.Nombre = v!, perfil.Nombre));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(25, "\n            ");

            b.OpenElement(26, "label");
            b.AddContent(27, "RFC");
            b.OpenElement(28, "input");
            b.AddAttribute(29, "required");
            // These length limits are checked only by the browser before submit.
            b.AddAttribute(30, "minlength", "12");
            b.AddAttribute(31, "maxlength", "13");
            b.AddAttribute(32, "autocomplete", "off");
            b.AddAttribute(33, "value", BindConverter.FormatValue(perfil.Rfc));
            b.AddAttribute(34, "onchange", EventCallback.Factory.CreateBinder(this, (string? v) => perfil!.Rfc = v!, perfil.Rfc));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.AddMarkupContent(35, "<small>12 caracteres para persona moral o 13 para persona física.</small>");
            b.CloseElement();
            b.AddMarkupContent(36, "\n            ");

            b.OpenElement(37, "label");
            b.AddContent(38, "Correo de contacto");
            b.OpenElement(39, "input");
            b.AddAttribute(40, "type", "email");
            b.AddAttribute(41, "maxlength", "254");
            b.AddAttribute(42, "autocomplete", "email");
            b.AddAttribute(43, "value", BindConverter.FormatValue(perfil.Email));
            b.AddAttribute(44, "onchange", EventCallback.Factory.CreateBinder(this, (string? v) => perfil!.Email = v!, perfil.Email));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(45, "\n            ");

            b.OpenElement(46, "label");
            b.AddMarkupContent(47, "Dirección de la empresa");
            b.OpenElement(48, "textarea");
            b.AddAttribute(49, "maxlength", "500");
            b.AddAttribute(50, "value", BindConverter.FormatValue(perfil.Direccion));
            b.AddAttribute(51, "onchange", EventCallback.Factory.CreateBinder(this, (string? v) => perfil!.Direccion = v!, perfil.Direccion));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(52, "\n            ");

            b.OpenElement(53, "label");
            b.AddMarkupContent(54, "Teléfono de contacto");
            b.OpenElement(55, "input");
            b.AddAttribute(56, "type", "tel");
            b.AddAttribute(57, "maxlength", "40");
            b.AddAttribute(58, "value", BindConverter.FormatValue(perfil.Telefono));
            b.AddAttribute(59, "onchange", EventCallback.Factory.CreateBinder(this, (string? v) => perfil!.Telefono = v!, perfil.Telefono));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(60, "\n            ");

            b.OpenElement(61, "label");
            b.AddContent(62, "Mensaje general al pie del ticket");
            b.OpenElement(63, "textarea");
            b.AddAttribute(64, "maxlength", "300");
            b.AddAttribute(65, "placeholder", "¡Gracias por su compra! Vuelve pronto.");
            b.AddAttribute(66, "value", BindConverter.FormatValue(perfil.MensajeTicket));
            b.AddAttribute(67, "onchange", EventCallback.Factory.CreateBinder(this, (string? v) => perfil!.MensajeTicket = v!, perfil.MensajeTicket));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.AddMarkupContent(68, "<small>Se usa como mensaje predeterminado en todas las sucursales que no tengan uno propio. Máximo 300 caracteres.</small>");
            b.CloseElement();
            b.AddMarkupContent(69, "\n            ");

            b.OpenElement(70, "label");
            b.AddAttribute(71, "class", "checkbox-row");
            b.OpenElement(72, "input");
            b.AddAttribute(73, "type", "checkbox");
            // Same binding pattern, applied to the checked attribute with a bool binder.
            b.AddAttribute(74, "checked", BindConverter.FormatValue(perfil.MostrarEnlaceFacturacionTicket));
            b.AddAttribute(75, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => perfil!.MostrarEnlaceFacturacionTicket = v, perfil.MostrarEnlaceFacturacionTicket));
            b.SetUpdatesAttributeName("checked");
            b.CloseElement();
            b.AddMarkupContent(76, "<span><strong>Mostrar URL de facturación en el ticket</strong><small>Permite que el cliente vea el enlace para solicitar su factura al final del ticket. Esta opción aplica a toda la empresa.</small></span>");
            b.CloseElement();
            b.AddMarkupContent(77, "\n            ");

            b.OpenElement(78, "fieldset");
            b.AddAttribute(79, "class", "theme-picker-fieldset");
            b.AddMarkupContent(80, "<legend>Color de la interfaz</legend>\n                ");
            b.AddMarkupContent(81, "<p class=\"muted\">Elige el acento para botones, enlaces y estados seleccionados. Las superficies y colores de alerta se mantienen para conservar la legibilidad.</p>\n                ");
            b.OpenElement(82, "div");
            b.AddAttribute(83, "class", "theme-picker");
            b.AddAttribute(84, "role", "radiogroup");
            b.AddAttribute(85, "aria-label", "Paleta de color de la interfaz");
            // Each theme becomes a visually hidden radio inside a clickable card; all radios share
            // the name temaColor, so the browser keeps at most one selected.
            foreach (var tema in Temas)
            {
                b.OpenElement(86, "label");
                // Adds the selected class to the card whose Codigo equals perfil.TemaColor; if
                // TemaColor matches no code, no card is highlighted and no radio is checked.
                b.AddAttribute(87, "class", "theme-choice " + (perfil.TemaColor == tema.Codigo ? "selected" : ""));
                b.AddAttribute(88, "style", "--theme-swatch:" + tema.Color);
                b.OpenElement(89, "input");
                b.AddAttribute(90, "type", "radio");
                b.AddAttribute(91, "name", "temaColor");
                b.AddAttribute(92, "value", tema.Codigo);
                b.AddAttribute(93, "checked", perfil.TemaColor == tema.Codigo);
                // The handler ignores the event value and sets the code captured from this pass; a
                // foreach variable is fresh on each iteration, so each radio stores its own code.
                b.AddAttribute(94, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => { perfil!.TemaColor = tema.Codigo; }));
                b.CloseElement();
                b.AddMarkupContent(95, "\n                            <span class=\"theme-swatch\" aria-hidden=\"true\"></span>");
                b.OpenElement(96, "span");
                b.OpenElement(97, "strong");
                b.AddContent(98, tema.Nombre);
                b.CloseElement();
                b.OpenElement(99, "small");
                b.AddContent(100, tema.Detalle);
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(101, "\n            ");

            b.OpenElement(102, "label");
            b.AddContent(103, "Logotipo");
            // The accept list only filters the file picker; CargarLogo checks the type and size
            // again.
            b.OpenComponent<InputFile>(104);
            b.AddComponentParameter(105, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, CargarLogo));
            b.AddComponentParameter(106, "accept", "image/png,image/jpeg");
            b.CloseComponent();
            b.AddMarkupContent(107, "<small>PNG o JPG. Se ajusta automáticamente hasta 600 × 300 píxeles; resultado máximo 256 KB.</small>");
            b.CloseElement();

            // Offered only when a logo is set. It clears LogotipoUrl in memory, and the removal is
            // persisted only when the form is saved; type button keeps the click from submitting
            // the form.
            if (!string.IsNullOrEmpty(perfil.LogotipoUrl))
            {
                b.OpenElement(108, "button");
                b.AddAttribute(109, "type", "button");
                b.AddAttribute(110, "class", "btn ghost");
                b.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { perfil!.LogotipoUrl = null; }));
                b.OpenComponent<IconoAccion>(112);
                b.AddComponentParameter(113, "Accion", "quitar");
                b.CloseComponent();
                b.AddContent(114, "Quitar logotipo");
                b.CloseElement();
            }

            b.OpenElement(115, "button");
            b.AddAttribute(116, "type", "submit");
            b.AddContent(117, busy ? "Guardando…" : "Guardar información de la empresa");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();

            b.AddMarkupContent(118, "\n        ");
            b.AddMarkupContent(119, "<h3>Vista previa</h3>\n        ");
            b.OpenElement(120, "div");
            b.AddAttribute(121, "style", "max-width:300px;text-align:center;background:white;color:black;padding:20px;border:1px dashed #bbb;overflow-wrap:anywhere");
            // The preview image is drawn only when LogoValido accepts the value and the value is
            // non-empty, so a rejected value leaves the preview without an image.
            if (PerfilEmpresa.LogoValido(perfil.LogotipoUrl) && !string.IsNullOrEmpty(perfil.LogotipoUrl))
            {
                b.OpenElement(122, "img");
                b.AddAttribute(123, "src", perfil.LogotipoUrl);
                b.AddAttribute(124, "alt", "Logo de la empresa");
                b.AddAttribute(125, "style", "max-width:200px;max-height:100px;object-fit:contain");
                b.CloseElement();
            }
            b.OpenElement(126, "h3");
            b.AddContent(127, perfil.Nombre);
            b.CloseElement();
            b.OpenElement(128, "div");
            b.AddContent(129, "RFC ");
            b.AddContent(130, perfil.Rfc);
            b.CloseElement();
            b.OpenElement(131, "div");
            b.AddContent(132, perfil.Direccion);
            b.CloseElement();
            b.OpenElement(133, "div");
            b.AddContent(134, perfil.Telefono);
            b.CloseElement();
            b.OpenElement(135, "div");
            b.AddContent(136, perfil.Email);
            b.CloseElement();
            b.AddMarkupContent(137, "<hr>");
            b.AddMarkupContent(138, "<p>Detalle de la venta</p>");
            b.OpenElement(139, "strong");
            // Null, empty or whitespace-only messages fall back to the default thank-you text; a
            // message of three spaces previews as the default.
            b.AddContent(140, string.IsNullOrWhiteSpace(perfil.MensajeTicket) ? "¡Gracias por su compra!" : perfil.MensajeTicket);
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(141, "\n        ");
            b.AddMarkupContent(142, "<p class=\"muted\">Los datos se aplican a nuevos tickets y documentos. La dirección de la sucursal también se muestra cuando está disponible.</p>");
        }

        b.CloseElement();
        b.AddMarkupContent(143, "\n");
        b.AddMarkupContent(144, Estilos);
    }

    protected override async System.Threading.Tasks.Task OnParametersSetAsync()
    {
        // This runs whenever the parameters are set, so a new EmpresaId reloads the profile. On
        // failure perfil keeps its previous value only for the same company; it is null on the
        // first load or after the company changes.
        if (EmpresaId != empresaCargada) { perfil = null; empresaCargada = EmpresaId; }
        // A failure shows the exception message. A later successful load here does not clear
        // error; only the start of CargarLogo or Guardar does.
        try { perfil = await Api.PerfilEmpresa(EmpresaId); }
        catch (Exception ex) { error = ex.Message; }
    }

    /// <summary>
    /// Validates the chosen file, has the browser scale it, and stores the result on perfil as a
    /// data URL for the preview and the next save. Any failure becomes the error message and leaves
    /// the previous logo in place.
    /// </summary>
    private async System.Threading.Tasks.Task CargarLogo(InputFileChangeEventArgs e)
    {
        // As an async event handler, the component renders once when the first await yields and
        // again when the handler finishes, so the busy state shows while the upload runs.
        busy = true; error = null; aviso = null;

        try
        {
            var tipo = e.File.ContentType;
            // && binds tighter than ||, so a file is rejected when its type is neither PNG nor
            // JPEG, or when it exceeds 5_242_880 bytes (5 × 1024 × 1024). A 6 MB PNG and a 100 KB
            // GIF are both rejected; the type is the one the browser reports.
            if (tipo != "image/png" && tipo != "image/jpeg" || e.File.Size > 5_242_880)
                throw new InvalidOperationException("Selecciona un PNG o JPG de hasta 5 MB.");

            // The browser resizes the image to fit within 600 by 300 pixels while keeping the
            // aspect ratio, in the same format; a 1200 × 400 image becomes 600 × 200.
            var imagen = await e.File.RequestImageFileAsync(e.File.ContentType, 600, 300);
            // OpenReadStream throws once the data exceeds 262,144 bytes (256 × 1024), so a resized
            // image still over 256 KB ends in the catch with that exception's message.
            await using var stream = imagen.OpenReadStream(256 * 1024);
            using var memoria = new MemoryStream();
            await stream.CopyToAsync(memoria);

            // Base64 grows the bytes by 4/3, so the largest accepted image, 262,144 bytes, gives
            // 349,528 characters after the prefix.
            var data = $"data:{imagen.ContentType};base64,{Convert.ToBase64String(memoria.ToArray())}";
            // A value that LogoValido rejects is not stored, so the previous logo stays.
            if (!PerfilEmpresa.LogoValido(data)) throw new InvalidOperationException("No se pudo leer el logo. Utiliza otro PNG o JPG.");
            perfil!.LogotipoUrl = data;
        }
        catch (Exception ex) { error = ex.Message; }
        finally { busy = false; }
    }

    /// <summary>
    /// Sends the edited profile, then fetches it again so the form and preview show what the server
    /// stored. The success notice is set only after both calls succeed. If either call throws, the
    /// prefixed message is shown and perfil keeps the local edits.
    /// </summary>
    private async System.Threading.Tasks.Task Guardar()
    {
        busy = true; error = aviso = null;
        try
        {
            await Api.GuardarPerfilEmpresa(EmpresaId, perfil!);
            perfil = await Api.PerfilEmpresa(EmpresaId);
            aviso = "Cambios guardados y verificados. Los tickets usarán este encabezado.";
        }
        catch (Exception ex) { error = "No se guardó la información de la empresa: " + ex.Message; }
        finally { busy = false; }
    }
}
