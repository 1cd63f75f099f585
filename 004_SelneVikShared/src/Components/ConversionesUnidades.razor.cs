/*
 * Lists unit conversions in a table and edits one record at a time through a form bound to the
 * form field. All data goes through Servicio, which is the Cliente parameter when given and the
 * injected client otherwise. Loading and saving both run inside Run, which sets busy to disable
 * the fieldset and turns any exception into the error text. Starting a new or edited record
 * replaces form; saving sends it, reloads the whole list and closes the form.
 */
using System.Globalization;
using System.Net.Http.Json;
using SelneVik.Contracts;
using SelneVik.Shared.Clients;
using SelneVik.Shared.Dto;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SelneVik.Shared.Components;

/// <summary>
/// All state lives in private fields; the only input from the parent is the optional client.
/// </summary>
public class ConversionesUnidades : ComponentBase
    {
        /// <summary>
        /// Servicio reads this on every call, so a client set here is used for every later load and
        /// save.
        /// </summary>
        [Parameter] public PosApiClient? Cliente { get; set; }
        private PosApiClient Servicio => Cliente ?? Api;
        [Inject] private PosApiClient Api { get; set; } = default!;
        /// <summary>
        /// Replaced as a whole after each save rather than patched, so the table shows what the
        /// server returned.
        /// </summary>
        private List<ConversionUnidad> lista = [];
        /// <summary>
        /// Filled across pages at start-up; feeds the scope dropdown and the product name in each
        /// row.
        /// </summary>
        private List<Producto> productos = [];
        /// <summary>
        /// form null hides the editor; busy disables the fieldset; error and aviso are cleared at
        /// the start of each Run.
        /// </summary>
        private ConversionUnidad? form; private bool busy; private string? error; private string? aviso;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "section");
            builder.AddAttribute(1, "class", "card");
            builder.AddMarkupContent(2, "<h2>Conversiones de unidades</h2>");
            builder.AddMarkupContent(3, "<p>Define cuántas unidades de destino equivalen a una unidad de origen. Ejemplo: 1 KG = 1000 G. Para presentaciones como cajas, selecciona el producto: 1 CAJA = 24 PZA. La conversión inversa se calcula automáticamente.</p>");
            builder.AddMarkupContent(4, "<p class=\"muted\">Se usan al guardar fórmulas. Las equivalencias de producto tienen prioridad sobre las generales. No cambian existencias ni órdenes ya aprobadas; las fórmulas guardadas conservan sus cantidades hasta volver a guardarlas. Solo se utilizan equivalencias directas o inversas, sin encadenarlas.</p>");

            if (error != null)
            {
                builder.OpenElement(5, "p");
                builder.AddAttribute(6, "role", "alert");
                builder.AddContent(7, error);
                builder.CloseElement();
            }
            if (aviso != null)
            {
                builder.OpenElement(8, "p");
                builder.AddAttribute(9, "role", "status");
                builder.AddContent(10, aviso);
                builder.CloseElement();
            }

            builder.OpenElement(11, "fieldset");
            // The table sits inside this fieldset too, so while busy every input and button,
            // including the row edit buttons, is disabled.
            builder.AddAttribute(12, "disabled", busy);

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "catalog-actions");
            builder.OpenElement(15, "button");
            // Replaces any form in progress with a fresh ConversionUnidad, discarding unsaved
            // edits.
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => form = new ConversionUnidad()));
            builder.OpenComponent<IconoAccion>(17);
            builder.AddComponentParameter(18, "Accion", "crear");
            builder.CloseComponent();
            builder.AddMarkupContent(19, "Nueva conversión");
            builder.CloseElement();
            builder.CloseElement();

            if (form is not null)
            {
                builder.OpenElement(20, "form");
                builder.AddAttribute(21, "class", "form-grid");
                builder.AddAttribute(22, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, Guardar));
                // Blocks the browser's native submit so only Guardar handles it.
                builder.AddEventPreventDefaultAttribute(23, "onsubmit", true);

                builder.OpenElement(24, "label");
                builder.AddMarkupContent(25, "Ámbito");
                builder.OpenElement(26, "select");
                builder.AddAttribute(27, "value", BindConverter.FormatValue(form.ProductoId));
                // The first option has an empty value, which the Guid? binder turns into null,
                // meaning a company-wide conversion; other options bind a product Id.
                builder.AddAttribute(28, "onchange", EventCallback.Factory.CreateBinder<Guid?>(this, valor => form.ProductoId = valor, form.ProductoId));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(29, "option");
                builder.AddAttribute(30, "value");
                builder.AddContent(31, "Todos los productos de la empresa");
                builder.CloseElement();
                foreach (Producto p in productos)
                {
                    builder.OpenElement(32, "option");
                    builder.AddAttribute(33, "value", p.Id);
                    builder.AddContent(34, p.Nombre);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(35, "label");
                builder.AddMarkupContent(36, "Unidad de origen (símbolo)");
                builder.OpenElement(37, "input");
                builder.AddAttribute(38, "maxlength", "20");
                builder.AddAttribute(39, "placeholder", "KG o CAJA");
                builder.AddAttribute(40, "required");
                builder.AddAttribute(41, "value", BindConverter.FormatValue(form.Origen));
                builder.AddAttribute(42, "onchange", EventCallback.Factory.CreateBinder(this, valor => form.Origen = valor, form.Origen));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(43, "label");
                builder.AddContent(44, "Equivale a");
                builder.OpenElement(45, "input");
                builder.AddAttribute(46, "type", "number");
                // These limits are checked by the browser input; e.g. 0 or anything above
                // 1,000,000,000 is refused there.
                builder.AddAttribute(47, "min", "0.00000001");
                builder.AddAttribute(48, "max", "1000000000");
                builder.AddAttribute(49, "step", "0.00000001");
                builder.AddAttribute(50, "required");
                // Invariant culture keeps '.' as the decimal separator, which is what a number
                // input sends whatever the user's locale.
                builder.AddAttribute(51, "value", BindConverter.FormatValue(form.Factor, CultureInfo.InvariantCulture));
                builder.AddAttribute(52, "onchange", EventCallback.Factory.CreateBinder(this, valor => form.Factor = valor, form.Factor, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(53, "label");
                builder.AddMarkupContent(54, "Unidad de destino (símbolo)");
                builder.OpenElement(55, "input");
                builder.AddAttribute(56, "maxlength", "20");
                builder.AddAttribute(57, "placeholder", "G o PZA");
                builder.AddAttribute(58, "required");
                builder.AddAttribute(59, "value", BindConverter.FormatValue(form.Destino));
                builder.AddAttribute(60, "onchange", EventCallback.Factory.CreateBinder(this, valor => form.Destino = valor, form.Destino));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(61, "label");
                builder.OpenElement(62, "input");
                builder.AddAttribute(63, "type", "checkbox");
                builder.AddAttribute(64, "checked", BindConverter.FormatValue(form.Activa));
                builder.AddAttribute(65, "onchange", EventCallback.Factory.CreateBinder(this, valor => form.Activa = valor, form.Activa));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.AddContent(66, " Activa");
                builder.CloseElement();

                builder.AddMarkupContent(67, "<p>Utiliza el mismo símbolo que aparece en la unidad base del producto. Las equivalencias generales deben ser válidas para todos los productos.</p>");

                builder.OpenElement(68, "div");
                builder.AddAttribute(69, "class", "catalog-actions");
                builder.AddMarkupContent(70, "<button type=\"submit\">Guardar conversión</button>");
                builder.OpenElement(71, "button");
                builder.AddAttribute(72, "type", "button");
                builder.AddAttribute(73, "class", "btn ghost");
                // Cancelling just drops the form object; the row is untouched because Editar gave
                // the form a copy.
                builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => form = null));
                builder.AddContent(75, "Cancelar");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.OpenElement(76, "div");
            builder.AddAttribute(77, "class", "table-scroll");
            builder.OpenElement(78, "table");
            builder.AddMarkupContent(79, "<thead><tr><th>Equivalencia</th><th>Ámbito</th><th>Estado</th><th></th></tr></thead>");
            builder.OpenElement(80, "tbody");
            foreach (ConversionUnidad c in lista)
            {
                builder.OpenElement(81, "tr");

                builder.OpenElement(82, "td");
                builder.AddContent(83, "1 ");
                builder.AddContent(84, c.Origen);
                builder.AddContent(85, " = ");
                // Up to eight decimals with trailing zeros dropped, in the current culture; e.g.
                // 1000 shows '1000' and 0.5 shows '0.5'.
                builder.AddContent(86, c.Factor.ToString("0.########"));
                builder.AddContent(87, " ");
                builder.AddContent(88, c.Destino);
                builder.CloseElement();

                builder.OpenElement(89, "td");
                // A ProductoId not among the loaded products shows 'Producto no disponible'.
                builder.AddContent(90, c.ProductoId is null ? "Toda la empresa" : productos.FirstOrDefault(p => p.Id == c.ProductoId)?.Nombre ?? "Producto no disponible");
                builder.CloseElement();

                builder.OpenElement(91, "td");
                builder.AddContent(92, c.Activa ? "Activa" : "Inactiva");
                builder.CloseElement();

                builder.OpenElement(93, "td");
                builder.OpenElement(94, "button");
                // Each click captures its own row, since a foreach variable is fresh on every
                // pass.
                builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Editar(c)));
                builder.OpenComponent<IconoAccion>(96);
                builder.AddComponentParameter(97, "Accion", "editar");
                builder.CloseComponent();
                builder.AddContent(98, "Editar");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Conversions load before products; if a call throws, Run records the message and
        /// productos keeps whatever pages had arrived.
        /// </summary>
        protected override async Task OnInitializedAsync() => await Run(async () =>
        {
            lista = await Servicio.GetConversiones();
            // Requests pages of 100 until the count reaches Total or a page comes back empty; the
            // empty-page check ends the loop even if Total is larger than the items returned. E.g.
            // Total 250 takes pages 1 to 3.
            for (int page = 1; ; page++)
            {
                PagedResult<Producto> result = await Servicio.GetProductos(page: page, pageSize: 100);
                productos.AddRange(result.Items);
                if (productos.Count >= result.Total || result.Items.Count == 0) break;
            }
        });

        /// <summary>
        /// Copies each field into a new object so typing in the form leaves the row unchanged until
        /// it is saved and the list reloads.
        /// </summary>
        private void Editar(ConversionUnidad c) => form = new()
        {
            Id = c.Id,
            ProductoId = c.ProductoId,
            Origen = c.Origen,
            Destino = c.Destino,
            Factor = c.Factor,
            Activa = c.Activa
        };

        /// <summary>
        /// form! holds because the submit button exists only while form is set.
        /// </summary>
        private async Task Guardar() => await Run(async () =>
        {
            await Servicio.GuardarConversion(form!);
            // If the save or this reload throws, form = null is skipped and the form stays open
            // with the error shown.
            lista = await Servicio.GetConversiones();
            form = null;
            aviso = "Conversión guardada.";
        });

        /// <summary>
        /// Clearing error and aviso first means any message shown comes from the latest operation;
        /// the exception's Message is shown as is.
        /// </summary>
        private async Task Run(Func<Task> f)
        {
            busy = true;
            error = aviso = null;
            try { await f(); }
            catch (Exception ex) { error = ex.Message; }
            finally { busy = false; }
        }
    }
