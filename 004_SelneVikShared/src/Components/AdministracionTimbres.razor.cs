/*
 * Admin screen, built with a hand-written Blazor render tree, for reviewing timbre requests and
 * maintaining the catalogue of timbre packages. Two tabs switch on `catalogo`: the requests tab
 * lists `rows` filtered by `estado`, and the packages tab lists `paquetes` with an `EditForm` for
 * one package copy in `form`. Choosing a request sets `seleccion`, which opens a modal where
 * `Resolver` authorizes or rejects it. `busy` is shared by every API call and disables the
 * controls while one runs. `Cargar` runs once on init and again after each successful save or
 * resolution, so both lists always come back from the server rather than being patched locally.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SelneVik.Shared.Components;

public class AdministracionTimbres : ComponentBase
{
    /// <summary>
    /// Client for all server calls: `Cargar` reads the two lists, `Guardar` writes a package,
    /// `Resolver` settles a request.
    /// </summary>
    [Inject] private SelneVik.Shared.Clients.PosApiClient Api { get; set; } = default!;
    /// <summary>
    /// False shows the requests tab and true shows the packages tab; switching tabs does not reload
    /// data.
    /// </summary>
    private bool catalogo;
    /// <summary>
    /// `estado` is sent unchanged to `GetBandejaTimbres`, and its default matches the first
    /// dropdown option. `nota` must be non-blank before either resolve button enables, and it is
    /// trimmed before sending.
    /// </summary>
    private string estado = "PAGO_REVISION", nota = "";
    /// <summary>
    /// `busy` is true during each API call; it disables buttons and also makes `Guardar` and
    /// `Resolver` return early on re-entry. `pagado` is the payment confirmation checkbox, which
    /// only authorization requires.
    /// </summary>
    private bool busy, pagado;
    /// <summary>
    /// `error` holds a caught exception message and `notice` a success message; `Cargar` clears
    /// only `error`, so a success notice survives the reload that follows it.
    /// </summary>
    private string? error, notice;
    /// <summary>
    /// Replaced wholesale by `Cargar`; if the request call throws, the previous list stays on
    /// screen.
    /// </summary>
    private List<SelneVik.Contracts.Facturacion.SolicitudTimbresAdminInfo> rows = [];
    private List<SelneVik.Contracts.Facturacion.PaqueteTimbresInfo> paquetes = [];
    /// <summary>
    /// Package being created or edited; null hides the form. `Editar` fills a fresh object, so
    /// table rows do not change until save and reload.
    /// </summary>
    private SelneVik.Contracts.Facturacion.PaqueteTimbresInfo? form;
    /// <summary>
    /// Request under review; while non-null the modal renders over whichever tab is active.
    /// </summary>
    private SelneVik.Contracts.Facturacion.SolicitudTimbresAdminInfo? seleccion;

    /// <summary>
    /// Emitted as raw markup after the section, so these rules apply to the dialog and toolbar
    /// classes used below.
    /// </summary>
    private const string Estilos =
        "<style>.stamps-admin{margin-top:18px}.stamp-tools{display:flex;align-items:end;gap:12px;flex-wrap:wrap;margin:16px 0}.stamp-tools label,.stamp-dialog label{display:grid;gap:8px}.stamp-backdrop{position:fixed;inset:0;z-index:100;display:grid;place-items:center;background:#102a43aa;padding:16px}.stamp-dialog{width:min(550px,100%);max-height:85vh;overflow:auto;box-sizing:border-box}.stamps-admin td{vertical-align:middle}.stamps-admin button{margin:4px}.stamp-dialog label{margin:14px 0}</style>";

    /// <summary>
    /// Sequence numbers stay fixed per code location so the renderer can diff; loops reuse the same
    /// numbers on each iteration. The numbers run across all the helper methods without
    /// overlapping.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "card stamps-admin");
        builder.AddMarkupContent(2, "<h2>Timbres CFDI</h2>");

        builder.OpenElement(3, "nav");
        builder.AddAttribute(4, "class", "catalog-tabs");
        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "type", "button");
        builder.AddAttribute(7, "class", catalogo ? "" : "selected");
        // After the lambda sets the flag, the EventCallback triggers a re-render that swaps the
        // tab content.
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => catalogo = false));
        builder.AddContent(9, "Solicitudes");
        builder.CloseElement();
        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "type", "button");
        builder.AddAttribute(12, "class", catalogo ? "selected" : "");
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => catalogo = true));
        builder.AddContent(14, "Paquetes");
        builder.CloseElement();
        builder.CloseElement();

        // Messages render above both tabs, so an error from a package save is still visible after
        // switching to requests.
        if (error is not null)
        {
            builder.OpenElement(15, "p");
            builder.AddAttribute(16, "class", "alerta");
            builder.AddAttribute(17, "role", "alert");
            builder.AddContent(18, error);
            builder.CloseElement();
        }
        if (notice is not null)
        {
            builder.OpenElement(19, "p");
            builder.AddAttribute(20, "role", "status");
            builder.AddContent(21, notice);
            builder.CloseElement();
        }

        if (!catalogo) RenderSolicitudes(builder);
        else RenderPaquetes(builder);

        // Rendered after either tab, so switching to packages with a request selected keeps the
        // modal open.
        if (seleccion is not null) RenderDialogo(builder, seleccion);

        builder.CloseElement();
        // Sequence 208 and 209 follow the dialog's last number, 207.
        builder.AddMarkupContent(208, "\r\n");
        builder.AddMarkupContent(209, Estilos);
    }

    private void RenderSolicitudes(RenderTreeBuilder builder)
    {
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "stamp-tools");
        builder.OpenElement(24, "label");
        builder.AddContent(25, "Estado");
        builder.OpenElement(26, "select");
        builder.AddAttribute(27, "disabled", busy);
        // Manual two-way binding: `CreateBinder` converts the change value to string, the handler
        // stores it and reloads with the new filter.
        builder.AddAttribute(28, "value", BindConverter.FormatValue(estado));
        builder.AddAttribute(29, "onchange", EventCallback.Factory.CreateBinder(this, async (string valor) =>
        {
            estado = valor;
            await Cargar();
        }, estado));
        // Tells the renderer the browser itself updates `value`, so the new selection is not
        // overwritten during diffing.
        builder.SetUpdatesAttributeName("value");
        // Options carry no value attribute, so each option's value is its text and "TODAS" reaches
        // the API as that literal string.
        var opciones = new[] { "PAGO_REVISION", "PENDIENTE", "AUTORIZADA", "RECHAZADA", "TODAS" };
        // Each option takes two sequence numbers: i = 0 uses 30 and 31, and i = 4 uses 38 and 39.
        // A sixth option would reach 40 and collide with the button below.
        for (var i = 0; i < opciones.Length; i++)
        {
            builder.OpenElement(30 + i * 2, "option");
            builder.AddContent(31 + i * 2, opciones[i]);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(40, "button");
        builder.AddAttribute(41, "type", "button");
        builder.AddAttribute(42, "disabled", busy);
        builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cargar));
        builder.AddContent(44, "Actualizar");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(45, "\r\n");
        builder.AddMarkupContent(46, "<p>Autoriza únicamente después de confirmar el pago. La autorización acredita los timbres al cliente.</p>");
        // The empty message is added but the table and its header still render beneath it.
        if (rows.Count == 0)
            builder.AddMarkupContent(47, "<p>No hay solicitudes para este filtro.</p>");

        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "table-scroll");
        builder.OpenElement(50, "table");
        builder.AddMarkupContent(51, "<thead><tr><th>Empresa y fecha</th><th>Paquete</th><th>Cantidad</th><th>Total MXN</th><th>Estado</th><th>Acciones</th></tr></thead>");
        builder.OpenElement(52, "tbody");
        foreach (var row in rows)
        {
            builder.OpenElement(53, "tr");

            builder.OpenElement(54, "td");
            builder.AddContent(55, row.Empresa);
            builder.AddMarkupContent(56, "<br>");
            builder.OpenElement(57, "small");
            // `CreadoEn` is converted to the local time zone where the code runs and printed in
            // the current culture's short date-time pattern.
            builder.AddContent(58, row.Solicitud.CreadoEn.ToLocalTime().ToString("g"));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(59, "td");
            // A null `Paquete` marks a request for a free quantity with no package price, so the
            // total column shows "Por acordar".
            builder.AddContent(60, row.Paquete?.Nombre ?? "Cantidad libre");
            builder.AddMarkupContent(61, "<br>");
            builder.OpenElement(62, "small");
            builder.AddContent(63, row.Solicitud.NotaCliente);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(64, "td");
            builder.AddContent(65, row.Solicitud.Cantidad);
            builder.CloseElement();

            builder.OpenElement(66, "td");
            // "C2" formats using the current culture's currency symbol, and the column header
            // assumes MXN.
            builder.AddContent(67, row.Paquete is null ? "Por acordar" : row.Paquete.Total.ToString("C2"));
            builder.CloseElement();

            builder.OpenElement(68, "td");
            builder.AddContent(69, row.Solicitud.Estado);
            builder.CloseElement();

            builder.OpenElement(70, "td");
            // Only requests in these two states get a Review button; all others have an empty
            // actions cell.
            if (row.Solicitud.Estado is "PENDIENTE" or "PAGO_REVISION")
            {
                builder.OpenElement(71, "button");
                builder.AddAttribute(72, "type", "button");
                builder.AddAttribute(73, "disabled", busy);
                // Captures this iteration's `row`; the dialog then reads the request from
                // `seleccion`, not from `rows`, so a reload does not change what is under review.
                builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => seleccion = row));
                builder.AddContent(75, "Revisar");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderPaquetes(RenderTreeBuilder builder)
    {
        // Opens an empty form through `Nuevo`; any edit in progress is replaced without warning.
        builder.OpenElement(76, "button");
        builder.AddAttribute(77, "type", "button");
        builder.AddAttribute(78, "disabled", busy);
        builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Nuevo));
        builder.OpenComponent<IconoAccion>(80);
        builder.AddComponentParameter(81, "Accion", "crear");
        builder.CloseComponent();
        builder.AddContent(82, "Nuevo paquete");
        builder.CloseElement();
        builder.AddMarkupContent(83, "\r\n");

        builder.OpenElement(84, "div");
        builder.AddAttribute(85, "class", "table-scroll");
        builder.OpenElement(86, "table");
        builder.AddMarkupContent(87, "<thead><tr><th>Paquete</th><th>Timbres</th><th>Precio</th><th>Total con IVA</th><th>Estado</th><th></th></tr></thead>");
        builder.OpenElement(88, "tbody");
        foreach (var p in paquetes)
        {
            builder.OpenElement(89, "tr");
            builder.OpenElement(90, "td");
            builder.AddContent(91, p.Nombre);
            builder.CloseElement();
            builder.OpenElement(92, "td");
            builder.AddContent(93, p.Cantidad);
            builder.CloseElement();
            builder.OpenElement(94, "td");
            builder.AddContent(95, p.Precio.ToString("C2"));
            builder.AddContent(96, " ");
            builder.AddContent(97, p.PrecioIncluyeIva ? "IVA incluido" : "más IVA");
            builder.CloseElement();
            builder.OpenElement(98, "td");
            builder.AddContent(99, p.Total.ToString("C2"));
            builder.CloseElement();
            builder.OpenElement(100, "td");
            builder.AddContent(101, p.Activo ? "Activo" : "Inactivo");
            builder.CloseElement();
            builder.OpenElement(102, "td");
            builder.OpenElement(103, "button");
            builder.AddAttribute(104, "type", "button");
            builder.AddAttribute(105, "disabled", busy);
            // `Editar` copies `p`, so cancelling leaves the row exactly as loaded.
            builder.AddAttribute(106, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Editar(p)));
            builder.OpenComponent<IconoAccion>(107);
            builder.AddComponentParameter(108, "Accion", "editar");
            builder.CloseComponent();
            builder.AddContent(109, "Editar");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The form renders below the table only while `form` is set.
        if (form is not null)
        {
            builder.OpenComponent<EditForm>(110);
            builder.AddComponentParameter(111, "Model", form);
            // `Guardar` runs only after the DataAnnotations validator inside the form reports no
            // errors.
            builder.AddComponentParameter(112, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, Guardar));
            // The `EditContext` argument is ignored; the method group is returned as the fragment,
            // and it reads `form` directly.
            builder.AddComponentParameter(113, "ChildContent", (RenderFragment<EditContext>)(context => RenderFormulario));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Called only while `form` is non-null, which is why every access uses `!`. Each input gets
    /// `Value`, `ValueChanged` and `ValueExpression`; the expression lets the form link validation
    /// messages to that field.
    /// </summary>
    private void RenderFormulario(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DataAnnotationsValidator>(114);
        builder.CloseComponent();
        builder.OpenComponent<ValidationSummary>(115);
        builder.CloseComponent();

        builder.OpenElement(116, "div");
        builder.AddAttribute(117, "class", "form-grid");

        builder.OpenElement(118, "label");
        builder.AddContent(119, "Nombre");
        builder.OpenComponent<InputText>(120);
        builder.AddComponentParameter(121, "Value", form!.Nombre);
        builder.AddComponentParameter(122, "ValueChanged", EventCallback.Factory.Create<string>(this, valor => form!.Nombre = valor));
        builder.AddComponentParameter(123, "ValueExpression", (Expression<Func<string>>)(() => form!.Nombre));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(124, "label");
        builder.AddContent(125, "Cantidad");
        builder.OpenComponent<InputNumber<int>>(126);
        builder.AddComponentParameter(127, "Value", form!.Cantidad);
        builder.AddComponentParameter(128, "ValueChanged", EventCallback.Factory.Create<int>(this, valor => form!.Cantidad = valor));
        builder.AddComponentParameter(129, "ValueExpression", (Expression<Func<int>>)(() => form!.Cantidad));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(130, "label");
        builder.AddContent(131, "Precio MXN");
        builder.OpenComponent<InputNumber<decimal>>(132);
        // Passed through to the rendered number input so the browser accepts cent values.
        builder.AddAttribute(133, "step", "0.01");
        builder.AddComponentParameter(134, "Value", form!.Precio);
        builder.AddComponentParameter(135, "ValueChanged", EventCallback.Factory.Create<decimal>(this, valor => form!.Precio = valor));
        builder.AddComponentParameter(136, "ValueExpression", (Expression<Func<decimal>>)(() => form!.Precio));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(137, "label");
        builder.OpenComponent<InputCheckbox>(138);
        builder.AddComponentParameter(139, "Value", form!.PrecioIncluyeIva);
        builder.AddComponentParameter(140, "ValueChanged", EventCallback.Factory.Create<bool>(this, valor => form!.PrecioIncluyeIva = valor));
        builder.AddComponentParameter(141, "ValueExpression", (Expression<Func<bool>>)(() => form!.PrecioIncluyeIva));
        builder.CloseComponent();
        builder.AddContent(142, " El precio incluye IVA");
        builder.CloseElement();

        builder.OpenElement(143, "label");
        builder.OpenComponent<InputCheckbox>(144);
        builder.AddComponentParameter(145, "Value", form!.Activo);
        builder.AddComponentParameter(146, "ValueChanged", EventCallback.Factory.Create<bool>(this, valor => form!.Activo = valor));
        builder.AddComponentParameter(147, "ValueExpression", (Expression<Func<bool>>)(() => form!.Activo));
        builder.CloseComponent();
        builder.AddContent(148, " Disponible para clientes");
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(149, "p");
        builder.AddContent(150, "Total a pagar: ");
        // `Total` is never assigned in this component; it is read from `form` on each render, so
        // it reflects the inputs after every change.
        builder.AddContent(151, form!.Total.ToString("C2"));
        builder.AddContent(152, " MXN");
        builder.CloseElement();

        // A submit button, so clicking it goes through form validation before `Guardar` runs.
        builder.OpenElement(153, "button");
        builder.AddAttribute(154, "disabled", busy);
        builder.AddAttribute(155, "type", "submit");
        builder.AddContent(156, "Guardar paquete");
        builder.CloseElement();

        builder.OpenElement(157, "button");
        builder.AddAttribute(158, "type", "button");
        builder.AddAttribute(159, "disabled", busy);
        // Discards the copy; nothing is sent and the list is unchanged.
        builder.AddAttribute(160, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => form = null));
        builder.AddContent(161, "Cancelar");
        builder.CloseElement();
    }

    /// <summary>
    /// Modal for one request. Authorizing needs both `pagado` and a non-blank note, while rejecting
    /// needs only the note; `Resolver` checks the same rules again.
    /// </summary>
    private void RenderDialogo(RenderTreeBuilder builder, SelneVik.Contracts.Facturacion.SolicitudTimbresAdminInfo actual)
    {
        builder.OpenElement(162, "div");
        builder.AddAttribute(163, "class", "stamp-backdrop");
        builder.OpenElement(164, "section");
        builder.AddAttribute(165, "role", "dialog");
        builder.AddAttribute(166, "aria-modal", "true");
        builder.AddAttribute(167, "aria-labelledby", "stamp-title");
        builder.AddAttribute(168, "class", "card stamp-dialog");

        builder.OpenElement(169, "h3");
        builder.AddAttribute(170, "id", "stamp-title");
        builder.AddContent(171, "Revisar solicitud de ");
        builder.AddContent(172, actual.Empresa);
        builder.CloseElement();

        builder.OpenElement(173, "p");
        builder.AddContent(174, actual.Solicitud.Cantidad);
        builder.AddMarkupContent(175, " timbres · ");
        builder.AddContent(176, actual.Paquete?.Nombre ?? "Cantidad libre");
        builder.AddMarkupContent(177, " · ");
        // If `Paquete` is null the whole expression is null, so the fallback text shows instead of
        // an amount.
        builder.AddContent(178, actual.Paquete?.Total.ToString("C2") ?? "Importe por acordar");
        builder.CloseElement();

        builder.OpenElement(179, "label");
        builder.AddContent(180, "Referencia del pago o nota");
        builder.OpenElement(181, "input");
        // Limits length only in the browser; `Resolver` sends whatever `nota` holds.
        builder.AddAttribute(182, "maxlength", "300");
        builder.AddAttribute(183, "value", BindConverter.FormatValue(nota));
        // Bound to the change event, so `nota` updates and the resolve buttons enable only after
        // the field commits, for example on blur, not on each keystroke.
        builder.AddAttribute(184, "onchange", EventCallback.Factory.CreateBinder(this, (string valor) => nota = valor, nota));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(185, "label");
        builder.OpenElement(186, "input");
        builder.AddAttribute(187, "type", "checkbox");
        builder.AddAttribute(188, "checked", BindConverter.FormatValue(pagado));
        // The checkbox binder converts the change to bool; unchecking it disables authorization
        // again.
        builder.AddAttribute(189, "onchange", EventCallback.Factory.CreateBinder(this, (bool valor) => pagado = valor, pagado));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(190, " Confirmé que el pago fue recibido");
        builder.CloseElement();

        builder.OpenElement(191, "div");
        builder.AddAttribute(192, "class", "stamp-tools");
        builder.OpenElement(193, "button");
        builder.AddAttribute(194, "type", "button");
        builder.AddAttribute(195, "disabled", busy || !pagado || string.IsNullOrWhiteSpace(nota));
        builder.AddAttribute(196, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Resolver(true)));
        builder.AddContent(197, "Autorizar y acreditar");
        builder.CloseElement();
        builder.OpenElement(198, "button");
        builder.AddAttribute(199, "type", "button");
        builder.AddAttribute(200, "disabled", busy || string.IsNullOrWhiteSpace(nota));
        builder.AddAttribute(201, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Resolver(false)));
        builder.AddContent(202, "Rechazar");
        builder.CloseElement();
        builder.OpenElement(203, "button");
        builder.AddAttribute(204, "type", "button");
        builder.AddAttribute(205, "disabled", busy);
        // Closing also resets the note and checkbox, so the next request starts blank.
        builder.AddAttribute(206, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cerrar));
        builder.AddContent(207, "Cerrar");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Loads both lists before first interactive use; until it finishes, the tables render empty.
    /// </summary>
    protected override async Task OnInitializedAsync() => await Cargar();

    /// <summary>
    /// Calls run one after the other: if the request call fails, neither list changes, and if the
    /// package call fails, only `rows` is updated. Either failure leaves its message in `error`.
    /// </summary>
    private async Task Cargar()
    {
        busy = true; error = null;
        try
        {
            rows = await Api.GetBandejaTimbres(estado);
            paquetes = await Api.GetPaquetesTimbres(true);
        }
        catch (Exception e) { error = e.Message; }
        finally { busy = false; }
    }

    /// <summary>
    /// The id is created client side, so `SavePaqueteTimbres` gets one for new packages too; other
    /// fields keep their defaults.
    /// </summary>
    private void Nuevo() => form = new() { Id = Guid.NewGuid() };

    private void Editar(SelneVik.Contracts.Facturacion.PaqueteTimbresInfo p) =>
        form = new()
        {
            Id = p.Id,
            Nombre = p.Nombre,
            Cantidad = p.Cantidad,
            Precio = p.Precio,
            Activo = p.Activo,
            PrecioIncluyeIva = p.PrecioIncluyeIva
        };

    /// <summary>
    /// On success the form closes and a notice is set; the reload runs after `finally` has reset
    /// `busy`, because `Cargar` sets `busy` again itself.
    /// </summary>
    private async Task Guardar()
    {
        // Blocks a second submit while a call is running or after the form was cancelled.
        if (form is null || busy) return;
        busy = true; error = notice = null;
        try { await Api.SavePaqueteTimbres(form); form = null; notice = "Paquete guardado."; }
        catch (Exception e) { error = e.Message; }
        finally { busy = false; }
        // After a failed save the form stays open with the user's values so they can retry.
        if (error is null) await Cargar();
    }

    private void Cerrar() { seleccion = null; nota = ""; pagado = false; }

    /// <summary>
    /// Sends "AUTORIZAR" or "RECHAZAR" with the trimmed note and a null third value. On success
    /// `Cerrar` clears the dialog state; on failure the dialog stays open with the note kept.
    /// </summary>
    private async Task Resolver(bool autorizar)
    {
        // Repeats the button rules: autorizar = true with pagado = false returns without a call,
        // and so does a note of only spaces.
        if (seleccion is null || busy || (autorizar && !pagado) || string.IsNullOrWhiteSpace(nota)) return;
        busy = true; error = notice = null;
        try
        {
            await Api.ResolverSolicitudTimbres(seleccion.EmpresaId, seleccion.Solicitud.Id,
                new(autorizar ? "AUTORIZAR" : "RECHAZAR", nota.Trim(), null));
            notice = autorizar ? "Solicitud autorizada y timbres acreditados." : "Solicitud rechazada.";
            Cerrar();
        }
        catch (Exception e) { error = e.Message; }
        finally { busy = false; }
        // Reload only after success, so the resolved request reappears under its new state or
        // drops out of the current filter.
        if (error is null) await Cargar();
    }
}
