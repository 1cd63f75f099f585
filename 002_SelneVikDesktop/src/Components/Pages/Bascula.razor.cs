/*
 * Renders a local scale setup page: on first load it fetches the saved configuration from the
 * injected scale service, and the form fields write straight back into that one config object
 * through Blazor binders. "Guardar" saves the object. "Probar" saves it first and then takes one
 * reading. In keyboard mode the reading is parsed from the text typed into the frame box;
 * otherwise the service is asked to read. The result, or an exception message, goes to one of two
 * message fields. A busy flag blocks a second test while one is running and disables both buttons.
 */
using System.Globalization;
using SelneVik.Desktop.Services;
using SelneVik.Shared.Clients;
using SelneVik.Shared.Scales;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SelneVik.Desktop.Components.Pages;

[Route("/bascula")]
public class Bascula : ComponentBase
{
    /// <summary>
    /// Replaced as a whole once loading finishes, so the first render shows a default instance; if
    /// loading throws, that default stays in place and is what a later save writes.
    /// </summary>
    private ConfiguracionBascula config = new();
    /// <summary>
    /// Holds the frame a keyboard-emulating scale types into the input; it is only read in TECLADO
    /// mode.
    /// </summary>
    private string trama = "";
    /// <summary>
    /// Rendered as an alert and a status paragraph; a null value removes that paragraph entirely.
    /// </summary>
    private string? error, aviso;
    /// <summary>
    /// True only while Probar runs; it greys out both buttons and switches the test button label to
    /// "Leyendo…".
    /// </summary>
    private bool busy;

    [Inject] private BasculaService Dispositivo { get; set; } = null!;
    [Inject] private PosApiClient Api { get; set; } = null!;

    /// <summary>
    /// Sequence numbers are fixed literals per source position and are never reused across the
    /// conditional blocks, so the renderer's diff can match elements when the TCP or keyboard
    /// sections appear or disappear.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenComponent<PageTitle>(0);
        b.AddAttribute(1, "ChildContent", (RenderFragment)(t => t.AddContent(2, "Báscula · SELNEVIK")));
        b.CloseComponent();

        b.OpenElement(3, "section");
        b.AddAttribute(4, "class", "card");
        b.AddAttribute(5, "style", "max-width:800px;margin:auto");
        b.AddMarkupContent(6, "<h1>Configuración de báscula</h1>");
        b.AddMarkupContent(7, "<p>Configuración local de este dispositivo. Usa un protocolo compatible; el conector físico por sí solo no garantiza compatibilidad.</p>");

        if (error != null)
        {
            b.OpenElement(8, "p");
            b.AddAttribute(9, "role", "alert");
            b.AddContent(10, error);
            b.CloseElement();
        }
        if (aviso != null)
        {
            b.OpenElement(11, "p");
            b.AddAttribute(12, "role", "status");
            b.AddContent(13, aviso);
            b.CloseElement();
        }

        b.OpenElement(14, "div");
        b.AddAttribute(15, "class", "form-grid");

        b.OpenElement(16, "label");
        b.OpenElement(17, "input");
        b.AddAttribute(18, "type", "checkbox");
        // FormatValue turns the bool into the attribute value, the binder parses the changed value
        // back into config, and SetUpdatesAttributeName marks "checked" as changed by the browser
        // so re-renders don't fight user edits.
        b.AddAttribute(19, "checked", BindConverter.FormatValue(config.Habilitada));
        b.AddAttribute(20, "onchange", EventCallback.Factory.CreateBinder(this, v => config.Habilitada = v, config.Habilitada));
        b.SetUpdatesAttributeName("checked");
        b.CloseElement();
        b.AddContent(21, " Habilitar báscula");
        b.CloseElement();

        b.OpenElement(22, "label");
        b.AddContent(23, "Conexión");
        b.OpenElement(24, "select");
        b.AddAttribute(25, "value", BindConverter.FormatValue(config.Transporte));
        b.AddAttribute(26, "onchange", EventCallback.Factory.CreateBinder(this, v => config.Transporte = v, config.Transporte));
        b.SetUpdatesAttributeName("value");
        b.OpenElement(27, "option");
        b.AddAttribute(28, "value", "TCP");
        b.AddContent(29, "Red TCP");
        b.CloseElement();
        b.OpenElement(30, "option");
        b.AddAttribute(31, "value", "TECLADO");
        b.AddContent(32, "Captura por teclado HID");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(33, "label");
        b.AddContent(34, "Protocolo");
        b.OpenElement(35, "select");
        b.AddAttribute(36, "value", BindConverter.FormatValue(config.Protocolo));
        b.AddAttribute(37, "onchange", EventCallback.Factory.CreateBinder(this, v => config.Protocolo = v, config.Protocolo));
        b.SetUpdatesAttributeName("value");
        b.OpenElement(38, "option");
        b.AddAttribute(39, "value", "MT_SICS");
        b.AddContent(40, "MT-SICS · solicita peso estable");
        b.CloseElement();
        b.OpenElement(41, "option");
        b.AddAttribute(42, "value", "ASCII_ST");
        b.AddContent(43, "ASCII estable ST,NT · transmisión continua");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // Host and port are only shown for TCP, but their values remain in config when switching
        // to keyboard mode and are still saved.
        if (config.Transporte == "TCP")
        {
            b.OpenElement(44, "label");
            b.AddContent(45, "IP o nombre de red");
            b.OpenElement(46, "input");
            b.AddAttribute(47, "placeholder", "192.168.1.80");
            b.AddAttribute(48, "value", BindConverter.FormatValue(config.Host));
            b.AddAttribute(49, "onchange", EventCallback.Factory.CreateBinder(this, v => config.Host = v, config.Host));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(50, "label");
            b.AddContent(51, "Puerto TCP del fabricante");
            b.OpenElement(52, "input");
            b.AddAttribute(53, "type", "number");
            b.AddAttribute(54, "min", "1");
            b.AddAttribute(55, "max", "65535");
            // Invariant culture keeps the number format independent of the machine locale both
            // when writing the value and when parsing it back, e.g. 8000 never becomes "8.000".
            b.AddAttribute(56, "value", BindConverter.FormatValue(config.Puerto, CultureInfo.InvariantCulture));
            b.AddAttribute(57, "onchange", EventCallback.Factory.CreateBinder(this, v => config.Puerto = v, config.Puerto, CultureInfo.InvariantCulture));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();
        }

        b.OpenElement(58, "label");
        b.AddContent(59, "Unidad habitual del precio de venta");
        b.OpenElement(60, "select");
        b.AddAttribute(61, "value", BindConverter.FormatValue(config.UnidadVenta));
        b.AddAttribute(62, "onchange", EventCallback.Factory.CreateBinder(this, v => config.UnidadVenta = v, config.UnidadVenta));
        b.SetUpdatesAttributeName("value");
        b.OpenElement(63, "option");
        b.AddAttribute(64, "value", "kg");
        b.AddContent(65, "Kilogramo");
        b.CloseElement();
        b.OpenElement(66, "option");
        b.AddAttribute(67, "value", "g");
        b.AddContent(68, "Gramo");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();

        b.AddMarkupContent(69, "<p>MT-SICS: <code>S S 0.500 kg</code>. ASCII: <code>ST,NT,+000.500kg</code>. Se rechazan lecturas inestables, peso negativo, sobrecarga y unidades desconocidas.</p>");

        b.OpenElement(70, "div");
        b.AddAttribute(71, "style", "display:flex;gap:12px;flex-wrap:wrap");
        b.OpenElement(72, "button");
        b.AddAttribute(73, "disabled", busy);
        b.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Guardar));
        b.AddContent(75, "Guardar configuración");
        b.CloseElement();
        b.OpenElement(76, "button");
        // The test button also needs the scale to be enabled, so a disabled scale can be saved but
        // not read.
        b.AddAttribute(77, "disabled", busy || !config.Habilitada);
        b.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Probar));
        b.AddContent(79, busy ? "Leyendo…" : "Probar lectura");
        b.CloseElement();
        b.CloseElement();

        if (config.Transporte == "TECLADO")
        {
            b.OpenElement(80, "label");
            b.AddContent(81, "Trama recibida de la báscula");
            b.OpenElement(82, "input");
            // Caps a single frame at 256 characters.
            b.AddAttribute(83, "maxlength", "256");
            // Pressing Enter in the box triggers a test; scales that type their frame and end it
            // with Enter start the reading by themselves.
            b.AddAttribute(84, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, Enter));
            b.AddAttribute(85, "autocomplete", "off");
            b.AddAttribute(86, "placeholder", "Enfoca aquí y pulsa enviar peso en la báscula");
            b.AddAttribute(87, "value", BindConverter.FormatValue(trama));
            // Bound on input rather than change, so trama already holds every character typed
            // before the Enter keydown handler runs.
            b.AddAttribute(88, "oninput", EventCallback.Factory.CreateBinder(this, v => trama = v, trama));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();
        }

        b.AddMarkupContent(89, "<p>En el carrito del POS, pulsa Pesar en el producto. Verifica que su precio esté capturado por kg o por g antes de aplicar. Una báscula USB que requiere driver serie no funciona automáticamente como teclado.</p>");
        b.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Any load failure is only surfaced as text; the page stays usable with default values.
        try { config = await Dispositivo.Configuracion(); }
        catch (Exception ex) { error = ex.Message; }
    }

    /// <summary>
    /// Clears a previous error only on success; on failure the old aviso is left as it was next to
    /// the new error.
    /// </summary>
    private async Task Guardar()
    {
        try
        {
            await Dispositivo.Guardar(config);
            error = null;
            aviso = "Configuración de báscula guardada en este dispositivo.";
        }
        catch (Exception ex) { error = ex.Message; }
    }

    /// <summary>
    /// Every key other than Enter is ignored.
    /// </summary>
    private async Task Enter(KeyboardEventArgs e)
    { if (e.Key == "Enter") await Probar(); }

    private async Task Probar()
    {
        // The text box is not disabled while busy, so this check stops a repeated Enter from
        // starting overlapping reads.
        if (busy) return;
        busy = true; error = aviso = null;
        try
        {
            // Saving comes before reading so the service reads with exactly what the form shows;
            // if the save throws, no reading is taken.
            await Dispositivo.Guardar(config);
            // In keyboard mode the frame is parsed locally with the chosen protocol; in TCP mode
            // the service performs the read.
            var lectura = config.Transporte == "TECLADO"
                ? ProtocoloBascula.Parse(trama, config.Protocolo)
                : await Dispositivo.Leer();
            // The "0.####" format shows up to four decimals without trailing zeros, e.g. 0.5
            // prints as "0.5" and 1.23456 as "1.2346"; the quantity is requested in the configured
            // sale unit.
            aviso = $"Peso estable: {lectura.Peso:0.####} {lectura.Unidad}. Cantidad de venta: {lectura.Cantidad(config.UnidadVenta):0.####} {config.UnidadVenta}.";
        }
        catch (Exception ex) { error = ex.Message; }
        finally { busy = false; }
    }
}
