/*
 * Renders a card for editing the Ipsofactura sandbox and production settings and uses the injected
 * API client to load, save and test them. OnInitializedAsync calls Load, which fetches the stored
 * configuration and rebuilds the form from the two enabled flags only, so both key fields start
 * empty. Guardar and Probar share the busy, error and notice fields. Each one clears the messages,
 * disables the inputs while its request runs, and then reports the result as an alert or status
 * paragraph. After every save attempt the typed keys are wiped from the form, whether the save
 * worked or not.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SelneVik.Contracts.Facturacion;
using SelneVik.Shared.Clients;

namespace SelneVik.Shared.Components;

public class PacIpsofactura : ComponentBase
{
    [Inject] private PosApiClient Api { get; set; } = null!;
    /// <summary>
    /// Stays null until Load succeeds. While it is null, only the heading and any error render, so
    /// a failed first load shows no form at all.
    /// </summary>
    private IpsofacturaConfiguracion? config;
    /// <summary>
    /// Request body for the save. The key properties stay null unless the user types one. When a
    /// key is already configured, the placeholder tells the user that leaving the field empty keeps
    /// it.
    /// </summary>
    private GuardarIpsofactura form = new();
    /// <summary>
    /// While true, every input and button is disabled, which stops a second save or test from
    /// starting while one is still awaiting.
    /// </summary>
    private bool busy;
    private string? error;
    private string? notice;

    /// <summary>
    /// Sequence numbers are fixed literals and unique across the conditional branches, so the
    /// renderer can diff the error, notice and form blocks independently as they appear and
    /// disappear.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "card");
        builder.AddAttribute(2, "style", "margin-top:18px");
        builder.AddMarkupContent(3, "<h3>Ipsofactura multiemisor</h3>");

        if (error is not null)
        {
            builder.OpenElement(4, "p");
            builder.AddAttribute(5, "role", "alert");
            builder.AddAttribute(6, "class", "alerta");
            builder.AddContent(7, error);
            builder.CloseElement();
        }

        if (notice is not null)
        {
            builder.OpenElement(8, "p");
            builder.AddAttribute(9, "role", "status");
            builder.AddContent(10, notice);
            builder.CloseElement();
        }

        if (config is not null)
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "form-grid");

            // Sandbox column
            builder.OpenElement(13, "div");
            builder.AddMarkupContent(14, "<h4>Pruebas</h4>");
            builder.OpenElement(15, "label");
            builder.OpenElement(16, "input");
            builder.AddAttribute(17, "type", "checkbox");
            builder.AddAttribute(18, "disabled", busy);
            builder.AddAttribute(19, "checked", BindConverter.FormatValue(form.SandboxHabilitado));
            // The binder writes the new checkbox state back into the form, and
            // SetUpdatesAttributeName tells the renderer that this event updates the checked
            // attribute.
            builder.AddAttribute(20, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => form.SandboxHabilitado = value, form.SandboxHabilitado));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddContent(21, " Habilitar sandbox");
            builder.CloseElement();
            builder.OpenElement(22, "label");
            builder.AddContent(23, "API key");
            builder.OpenElement(24, "input");
            builder.AddAttribute(25, "type", "password");
            builder.AddAttribute(26, "autocomplete", "new-password");
            builder.AddAttribute(27, "maxlength", "300");
            builder.AddAttribute(28, "disabled", busy);
            // The placeholder depends on the server-reported flag, not on the form, so it changes
            // only after Load refreshes config.
            builder.AddAttribute(29, "placeholder", config.SandboxConfigurado ? "Configurada; vacío conserva" : "ifk_test_…");
            builder.AddAttribute(30, "value", BindConverter.FormatValue(form.SandboxApiKey));
            builder.AddAttribute(31, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => form.SandboxApiKey = value, form.SandboxApiKey));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(32, "button");
            builder.AddAttribute(33, "type", "button");
            // Testing is allowed only for a key the server already reports as configured, so a key
            // that is typed but not yet saved cannot be tested.
            builder.AddAttribute(34, "disabled", busy || !config.SandboxConfigurado);
            builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Probar("sandbox")));
            builder.AddMarkupContent(36, "Probar conexión");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(37, "\r\n");

            // Production column
            builder.OpenElement(38, "div");
            builder.AddMarkupContent(39, "<h4>Producción</h4>");
            builder.OpenElement(40, "label");
            builder.OpenElement(41, "input");
            builder.AddAttribute(42, "type", "checkbox");
            builder.AddAttribute(43, "disabled", busy);
            builder.AddAttribute(44, "checked", BindConverter.FormatValue(form.ProduccionHabilitado));
            builder.AddAttribute(45, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => form.ProduccionHabilitado = value, form.ProduccionHabilitado));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(46, " Habilitar producción");
            builder.CloseElement();
            builder.OpenElement(47, "label");
            builder.AddContent(48, "API key");
            builder.OpenElement(49, "input");
            builder.AddAttribute(50, "type", "password");
            builder.AddAttribute(51, "autocomplete", "new-password");
            builder.AddAttribute(52, "maxlength", "300");
            builder.AddAttribute(53, "disabled", busy);
            builder.AddAttribute(54, "placeholder", config.ProduccionConfigurado ? "Configurada; vacío conserva" : "ifk_live_…");
            builder.AddAttribute(55, "value", BindConverter.FormatValue(form.ProduccionApiKey));
            builder.AddAttribute(56, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => form.ProduccionApiKey = value, form.ProduccionApiKey));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(57, "button");
            builder.AddAttribute(58, "type", "button");
            builder.AddAttribute(59, "disabled", busy || !config.ProduccionConfigurado);
            builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Probar("produccion")));
            builder.AddMarkupContent(61, "Probar conexión");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            // A single save button, outside the grid, sends both columns in one request.
            builder.OpenElement(62, "button");
            builder.AddAttribute(63, "type", "button");
            builder.AddAttribute(64, "disabled", busy);
            builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Guardar));
            builder.AddContent(66, "Guardar Ipsofactura");
            builder.CloseElement();
            builder.AddMarkupContent(67, "\r\n");
            builder.AddMarkupContent(68, "<p>Llaves cifradas. Cada empresa registra su propio RFC y CSD. Los CFDI históricos conservan su proveedor.</p>");
        }

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // The exception message becomes the alert, and config stays null, so the user sees only
        // the error.
        try { await Load(); }
        catch (Exception ex) { error = ex.Message; }
    }

    private async Task Load()
    {
        config = await Api.GetIpsofactura();
        // Replacing the whole form drops any key text left from before and copies only the enabled
        // flags from the server.
        form = new()
        {
            SandboxHabilitado = config.SandboxHabilitado,
            ProduccionHabilitado = config.ProduccionHabilitado
        };
    }

    private async Task Guardar()
    {
        busy = true; error = notice = null;
        try
        {
            await Api.SaveIpsofactura(form);
            // Reloading refreshes the configured flags, so the placeholders and test buttons match
            // the new state. If this reload throws after a successful save, the error is shown
            // instead of the notice.
            await Load();
            notice = "Configuración guardada.";
        }
        catch (Exception ex) { error = ex.Message; }
        finally
        {
            // Runs on success and on failure, so keys never stay in memory or in the inputs after
            // an attempt, and a failed save means typing them again.
            form.SandboxApiKey = form.ProduccionApiKey = null;
            busy = false;
        }
    }

    private async Task Probar(string ambiente)
    {
        busy = true; error = notice = null;
        // The message returned by the test call is shown as the status. A thrown exception shows
        // as the alert instead.
        try { notice = (await Api.TestIpsofactura(ambiente)).Mensaje; }
        catch (Exception ex) { error = ex.Message; }
        finally { busy = false; }
    }
}
