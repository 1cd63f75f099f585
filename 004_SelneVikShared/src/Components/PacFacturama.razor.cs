/*
 * Settings screen for switching PAC timbrado providers on or off and storing their credentials:
 * one Facturama card and two Fiscalisto cards (test and live), followed by an embedded
 * PacIpsofactura component. On initialization, Cargar fetches both configurations from
 * PosApiClient and rebuilds the editable forms from them, and only a loading card shows until both
 * arrive. Each toggle and save goes through Ejecutar, which calls the API, reloads and reports the
 * outcome in the shared aviso or error field. The Probar buttons call test endpoints without
 * reloading, and busy disables the buttons while a request is in flight.
 */
using SelneVik.Contracts.Facturacion;
using SelneVik.Shared.Clients;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SelneVik.Shared.Components;

public class PacFacturama : ComponentBase
{
    /// <summary>
    /// Emitted as a raw style element at the end of each render, so the class names used in the
    /// markup below (pac-grid, pac-provider, enabled, pac-toggle and the rest) must match these
    /// selectors.
    /// </summary>
    private const string Estilos = "<style>.pac-settings{max-width:1100px}.pac-grid{display:grid;grid-template-columns:repeat(auto-fit,minmax(285px,1fr));gap:16px}.pac-provider{border-top:4px solid #aab9bc}.pac-provider.enabled{border-top-color:#168263}.pac-provider>header{display:flex;align-items:start;justify-content:space-between;gap:12px}.pac-provider h3{margin:4px 0 12px}.pac-toggle,.pac-actions .secondary{background:#eef4f5!important;color:#075477!important;border:1px solid #cbdde2!important}.pac-provider.enabled .pac-toggle{background:#fff1ee!important;color:#9b352d!important;border-color:#e8bbb5!important}.pac-form{margin-top:15px}.pac-actions{display:flex;gap:8px;flex-wrap:wrap;margin-top:14px}.pac-provider label{display:grid;gap:6px;margin-top:14px}.pac-muted,.pac-note{color:#64777d}.pac-note{margin-top:18px;padding:12px;background:#eef4f5;border-radius:9px}</style>";

    [Inject] private PosApiClient Api { get; set; } = default!;

    /// <summary>
    /// Saved Facturama state read from the server. It stays null until the first load, and the
    /// cards are not rendered before then.
    /// </summary>
    private ConfiguracionPacFacturama? config;
    /// <summary>
    /// Saved Fiscalisto state, including the enable flags for all three cards and whether each key
    /// is stored. It stays null until loaded.
    /// </summary>
    private ConfiguracionPacFiscalisto? fiscalisto;
    /// <summary>
    /// Editable Facturama credentials. They are rebuilt from config on each load, so any unsaved
    /// typing is lost after a reload.
    /// </summary>
    private GuardarConfiguracionPacFacturama form = new();
    /// <summary>
    /// Editable enable flags and Fiscalisto keys. The Facturama enable flag lives here rather than
    /// in form, so toggling Facturama is saved through the Fiscalisto endpoint.
    /// </summary>
    private GuardarConfiguracionPacFiscalisto fiscalForm = new();
    /// <summary>
    /// Each action clears both error and aviso before it runs and then sets at most one of them, so
    /// the two never show together.
    /// </summary>
    private string? error;
    private string? aviso;
    /// <summary>
    /// True while a request runs. Buttons render as disabled while it is set, so a second click
    /// cannot start an overlapping call.
    /// </summary>
    private bool busy;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "pac-settings");
        builder.AddMarkupContent(2, "<div class=\"page-intro\"><div><span class=\"eyebrow\">PAC GENERAL DE PRITERIA</span><h2>Proveedores de timbrado</h2><p>Habilita solo los PAC que ofrecerás. Cada empresa elegirá entre los habilitados.</p></div></div>");

        if (error != null)
        {
            builder.OpenElement(3, "p");
            builder.AddAttribute(4, "class", "alerta");
            builder.AddAttribute(5, "role", "alert");
            builder.AddContent(6, error);
            builder.CloseElement();
        }

        if (aviso != null)
        {
            builder.OpenElement(7, "p");
            builder.AddAttribute(8, "class", "billing-state");
            builder.AddAttribute(9, "role", "status");
            builder.OpenElement(10, "strong");
            builder.AddContent(11, aviso);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Both configurations must be present, because the card renderers dereference config and
        // fiscalisto with the null-forgiving operator.
        if (config is null || fiscalisto is null)
        {
            builder.AddMarkupContent(12, "<div class=\"card\">Cargando proveedores…</div>");
        }
        else
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "pac-grid");
            // The three helpers use disjoint fixed sequence ranges (15–74, 76–112, 114–150), and
            // the separators use 75, 113 and 151. A new element needs a number that does not
            // collide across the helpers.
            RenderFacturama(builder);
            builder.AddMarkupContent(75, "\r\n  ");
            RenderFiscalistoTest(builder);
            builder.AddMarkupContent(113, "\r\n  ");
            RenderFiscalistoLive(builder);
            builder.CloseElement();
            builder.AddMarkupContent(151, "<p class=\"pac-note\">Deshabilitar un PAC no altera los CFDI históricos: siguen usando el proveedor que los timbró.</p>");
        }

        // Sits outside the if/else, so the Ipsofactura section renders even while the providers
        // are still loading.
        builder.OpenComponent<PacIpsofactura>(152);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(153, "\r\n");
        builder.AddMarkupContent(154, Estilos);
    }

    private void RenderFacturama(RenderTreeBuilder builder)
    {
        // The toggle state is read from fiscalForm, not config. The card therefore shows the
        // flipped flag as soon as the save's first await yields a render.
        var habilitado = fiscalForm.FacturamaHabilitado;

        builder.OpenElement(15, "article");
        builder.AddAttribute(16, "class", "card pac-provider " + (habilitado ? "enabled" : "disabled"));
        builder.OpenElement(17, "header");
        builder.AddMarkupContent(18, "<div><span class=\"eyebrow\">FACTURAMA</span><h3>Multiemisor API-Lite</h3></div>");
        builder.OpenElement(19, "button");
        builder.AddAttribute(20, "type", "button");
        builder.AddAttribute(21, "class", "pac-toggle");
        builder.AddAttribute(22, "disabled", busy);
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AlternarFacturama));
        builder.AddContent(24, habilitado ? "Deshabilitar" : "Habilitar");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(25, "\r\n   ");

        builder.OpenElement(26, "span");
        builder.AddAttribute(27, "class", "status-pill " + (habilitado ? "" : "inactive"));
        // For example, an enabled and configured provider whose Ambiente is X shows "Habilitado ·
        // X", while an enabled but unconfigured one shows "Habilitado · falta configurar".
        var estado = !habilitado
            ? "Deshabilitado"
            : config!.Configurado ? "Habilitado · " + config.Ambiente : "Habilitado · falta configurar";
        builder.AddContent(28, estado);
        builder.CloseElement();

        // The credential form exists only while Facturama is enabled. Disabling it hides the
        // inputs but does not reset form.
        if (habilitado)
        {
            builder.OpenElement(29, "form");
            builder.AddAttribute(30, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, GuardarFacturama));
            // Prevents the browser's native form submission, so only GuardarFacturama handles the
            // submit and the page does not reload.
            builder.AddEventPreventDefaultAttribute(31, "onsubmit", true);
            builder.AddAttribute(32, "class", "form-grid pac-form");

            builder.OpenElement(33, "label");
            builder.AddContent(34, "Ambiente");
            builder.OpenElement(35, "select");
            // The select carries the option values "true" and "false" as text; the binder parses the
            // chosen one into Sandbox, so the option values must stay parseable as bool.
            var ambiente = form.Sandbox ? "true" : "false";
            builder.AddAttribute(36, "value", ambiente);
            builder.AddAttribute(37, "onchange", EventCallback.Factory.CreateBinder(this, (string valor) => form.Sandbox = bool.Parse(valor), ambiente));
            // Tells the renderer that the binder updates the value attribute, which keeps the
            // select's DOM value and Sandbox in step.
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(38, "option");
            builder.AddAttribute(39, "value", "true");
            builder.AddContent(40, "Pruebas");
            builder.CloseElement();
            builder.OpenElement(41, "option");
            builder.AddAttribute(42, "value", "false");
            builder.AddMarkupContent(43, "Producción");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(44, "label");
            builder.AddContent(45, "Usuario");
            builder.OpenElement(46, "input");
            builder.AddAttribute(47, "maxlength", "254");
            builder.AddAttribute(48, "required");
            builder.AddAttribute(49, "autocomplete", "username");
            builder.AddAttribute(50, "value", BindConverter.FormatValue(form.Usuario));
            builder.AddAttribute(51, "onchange", EventCallback.Factory.CreateBinder(this, (string valor) => form.Usuario = valor, form.Usuario));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(52, "label");
            builder.AddMarkupContent(53, "Contraseña");
            builder.OpenElement(54, "input");
            builder.AddAttribute(55, "type", "password");
            builder.AddAttribute(56, "minlength", "8");
            builder.AddAttribute(57, "maxlength", "300");
            builder.AddAttribute(58, "autocomplete", "new-password");
            // Cargar never copies the password, so this field is empty after every load. The
            // placeholder tells the user that leaving it empty keeps the stored password.
            builder.AddAttribute(59, "placeholder", config!.PasswordConfigurado ? "Vacío conserva la contraseña" : "Contraseña obligatoria");
            builder.AddAttribute(60, "value", BindConverter.FormatValue(form.Password));
            builder.AddAttribute(61, "onchange", EventCallback.Factory.CreateBinder(this, (string valor) => form.Password = valor, form.Password));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "pac-actions");
            builder.OpenElement(64, "button");
            builder.AddAttribute(65, "type", "submit");
            builder.AddAttribute(66, "disabled", busy);
            builder.AddContent(67, "Guardar");
            builder.CloseElement();
            builder.OpenElement(68, "button");
            builder.AddAttribute(69, "type", "button");
            builder.AddAttribute(70, "class", "secondary");
            // Probar depends on the saved Configurado flag, not on what is typed, so new
            // credentials must be saved before they can be tested.
            builder.AddAttribute(71, "disabled", busy || !config.Configurado);
            builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ProbarFacturama));
            builder.AddContent(73, "Probar");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(74, "<p class=\"pac-muted\">No se solicitan credenciales y ninguna empresa podrá seleccionarlo para nuevos CFDI.</p>");
        }

        builder.CloseElement();
    }

    private void RenderFiscalistoTest(RenderTreeBuilder builder)
    {
        var habilitado = fiscalForm.FiscalistoTestHabilitado;
        // Whether a key is stored comes from the server snapshot. The key itself is never shown
        // back, because Cargar does not copy keys into fiscalForm.
        var llaveConfigurada = fiscalisto!.TestKeyConfigurada;

        builder.OpenElement(76, "article");
        builder.AddAttribute(77, "class", "card pac-provider " + (habilitado ? "enabled" : "disabled"));
        builder.OpenElement(78, "header");
        builder.AddMarkupContent(79, "<div><span class=\"eyebrow\">FISCALISTO</span><h3>Pruebas</h3></div>");
        builder.OpenElement(80, "button");
        builder.AddAttribute(81, "type", "button");
        builder.AddAttribute(82, "class", "pac-toggle");
        builder.AddAttribute(83, "disabled", busy);
        builder.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AlternarFiscalistoTest));
        builder.AddContent(85, habilitado ? "Deshabilitar" : "Habilitar");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(86, "\r\n   ");

        builder.OpenElement(87, "span");
        builder.AddAttribute(88, "class", "status-pill " + (habilitado ? "" : "inactive"));
        builder.AddContent(89, !habilitado ? "Deshabilitado" : llaveConfigurada ? "Habilitado · listo" : "Habilitado · falta llave");
        builder.CloseElement();
        builder.AddMarkupContent(90, "\r\n   ");

        builder.OpenElement(91, "label");
        builder.AddContent(92, "Llave de pruebas");
        builder.OpenElement(93, "input");
        builder.AddAttribute(94, "type", "password");
        builder.AddAttribute(95, "maxlength", "300");
        builder.AddAttribute(96, "autocomplete", "new-password");
        builder.AddAttribute(97, "placeholder", llaveConfigurada ? "fk_test_… configurada; vacío conserva" : "fk_test_…");
        builder.AddAttribute(98, "value", BindConverter.FormatValue(fiscalForm.TestApiKey));
        builder.AddAttribute(99, "onchange", EventCallback.Factory.CreateBinder(this, (string valor) => fiscalForm.TestApiKey = valor, fiscalForm.TestApiKey));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "pac-actions");
        builder.OpenElement(102, "button");
        builder.AddAttribute(103, "type", "button");
        builder.AddAttribute(104, "disabled", busy);
        // Both Fiscalisto cards save through the same call, which sends the whole fiscalForm.
        // Saving one card therefore also sends any key typed into the other.
        builder.AddAttribute(105, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GuardarFiscalisto));
        builder.AddContent(106, "Guardar llave");
        builder.CloseElement();
        builder.OpenElement(107, "button");
        builder.AddAttribute(108, "type", "button");
        builder.AddAttribute(109, "class", "secondary");
        builder.AddAttribute(110, "disabled", busy || !llaveConfigurada);
        // Passes "test" to ProbarFiscalisto. The button stays disabled until a test key has been
        // saved.
        builder.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ProbarFiscalisto("test")));
        builder.AddContent(112, "Probar");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderFiscalistoLive(RenderTreeBuilder builder)
    {
        var habilitado = fiscalForm.FiscalistoLiveHabilitado;
        // Mirrors RenderFiscalistoTest with the live flag, the live key and sequence range
        // 114–150.
        var llaveConfigurada = fiscalisto!.LiveKeyConfigurada;

        builder.OpenElement(114, "article");
        builder.AddAttribute(115, "class", "card pac-provider " + (habilitado ? "enabled" : "disabled"));
        builder.OpenElement(116, "header");
        builder.AddMarkupContent(117, "<div><span class=\"eyebrow\">FISCALISTO</span><h3>Producción</h3></div>");
        builder.OpenElement(118, "button");
        builder.AddAttribute(119, "type", "button");
        builder.AddAttribute(120, "class", "pac-toggle");
        builder.AddAttribute(121, "disabled", busy);
        builder.AddAttribute(122, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AlternarFiscalistoLive));
        builder.AddContent(123, habilitado ? "Deshabilitar" : "Habilitar");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(124, "\r\n   ");

        builder.OpenElement(125, "span");
        builder.AddAttribute(126, "class", "status-pill " + (habilitado ? "" : "inactive"));
        builder.AddContent(127, !habilitado ? "Deshabilitado" : llaveConfigurada ? "Habilitado · listo" : "Habilitado · falta llave");
        builder.CloseElement();
        builder.AddMarkupContent(128, "\r\n   ");

        builder.OpenElement(129, "label");
        builder.AddMarkupContent(130, "Llave de producción");
        builder.OpenElement(131, "input");
        builder.AddAttribute(132, "type", "password");
        builder.AddAttribute(133, "maxlength", "300");
        builder.AddAttribute(134, "autocomplete", "new-password");
        builder.AddAttribute(135, "placeholder", llaveConfigurada ? "fk_live_… configurada; vacío conserva" : "fk_live_…");
        builder.AddAttribute(136, "value", BindConverter.FormatValue(fiscalForm.LiveApiKey));
        builder.AddAttribute(137, "onchange", EventCallback.Factory.CreateBinder(this, (string valor) => fiscalForm.LiveApiKey = valor, fiscalForm.LiveApiKey));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(138, "div");
        builder.AddAttribute(139, "class", "pac-actions");
        builder.OpenElement(140, "button");
        builder.AddAttribute(141, "type", "button");
        builder.AddAttribute(142, "disabled", busy);
        builder.AddAttribute(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GuardarFiscalisto));
        builder.AddContent(144, "Guardar llave");
        builder.CloseElement();
        builder.OpenElement(145, "button");
        builder.AddAttribute(146, "type", "button");
        builder.AddAttribute(147, "class", "secondary");
        builder.AddAttribute(148, "disabled", busy || !llaveConfigurada);
        // Passes "live" to ProbarFiscalisto. The button stays disabled until a live key has been
        // saved.
        builder.AddAttribute(149, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ProbarFiscalisto("live")));
        builder.AddContent(150, "Probar");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The cards stay in the loading state until this first Cargar completes.
    /// </summary>
    protected override async Task OnInitializedAsync() => await Cargar();

    /// <summary>
    /// Fetches the Facturama configuration first and then the Fiscalisto one, rebuilding each form
    /// from the server values. Passwords and API keys are not copied, so those inputs come back
    /// empty after every load.
    /// </summary>
    private async Task Cargar()
    {
        config = await Api.ConfiguracionPacFacturama();
        form = new GuardarConfiguracionPacFacturama { Usuario = config.Usuario, Sandbox = config.Sandbox };
        fiscalisto = await Api.ConfiguracionPacFiscalisto();
        fiscalForm = new GuardarConfiguracionPacFiscalisto
        {
            FacturamaHabilitado = fiscalisto.FacturamaHabilitado,
            FiscalistoTestHabilitado = fiscalisto.FiscalistoTestHabilitado,
            FiscalistoLiveHabilitado = fiscalisto.FiscalistoLiveHabilitado
        };
    }

    /// <summary>
    /// Shared wrapper for saves. The reload runs before aviso is set, so the success message
    /// appears together with the refreshed state. If the action fails, the reload still runs and
    /// puts a toggled flag back to its stored value. For example, a Facturama toggle from false to
    /// true whose save throws shows false again once the reload succeeds.
    /// </summary>
    private async Task Ejecutar(Func<Task> action, string mensaje)
    {
        busy = true;
        error = aviso = null;
        // If the action succeeds but the reload throws, control also reaches the catch, so the
        // reload's error message is shown instead of aviso.
        try { await action(); await Cargar(); aviso = mensaje; }
        catch (Exception ex) { error = ex.Message; try { await Cargar(); } catch { /* conserva estado local */ } }
        finally { busy = false; }
    }

    private Task GuardarFacturama() => Ejecutar(() => Api.GuardarConfiguracionPacFacturama(form), "Configuración de Facturama guardada.");
    private Task GuardarFiscalisto() => Ejecutar(() => Api.GuardarConfiguracionPacFiscalisto(fiscalForm), "Configuración de Fiscalisto guardada.");

    /// <summary>
    /// Flips the flag locally and then saves the whole fiscalForm, so any Fiscalisto key typed but
    /// not yet saved is sent along with the toggle.
    /// </summary>
    private async Task AlternarFacturama()
    {
        fiscalForm.FacturamaHabilitado = !fiscalForm.FacturamaHabilitado;
        await GuardarFiscalisto();
    }

    private async Task AlternarFiscalistoTest()
    {
        fiscalForm.FiscalistoTestHabilitado = !fiscalForm.FiscalistoTestHabilitado;
        // Same pattern as AlternarFacturama, applied to the test flag.
        await GuardarFiscalisto();
    }

    private async Task AlternarFiscalistoLive()
    {
        fiscalForm.FiscalistoLiveHabilitado = !fiscalForm.FiscalistoLiveHabilitado;
        // Same pattern as AlternarFacturama, applied to the live flag.
        await GuardarFiscalisto();
    }

    /// <summary>
    /// Does not go through Ejecutar, so no reload happens and any typed values survive the test.
    /// </summary>
    private async Task ProbarFacturama()
    {
        busy = true;
        error = aviso = null;
        try
        {
            var prueba = await Api.ProbarPacFacturama();
            // If Mensaje were "Conexión correcta." and Ambiente "sandbox", aviso would read
            // "Conexión correcta. Ambiente: sandbox."
            aviso = prueba.Mensaje + " Ambiente: " + prueba.Ambiente + ".";
        }
        catch (Exception ex) { error = ex.Message; }
        finally { busy = false; }
    }

    /// <summary>
    /// ambiente is the literal "test" or "live" from the card that was clicked, and it is passed to
    /// the API unchanged.
    /// </summary>
    private async Task ProbarFiscalisto(string ambiente)
    {
        busy = true;
        error = aviso = null;
        try { aviso = (await Api.ProbarPacFiscalisto(ambiente)).Mensaje; }
        catch (Exception ex) { error = ex.Message; }
        finally { busy = false; }
    }
}
