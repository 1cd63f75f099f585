/*
 * Renders a promotions screen: a table of existing promotions and, while one is being created or
 * edited, a form whose fields change with the promotion type. On initialization it loads
 * promotions, branches and every page of products through the client passed as Cliente, and every
 * later call goes through that same client. Form inputs write into the private form object, which
 * Guardar validates, saves and then drops before reloading the list. Server calls run through
 * Ejecutar, which sets busy so bound buttons are disabled and turns any exception into the error
 * text shown at the top. The two group types reuse CantidadMaxima and Valor for group size and for
 * paid units or group price.
 */
using SelneVik.Contracts;
using System.Globalization;
using System.Text.Json;
using SelneVik.Shared.Clients;
using SelneVik.Shared.Dto;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SelneVik.Shared.Components;

/// <summary>
/// Component that builds its markup by hand in BuildRenderTree; all state lives in the private
/// fields below, and each event handler changes them and relies on the re-render that follows the
/// event.
/// </summary>
public class PromocionesCatalogo : ComponentBase
{
    /// <summary>
    /// Attribute added to every element and written into every markup string so that styles scoped
    /// by this attribute match; a new element without it would not pick up those styles.
    /// </summary>
    private const string ScopeId = "b-9vgs41ppqk";

    /// <summary>
    /// Client used for every server call; OnInitializedAsync copies it into api before the first
    /// request.
    /// </summary>
    [Parameter, EditorRequired] public PosApiClient Cliente { get; set; } = default!;
    [Inject] private PosApiClient Api { get; set; } = default!;

    /// <summary>
    /// Assigned from Cliente at the start of OnInitializedAsync, so any handler that runs before
    /// initialization completes would find it unset.
    /// </summary>
    private PosApiClient api = default!;
    /// <summary>
    /// Promotions shown in the table, replaced wholesale after each save or state change rather
    /// than patched locally.
    /// </summary>
    private List<PromocionDto> promociones = [];
    /// <summary>
    /// Every product loaded page by page at startup; the picker, the dropdown and AgregarProducto
    /// all search this list.
    /// </summary>
    private List<Producto> productos = [];
    /// <summary>
    /// Branches for the Sucursal select and for turning a promotion's SucursalId into a name in the
    /// table.
    /// </summary>
    private List<SucursalPromocionDto> branches = [];
    /// <summary>
    /// Promotion being created or edited; null means the form is hidden. Editar fills it with a
    /// copy, so typing never touches the row shown in the table.
    /// </summary>
    private PromocionDto? form;
    /// <summary>
    /// Product chosen in the single-product dropdown; AgregarProducto resets it to null after
    /// adding.
    /// </summary>
    private Guid? productoId;
    /// <summary>
    /// Quantity that AgregarProducto gives the next product added through the dropdown; reset to 1
    /// after each add and whenever the form opens.
    /// </summary>
    private decimal cantidadProducto = 1;
    /// <summary>
    /// Text filter for the multi-product picker, updated on every keystroke; an empty value matches
    /// every product.
    /// </summary>
    private string busquedaProductos = "";
    /// <summary>
    /// True while Ejecutar awaits a server call; many buttons and picker checkboxes bind their
    /// disabled state to it.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Message of the last exception caught by Ejecutar, or a validation text from AgregarProducto;
    /// shown as an alert.
    /// </summary>
    private string? error;
    /// <summary>
    /// Success notice shown after a save; cleared by Nuevo and Editar but left in place by
    /// Cancelar.
    /// </summary>
    private string? aviso;

    /// <summary>
    /// Weekday labels in display order, Monday first. The DayOfWeek value gives the bit used in
    /// DiasSemanaMask, so the order here only affects how checkboxes and DiasTexto list days.
    /// </summary>
    private static readonly (DayOfWeek Day, string Label)[] Days =
    [
        (DayOfWeek.Monday, "Lun"), (DayOfWeek.Tuesday, "Mar"), (DayOfWeek.Wednesday, "Mié"),
        (DayOfWeek.Thursday, "Jue"), (DayOfWeek.Friday, "Vie"), (DayOfWeek.Saturday, "Sáb"),
        (DayOfWeek.Sunday, "Dom")
    ];

    /// <summary>
    /// Writes the header, the messages, the optional form and the promotions table. Each literal
    /// sequence number names one fixed position in this method, and loops reuse the same numbers
    /// for each item, so the diff can match elements between renders; a new element needs its own
    /// unused number rather than a shifted range.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "card promo-catalog");
        builder.AddAttribute(2, ScopeId);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "page-intro");
        builder.AddAttribute(5, ScopeId);
        builder.AddMarkupContent(6, "<div b-9vgs41ppqk><span class=\"eyebrow\" b-9vgs41ppqk>PRECIOS Y OFERTAS</span><h2 b-9vgs41ppqk>Promociones</h2><p b-9vgs41ppqk>Configura descuentos por cantidad y combos. El POS calcula el ahorro al cambiar el carrito y la API lo valida al sincronizar la venta.</p></div>");
        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "disabled", busy);
        // Opens an empty form; only disabled while a server call is running.
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Nuevo));
        builder.AddAttribute(10, ScopeId);
        builder.OpenComponent<IconoAccion>(11);
        builder.AddComponentParameter(12, "Accion", "crear");
        builder.CloseComponent();
        builder.AddMarkupContent(13, "Nueva promoción");
        builder.CloseElement();
        builder.CloseElement();

        // Error and notice paragraphs are independent, so both can show at once, for example a
        // notice from a save followed by a failed pause.
        if (error is not null)
        {
            builder.OpenElement(14, "p");
            builder.AddAttribute(15, "class", "alerta");
            builder.AddAttribute(16, "role", "alert");
            builder.AddAttribute(17, ScopeId);
            builder.AddContent(18, error);
            builder.CloseElement();
        }

        if (aviso is not null)
        {
            builder.OpenElement(19, "p");
            builder.AddAttribute(20, "class", "billing-state");
            builder.AddAttribute(21, "role", "status");
            builder.AddAttribute(22, ScopeId);
            builder.AddContent(23, aviso);
            builder.CloseElement();
        }

        // The whole form is skipped while no promotion is being created or edited.
        if (form is not null)
        {
            builder.OpenElement(24, "form");
            builder.AddAttribute(25, "class", "form-grid card");
            // Submitting runs Guardar; the prevent-default flag on the next line stops the
            // browser's own form submission so the page is not reloaded.
            builder.AddAttribute(26, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, Guardar));
            builder.AddEventPreventDefaultAttribute(27, "onsubmit", true);
            builder.AddAttribute(28, ScopeId);

            builder.OpenElement(29, "h3");
            builder.AddAttribute(30, "class", "full");
            builder.AddAttribute(31, ScopeId);
            // An Id of Guid.Empty is treated as a new promotion for the heading text.
            builder.AddContent(32, form.Id == Guid.Empty ? "Crear promoción" : "Editar promoción");
            builder.CloseElement();
            builder.AddMarkupContent(33, "\r\n            ");

            builder.OpenElement(34, "label");
            builder.AddAttribute(35, ScopeId);
            builder.AddContent(36, "Nombre visible ");
            builder.OpenElement(37, "input");
            builder.AddAttribute(38, "maxlength", "100");
            builder.AddAttribute(39, "required");
            builder.AddAttribute(40, "placeholder", "Ej. 3 refrescos por $50");
            builder.AddAttribute(41, "value", BindConverter.FormatValue(form.Nombre));
            // Binders write back on change, not on every keystroke; SetUpdatesAttributeName tells
            // the renderer the event updates the value attribute so the diff does not fight the
            // user's input.
            builder.AddAttribute(42, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => form!.Nombre = value, form.Nombre));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(43, ScopeId);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(44, "\r\n            ");

            builder.OpenElement(45, "label");
            builder.AddAttribute(46, ScopeId);
            builder.AddContent(47, "Tipo");
            builder.OpenElement(48, "select");
            // Changing the type runs CambiarTipo right after storing it, which resets group size
            // and value defaults but keeps the product list.
            builder.AddAttribute(49, "value", BindConverter.FormatValue(form.Tipo));
            builder.AddAttribute(50, "onchange", EventCallback.Factory.CreateBinder(this, (string value) =>
            {
                form!.Tipo = value;
                CambiarTipo();
            }, form.Tipo));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(51, ScopeId);
            builder.OpenElement(52, "option");
            builder.AddAttribute(53, "value", "VOLUMEN");
            builder.AddAttribute(54, ScopeId);
            builder.AddContent(55, "Descuento por cantidad");
            builder.CloseElement();
            builder.OpenElement(56, "option");
            builder.AddAttribute(57, "value", "RANGO");
            builder.AddAttribute(58, ScopeId);
            builder.AddContent(59, "Escala por rango");
            builder.CloseElement();
            builder.OpenElement(60, "option");
            builder.AddAttribute(61, "value", "COMBO");
            builder.AddAttribute(62, ScopeId);
            builder.AddContent(63, "Combo de productos");
            builder.CloseElement();
            builder.OpenElement(64, "option");
            builder.AddAttribute(65, "value", "GRUPO_3X2");
            builder.AddAttribute(66, ScopeId);
            builder.AddContent(67, "Lleva X, paga Y");
            builder.CloseElement();
            builder.OpenElement(68, "option");
            builder.AddAttribute(69, "value", "GRUPO_PRECIO_FIJO");
            builder.AddAttribute(70, ScopeId);
            builder.AddContent(71, "Precio fijo por grupo");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // For RANGO, the quantity of the only product is the lower bound and CantidadMaxima is
            // the optional upper bound; Guardar checks the pair.
            if (form.Tipo == "RANGO")
            {
                builder.OpenElement(72, "label");
                builder.AddAttribute(73, ScopeId);
                builder.AddMarkupContent(74, "Cantidad máxima (opcional)");
                builder.OpenElement(75, "input");
                builder.AddAttribute(76, "type", "number");
                builder.AddAttribute(77, "min", "0");
                builder.AddAttribute(78, "step", "0.0001");
                // Invariant culture keeps a dot as decimal separator, which number inputs require
                // whatever the user's culture; an empty box binds to null, meaning no upper limit.
                builder.AddAttribute(79, "value", BindConverter.FormatValue(form.CantidadMaxima, CultureInfo.InvariantCulture));
                builder.AddAttribute(80, "onchange", EventCallback.Factory.CreateBinder(this, (decimal? value) => form!.CantidadMaxima = value, form.CantidadMaxima, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.AddAttribute(81, ScopeId);
                builder.CloseElement();
                builder.AddMarkupContent(82, "<small b-9vgs41ppqk>Déjala vacía para un rango sin límite superior.</small>");
                builder.CloseElement();
            }

            // GRUPO_PRECIO_FIJO stores the group size in CantidadMaxima and the group price in
            // Valor, instead of a per-product quantity.
            if (form.Tipo == "GRUPO_PRECIO_FIJO")
            {
                builder.OpenElement(83, "label");
                builder.AddAttribute(84, ScopeId);
                builder.AddContent(85, "Unidades por grupo");
                builder.OpenElement(86, "input");
                builder.AddAttribute(87, "type", "number");
                // Minimum of 2 matches the default that CambiarTipo sets; the min and max limits
                // are enforced by the browser only, not by Guardar.
                builder.AddAttribute(88, "min", "2");
                builder.AddAttribute(89, "max", "100000");
                builder.AddAttribute(90, "step", "1");
                builder.AddAttribute(91, "required");
                builder.AddAttribute(92, "value", BindConverter.FormatValue(form.CantidadMaxima, CultureInfo.InvariantCulture));
                builder.AddAttribute(93, "onchange", EventCallback.Factory.CreateBinder(this, (decimal? value) => form!.CantidadMaxima = value, form.CantidadMaxima, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.AddAttribute(94, ScopeId);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(95, "\r\n                ");
                builder.OpenElement(96, "label");
                builder.AddAttribute(97, ScopeId);
                builder.AddContent(98, "Precio fijo por grupo (con IVA)");
                builder.OpenElement(99, "input");
                builder.AddAttribute(100, "type", "number");
                builder.AddAttribute(101, "min", "0");
                builder.AddAttribute(102, "max", "100000000");
                builder.AddAttribute(103, "step", "0.01");
                builder.AddAttribute(104, "required");
                builder.AddAttribute(105, "value", BindConverter.FormatValue(form.Valor, CultureInfo.InvariantCulture));
                builder.AddAttribute(106, "onchange", EventCallback.Factory.CreateBinder(this, (decimal value) => form!.Valor = value, form.Valor, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.AddAttribute(107, ScopeId);
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (form.Tipo == "GRUPO_3X2")
            {
                builder.OpenElement(108, "label");
                builder.AddAttribute(109, ScopeId);
                builder.AddContent(110, "Unidades que se lleva");
                builder.OpenElement(111, "input");
                builder.AddAttribute(112, "type", "number");
                builder.AddAttribute(113, "min", "2");
                builder.AddAttribute(114, "max", "100000");
                builder.AddAttribute(115, "step", "1");
                builder.AddAttribute(116, "required");
                builder.AddAttribute(117, "value", BindConverter.FormatValue(form.CantidadMaxima, CultureInfo.InvariantCulture));
                builder.AddAttribute(118, "onchange", EventCallback.Factory.CreateBinder(this, (decimal? value) => form!.CantidadMaxima = value, form.CantidadMaxima, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.AddAttribute(119, ScopeId);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(120, "\r\n                ");
                builder.OpenElement(121, "label");
                builder.AddAttribute(122, ScopeId);
                builder.AddContent(123, "Unidades que se cobran");
                builder.OpenElement(124, "input");
                builder.AddAttribute(125, "type", "number");
                builder.AddAttribute(126, "min", "1");
                // Charged units must stay below taken units: with CantidadMaxima 3 the max is 2,
                // and while it is null the max falls back to 2 minus 1, which is 1.
                builder.AddAttribute(127, "max", form.CantidadMaxima.GetValueOrDefault(2m) - 1m);
                builder.AddAttribute(128, "step", "1");
                builder.AddAttribute(129, "required");
                builder.AddAttribute(130, "value", BindConverter.FormatValue(form.Valor, CultureInfo.InvariantCulture));
                builder.AddAttribute(131, "onchange", EventCallback.Factory.CreateBinder(this, (decimal value) => form!.Valor = value, form.Valor, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.AddAttribute(132, ScopeId);
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(133, "label");
                builder.AddAttribute(134, ScopeId);
                builder.AddContent(135, "Aplicar como");
                builder.OpenElement(136, "select");
                builder.AddAttribute(137, "value", BindConverter.FormatValue(form.Modalidad));
                builder.AddAttribute(138, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => form!.Modalidad = value, form.Modalidad));
                builder.SetUpdatesAttributeName("value");
                builder.AddAttribute(139, ScopeId);
                builder.OpenElement(140, "option");
                builder.AddAttribute(141, "value", "PORCENTAJE");
                builder.AddAttribute(142, ScopeId);
                builder.AddContent(143, "Porcentaje de descuento");
                builder.CloseElement();
                builder.OpenElement(144, "option");
                builder.AddAttribute(145, "value", "PRECIO_FIJO");
                builder.AddAttribute(146, ScopeId);
                builder.AddContent(147, "Precio fijo por paquete");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(148, "\r\n            ");
                builder.OpenElement(149, "label");
                builder.AddAttribute(150, ScopeId);
                // The label follows the modality and type: percentage shows a discount,
                // fixed-price RANGO is a final price per unit, other fixed prices are per package
                // or combo.
                builder.AddContent(151, form.Modalidad == "PORCENTAJE"
                    ? "Descuento (%)"
                    : form.Tipo == "RANGO" ? "Precio final por unidad (con IVA)" : "Precio promocional por paquete / combo (con IVA)");
                builder.OpenElement(152, "input");
                builder.AddAttribute(153, "type", "number");
                // Percentage is limited to 0.01 to 100 and a price to 0 to 100,000,000 by the
                // browser only.
                builder.AddAttribute(154, "min", form.Modalidad == "PORCENTAJE" ? "0.01" : "0");
                builder.AddAttribute(155, "max", form.Modalidad == "PORCENTAJE" ? "100" : "100000000");
                builder.AddAttribute(156, "step", "0.01");
                builder.AddAttribute(157, "required");
                builder.AddAttribute(158, "value", BindConverter.FormatValue(form.Valor, CultureInfo.InvariantCulture));
                builder.AddAttribute(159, "onchange", EventCallback.Factory.CreateBinder(this, (decimal value) => form!.Valor = value, form.Valor, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.AddAttribute(160, ScopeId);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(161, "label");
            builder.AddAttribute(162, ScopeId);
            builder.AddContent(163, "Vigente desde");
            builder.OpenElement(164, "input");
            builder.AddAttribute(165, "type", "date");
            builder.AddAttribute(166, "required");
            // Date inputs exchange values as yyyy-MM-dd, so the same format is used both to write
            // the value and to parse it back.
            builder.AddAttribute(167, "value", BindConverter.FormatValue(form.Desde, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.AddAttribute(168, "onchange", EventCallback.Factory.CreateBinder(this, (DateOnly value) => form!.Desde = value, form.Desde, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(169, ScopeId);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(170, "\r\n            ");

            builder.OpenElement(171, "label");
            builder.AddAttribute(172, ScopeId);
            builder.AddContent(173, "Vigente hasta (incluido)");
            builder.OpenElement(174, "input");
            builder.AddAttribute(175, "type", "date");
            builder.AddAttribute(176, "required");
            builder.AddAttribute(177, "value", BindConverter.FormatValue(form.Hasta, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.AddAttribute(178, "onchange", EventCallback.Factory.CreateBinder(this, (DateOnly value) => form!.Hasta = value, form.Hasta, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(179, ScopeId);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(180, "\r\n            ");

            builder.OpenElement(181, "label");
            builder.AddAttribute(182, ScopeId);
            builder.AddContent(183, "Hora de inicio");
            builder.OpenElement(184, "input");
            builder.AddAttribute(185, "type", "time");
            builder.AddAttribute(186, "required");
            // Time inputs need the HH:mm:ss format on both sides of the binding.
            builder.AddAttribute(187, "value", BindConverter.FormatValue(form.HoraInicio, "HH:mm:ss", CultureInfo.InvariantCulture));
            builder.AddAttribute(188, "onchange", EventCallback.Factory.CreateBinder(this, (TimeOnly value) => form!.HoraInicio = value, form.HoraInicio, "HH:mm:ss", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(189, ScopeId);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(190, "\r\n            ");

            builder.OpenElement(191, "label");
            builder.AddAttribute(192, ScopeId);
            builder.AddContent(193, "Hora de fin");
            builder.OpenElement(194, "input");
            builder.AddAttribute(195, "type", "time");
            builder.AddAttribute(196, "required");
            builder.AddAttribute(197, "value", BindConverter.FormatValue(form.HoraFin, "HH:mm:ss", CultureInfo.InvariantCulture));
            builder.AddAttribute(198, "onchange", EventCallback.Factory.CreateBinder(this, (TimeOnly value) => form!.HoraFin = value, form.HoraFin, "HH:mm:ss", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(199, ScopeId);
            builder.CloseElement();
            builder.AddMarkupContent(200, "<small b-9vgs41ppqk>El rango se aplica dentro del mismo día.</small>");
            builder.CloseElement();
            builder.AddMarkupContent(201, "\r\n            ");

            builder.OpenElement(202, "div");
            builder.AddAttribute(203, "class", "full");
            builder.AddAttribute(204, ScopeId);
            builder.AddMarkupContent(205, "<span b-9vgs41ppqk>Días activos</span>");
            builder.OpenElement(206, "div");
            builder.AddAttribute(207, "class", "catalog-tabs promo-weekdays");
            builder.AddAttribute(208, ScopeId);
            // One checkbox per weekday; each one reads its bit from DiasSemanaMask and flips it
            // through CambiarDia, since the mask has no single property to bind.
            foreach (var day in Days)
            {
                builder.OpenElement(209, "label");
                builder.AddAttribute(210, ScopeId);
                builder.OpenElement(211, "input");
                builder.AddAttribute(212, "type", "checkbox");
                builder.AddAttribute(213, "checked", DiaActivo(day.Day));
                // The foreach variable is a fresh copy on each pass, so every closure keeps its
                // own day.
                builder.AddAttribute(214, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => CambiarDia(day.Day, e)));
                builder.AddAttribute(215, ScopeId);
                builder.CloseElement();
                builder.AddContent(216, " ");
                builder.AddContent(217, day.Label);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(218, "\r\n            ");

            builder.OpenElement(219, "label");
            builder.AddAttribute(220, ScopeId);
            builder.AddContent(221, "Sucursal");
            builder.OpenElement(222, "select");
            // The first option has an empty value, which binds SucursalId to null; the table then
            // shows such a promotion as applying to every branch.
            builder.AddAttribute(223, "value", BindConverter.FormatValue(form.SucursalId));
            builder.AddAttribute(224, "onchange", EventCallback.Factory.CreateBinder(this, (Guid? value) => form!.SucursalId = value, form.SucursalId));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(225, ScopeId);
            builder.OpenElement(226, "option");
            builder.AddAttribute(227, "value");
            builder.AddAttribute(228, ScopeId);
            builder.AddContent(229, "Todas las sucursales");
            builder.CloseElement();
            foreach (var sucursal in branches)
            {
                builder.OpenElement(230, "option");
                builder.AddAttribute(231, "value", sucursal.Id);
                builder.AddAttribute(232, ScopeId);
                builder.AddContent(233, sucursal.Nombre);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(234, "\r\n            ");

            builder.OpenElement(235, "label");
            builder.AddAttribute(236, ScopeId);
            // Only the label describes how priority is used; the value is sent as entered, with
            // the 0 to 1000 range enforced by the browser.
            builder.AddContent(237, "Prioridad (mayor se aplica primero)");
            builder.OpenElement(238, "input");
            builder.AddAttribute(239, "type", "number");
            builder.AddAttribute(240, "min", "0");
            builder.AddAttribute(241, "max", "1000");
            builder.AddAttribute(242, "step", "1");
            builder.AddAttribute(243, "value", BindConverter.FormatValue(form.Prioridad, CultureInfo.InvariantCulture));
            builder.AddAttribute(244, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => form!.Prioridad = value, form.Prioridad, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(245, ScopeId);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(246, "\r\n            ");

            builder.OpenElement(247, "label");
            builder.AddAttribute(248, "class", "billing-option");
            builder.AddAttribute(249, ScopeId);
            builder.OpenElement(250, "input");
            builder.AddAttribute(251, "type", "checkbox");
            // Checkboxes bind through the checked attribute, so the update name below is checked,
            // not value.
            builder.AddAttribute(252, "checked", BindConverter.FormatValue(form.Activa));
            builder.AddAttribute(253, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => form!.Activa = value, form.Activa));
            builder.SetUpdatesAttributeName("checked");
            builder.AddAttribute(254, ScopeId);
            builder.CloseElement();
            builder.AddMarkupContent(255, " Promoción activa");
            builder.CloseElement();
            builder.AddMarkupContent(256, "\r\n            ");

            builder.OpenElement(257, "div");
            builder.AddAttribute(258, "class", "full");
            builder.AddAttribute(259, ScopeId);
            builder.OpenElement(260, "h4");
            builder.AddAttribute(261, ScopeId);
            // Heading and help text follow the type; the help for COMBO and RANGO is the final
            // fallback of the chain.
            builder.AddContent(262, form.Tipo == "GRUPO_PRECIO_FIJO" ? "Productos elegibles" : "Productos y cantidades por paquete");
            builder.CloseElement();
            builder.AddMarkupContent(263, "\r\n                ");
            builder.OpenElement(264, "p");
            builder.AddAttribute(265, "class", "muted");
            builder.AddAttribute(266, ScopeId);
            builder.AddContent(267, form.Tipo == "GRUPO_PRECIO_FIJO"
                ? "Marca los productos que se pueden combinar. Se permiten unidades del mismo producto."
                : form.Tipo == "VOLUMEN"
                    ? "Indica cuántas unidades del producto forman el paquete promocional."
                    : form.Tipo == "GRUPO_3X2"
                        ? "Agrega todos los productos elegibles. Se descuentan las unidades de menor precio de los grupos completos."
                        : "Agrega cada producto y cuántas unidades incluye el combo. El precio o descuento aplica al combo completo.");
            builder.CloseElement();

            // Multi-product types use a searchable checkbox list; VOLUMEN and RANGO fall into the
            // dropdown branch below.
            if (form.Tipo is "GRUPO_3X2" or "COMBO" or "GRUPO_PRECIO_FIJO")
            {
                // Filtered once per render so the select-all button, the empty message, the rows
                // and the select-all closure all use the same list.
                var visibles = ProductosFiltrados.ToList();
                builder.OpenElement(268, "div");
                builder.AddAttribute(269, "class", "promo-picker");
                builder.AddAttribute(270, ScopeId);

                builder.OpenElement(271, "label");
                builder.AddAttribute(272, ScopeId);
                builder.AddMarkupContent(273, "Buscar por nombre o código");
                builder.OpenElement(274, "input");
                builder.AddAttribute(275, "type", "search");
                builder.AddAttribute(276, "value", BindConverter.FormatValue(busquedaProductos));
                // Bound to oninput so the filter and the list refresh on each keystroke instead of
                // waiting for the box to lose focus.
                builder.AddAttribute(277, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => busquedaProductos = value, busquedaProductos));
                builder.SetUpdatesAttributeName("value");
                builder.AddAttribute(278, ScopeId);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(279, "\r\n                        ");

                builder.OpenElement(280, "div");
                builder.AddAttribute(281, "class", "promo-picker-actions");
                builder.AddAttribute(282, ScopeId);
                builder.OpenElement(283, "button");
                builder.AddAttribute(284, "type", "button");
                builder.AddAttribute(285, "class", "btn ghost");
                // Disabled while busy, or when every visible product is already selected, which
                // includes an empty result list.
                builder.AddAttribute(286, "disabled", busy || !visibles.Any(x => !ProductoSeleccionado(x.Id)));
                // Adds only the products visible in this render; ones already selected are skipped
                // by SeleccionarProducto.
                builder.AddAttribute(287, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AgregarVisibles(visibles)));
                builder.AddAttribute(288, ScopeId);
                builder.AddContent(289, "Seleccionar todos los resultados");
                builder.CloseElement();
                builder.AddMarkupContent(290, "\r\n                            ");
                builder.OpenElement(291, "strong");
                builder.AddAttribute(292, "role", "status");
                builder.AddAttribute(293, ScopeId);
                // Counts every selected product, including ones hidden by the current search.
                builder.AddContent(294, form.Productos.Count);
                builder.AddContent(295, " seleccionados");
                builder.CloseElement();
                builder.CloseElement();

                if (visibles.Count == 0)
                    builder.AddMarkupContent(296, "<p b-9vgs41ppqk>No hay productos que coincidan.</p>");

                builder.OpenElement(297, "div");
                builder.AddAttribute(298, "class", "promo-picker-list");
                builder.AddAttribute(299, "role", "group");
                builder.AddAttribute(300, "aria-label", "Productos de la promoción");
                builder.AddAttribute(301, ScopeId);
                foreach (var p in visibles)
                {
                    builder.OpenElement(302, "label");
                    builder.AddAttribute(303, ScopeId);
                    // Keyed by product id so a checkbox stays tied to its product when the filter
                    // changes which rows are shown.
                    builder.SetKey(p.Id);
                    builder.OpenElement(304, "input");
                    builder.AddAttribute(305, "type", "checkbox");
                    builder.AddAttribute(306, "checked", ProductoSeleccionado(p.Id));
                    builder.AddAttribute(307, "disabled", busy);
                    // A checkbox change carries a bool value; anything else is treated as
                    // unchecked and removes the product.
                    builder.AddAttribute(308, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => SeleccionarProducto(p, e.Value is bool seleccionado && seleccionado)));
                    builder.AddAttribute(309, ScopeId);
                    builder.CloseElement();
                    builder.OpenElement(310, "span");
                    builder.AddAttribute(311, ScopeId);
                    builder.AddContent(312, p.Nombre);
                    builder.AddContent(313, " ");
                    builder.OpenElement(314, "small");
                    builder.AddAttribute(315, ScopeId);
                    builder.AddContent(316, p.CodigoInterno);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(317, "div");
                builder.AddAttribute(318, "class", "form-grid promo-add-product");
                builder.AddAttribute(319, ScopeId);

                builder.OpenElement(320, "label");
                builder.AddAttribute(321, "class", "full");
                builder.AddAttribute(322, ScopeId);
                builder.AddContent(323, "Buscar producto");
                builder.OpenElement(324, "select");
                // Offers only products not yet in the promotion, so the same product cannot be
                // added twice from here.
                builder.AddAttribute(325, "value", BindConverter.FormatValue(productoId));
                builder.AddAttribute(326, "onchange", EventCallback.Factory.CreateBinder(this, (Guid? value) => productoId = value, productoId));
                builder.SetUpdatesAttributeName("value");
                builder.AddAttribute(327, ScopeId);
                builder.OpenElement(328, "option");
                builder.AddAttribute(329, "value");
                builder.AddAttribute(330, ScopeId);
                builder.AddContent(331, "Selecciona un producto");
                builder.CloseElement();
                foreach (var opcion in ProductosDisponibles)
                {
                    builder.OpenElement(332, "option");
                    builder.AddAttribute(333, "value", opcion.Id);
                    builder.AddAttribute(334, ScopeId);
                    builder.AddContent(335, opcion.Nombre);
                    builder.AddMarkupContent(336, " · ");
                    builder.AddContent(337, opcion.CodigoInterno);
                    builder.AddMarkupContent(338, " · $");
                    // Price uses the current culture's N2 format, unlike the invariant formatting
                    // of the inputs.
                    builder.AddContent(339, opcion.Precio.ToString("N2"));
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                if (form.Tipo != "GRUPO_3X2")
                {
                    builder.OpenElement(340, "label");
                    builder.AddAttribute(341, ScopeId);
                    builder.AddContent(342, "Cantidad por paquete");
                    builder.OpenElement(343, "input");
                    builder.AddAttribute(344, "type", "number");
                    builder.AddAttribute(345, "min", "0.0001");
                    builder.AddAttribute(346, "step", "0.0001");
                    builder.AddAttribute(347, "value", BindConverter.FormatValue(cantidadProducto, CultureInfo.InvariantCulture));
                    builder.AddAttribute(348, "onchange", EventCallback.Factory.CreateBinder(this, (decimal value) => cantidadProducto = value, cantidadProducto, CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.AddAttribute(349, ScopeId);
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.OpenElement(350, "button");
                builder.AddAttribute(351, "type", "button");
                builder.AddAttribute(352, "disabled", busy);
                // AgregarProducto uses productoId and cantidadProducto set by the two controls
                // above; it does nothing until a product is chosen.
                builder.AddAttribute(353, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AgregarProducto));
                builder.AddAttribute(354, ScopeId);
                builder.OpenComponent<IconoAccion>(355);
                builder.AddComponentParameter(356, "Accion", "crear");
                builder.CloseComponent();
                builder.AddContent(357, "Agregar producto");
                builder.CloseElement();
                builder.CloseElement();
            }

            // Selected products with editable quantities; for COMBO this is where per-product
            // units are set after the picker adds each one at 1.
            if (form.Productos.Count > 0)
            {
                builder.OpenElement(358, "div");
                builder.AddAttribute(359, "class", "table-scroll");
                builder.AddAttribute(360, ScopeId);
                builder.OpenElement(361, "table");
                builder.AddAttribute(362, ScopeId);
                builder.AddMarkupContent(363, "<thead b-9vgs41ppqk><tr b-9vgs41ppqk><th b-9vgs41ppqk>Producto</th><th b-9vgs41ppqk>Cantidad por paquete</th><th b-9vgs41ppqk></th></tr></thead>");
                builder.OpenElement(364, "tbody");
                builder.AddAttribute(365, ScopeId);
                foreach (var item in form.Productos)
                {
                    builder.OpenElement(366, "tr");
                    builder.AddAttribute(367, ScopeId);
                    // Keyed by product id, which SeleccionarProducto and the dropdown keep unique
                    // within the form; sibling keys must not repeat.
                    builder.SetKey(item.ProductoId);
                    builder.OpenElement(368, "td");
                    builder.AddAttribute(369, ScopeId);
                    builder.AddContent(370, item.Producto);
                    builder.CloseElement();
                    builder.OpenElement(371, "td");
                    builder.AddAttribute(372, ScopeId);
                    builder.OpenElement(373, "input");
                    builder.AddAttribute(374, "aria-label", "Cantidad de " + item.Producto);
                    builder.AddAttribute(375, "type", "number");
                    builder.AddAttribute(376, "min", "0.0001");
                    builder.AddAttribute(377, "step", "0.0001");
                    builder.AddAttribute(378, "value", BindConverter.FormatValue(item.Cantidad, CultureInfo.InvariantCulture));
                    // Writes straight into the item in form.Productos, so the change is only sent
                    // when Guardar saves the whole form.
                    builder.AddAttribute(379, "onchange", EventCallback.Factory.CreateBinder(this, (decimal value) => item.Cantidad = value, item.Cantidad, CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.AddAttribute(380, ScopeId);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(381, "td");
                    builder.AddAttribute(382, ScopeId);
                    builder.OpenElement(383, "button");
                    builder.AddAttribute(384, "type", "button");
                    builder.AddAttribute(385, "class", "btn ghost");
                    // Removes the row at once; the picker checkbox for that product turns off on
                    // the next render because its state is read from form.Productos.
                    builder.AddAttribute(386, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => QuitarProducto(item.ProductoId)));
                    builder.AddAttribute(387, ScopeId);
                    builder.OpenComponent<IconoAccion>(388);
                    builder.AddComponentParameter(389, "Accion", "quitar");
                    builder.CloseComponent();
                    builder.AddContent(390, "Quitar");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(391, "\r\n            ");

            builder.OpenElement(392, "div");
            builder.AddAttribute(393, "class", "full promo-preview");
            builder.AddAttribute(394, ScopeId);
            builder.AddMarkupContent(395, "<strong b-9vgs41ppqk>Regla:</strong> ");
            // Preview is recomputed on every render from the current form values.
            builder.AddContent(396, Preview);
            builder.CloseElement();
            builder.AddMarkupContent(397, "\r\n            ");

            builder.OpenElement(398, "div");
            builder.AddAttribute(399, "class", "full catalog-actions");
            builder.AddAttribute(400, ScopeId);
            builder.OpenElement(401, "button");
            builder.AddAttribute(402, "type", "submit");
            builder.AddAttribute(403, "disabled", busy);
            builder.AddAttribute(404, ScopeId);
            builder.AddMarkupContent(405, "Guardar promoción");
            builder.CloseElement();
            builder.OpenElement(406, "button");
            builder.AddAttribute(407, "type", "button");
            builder.AddAttribute(408, "class", "btn ghost");
            builder.AddAttribute(409, "disabled", busy);
            // Cancel closes the form without a server call; any edits in form are discarded.
            builder.AddAttribute(410, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancelar));
            builder.AddAttribute(411, ScopeId);
            builder.AddContent(412, "Cancelar");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(413, "div");
        builder.AddAttribute(414, "class", "table-scroll");
        builder.AddAttribute(415, ScopeId);
        builder.OpenElement(416, "table");
        builder.AddAttribute(417, ScopeId);
        builder.AddMarkupContent(418, "<thead b-9vgs41ppqk><tr b-9vgs41ppqk><th b-9vgs41ppqk>Promoción</th><th b-9vgs41ppqk>Regla y productos</th><th b-9vgs41ppqk>Vigencia</th><th b-9vgs41ppqk>Alcance</th><th b-9vgs41ppqk>Estado</th><th b-9vgs41ppqk></th></tr></thead>");
        builder.OpenElement(419, "tbody");
        builder.AddAttribute(420, ScopeId);
        // Rows come from promociones as last loaded from the server, not from the form being
        // edited.
        foreach (var p in promociones)
        {
            builder.OpenElement(421, "tr");
            builder.AddAttribute(422, ScopeId);
            // Keyed by promotion id so row elements stay matched when the list is reloaded.
            builder.SetKey(p.Id);

            builder.OpenElement(423, "td");
            builder.AddAttribute(424, ScopeId);
            builder.OpenElement(425, "strong");
            builder.AddAttribute(426, ScopeId);
            builder.AddContent(427, p.Nombre);
            builder.CloseElement();
            builder.AddMarkupContent(428, "<br b-9vgs41ppqk>");
            builder.OpenElement(429, "small");
            builder.AddAttribute(430, ScopeId);
            builder.AddContent(431, "Prioridad ");
            builder.AddContent(432, p.Prioridad);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(433, "\r\n            ");

            builder.OpenElement(434, "td");
            builder.AddAttribute(435, ScopeId);
            // Group types show their reused fields: for GRUPO_PRECIO_FIJO, CantidadMaxima 4 and
            // Valor 50 render as 4 units for $50.00.
            if (p.Tipo == "GRUPO_PRECIO_FIJO")
            {
                builder.OpenElement(436, "span");
                builder.AddAttribute(437, ScopeId);
                builder.AddContent(438, p.CantidadMaxima);
                builder.AddContent(439, " unidades por $");
                builder.AddContent(440, p.Valor.ToString("N2"));
                builder.CloseElement();
            }
            else if (p.Tipo == "GRUPO_3X2")
            {
                builder.OpenElement(441, "span");
                builder.AddAttribute(442, ScopeId);
                builder.AddContent(443, "Lleva ");
                // When CantidadMaxima is missing the row shows take 3, pay 2, the same defaults
                // CambiarTipo fills in.
                builder.AddContent(444, p.CantidadMaxima.GetValueOrDefault(3m));
                builder.AddContent(445, ", paga ");
                builder.AddContent(446, p.CantidadMaxima.HasValue ? p.Valor : 2m);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(447, "span");
                builder.AddAttribute(448, ScopeId);
                builder.AddContent(449, p.Tipo == "COMBO"
                    ? "Combo"
                    : p.Tipo == "RANGO"
                        ? $"Rango {p.Productos.FirstOrDefault()?.Cantidad:0.####}–{p.CantidadMaxima?.ToString("0.####") ?? "∞"}"
                        : "Por cantidad");
                builder.AddMarkupContent(450, " · ");
                builder.AddContent(451, p.Modalidad == "PORCENTAJE"
                    ? $"{p.Valor:N2}% menos"
                    : p.Tipo == "RANGO" ? $"${p.Valor:N2} c/u" : $"${p.Valor:N2} por paquete");
                builder.CloseElement();
            }
            builder.AddMarkupContent(452, "<br b-9vgs41ppqk>");
            // Lists each product as quantity and name, for example 2 units of one product and 1 of
            // another joined by a plus sign; quantities drop trailing zeros.
            builder.AddContent(453, string.Join(" + ", p.Productos.Select(x => $"{x.Cantidad:0.####} {x.Producto}")));
            builder.CloseElement();
            builder.AddMarkupContent(454, "\r\n            ");

            builder.OpenElement(455, "td");
            builder.AddAttribute(456, ScopeId);
            builder.AddContent(457, p.Desde.ToString("dd/MM/yyyy"));
            builder.AddMarkupContent(458, " – ");
            builder.AddContent(459, p.Hasta.ToString("dd/MM/yyyy"));
            builder.AddMarkupContent(460, "<br b-9vgs41ppqk>");
            builder.OpenElement(461, "small");
            builder.AddAttribute(462, ScopeId);
            // DiasTexto lists the active days in Monday-first order; a mask of 0 gives an empty
            // string.
            builder.AddContent(463, DiasTexto(p.DiasSemanaMask));
            builder.AddMarkupContent(464, " · ");
            builder.AddContent(465, p.HoraInicio.ToString("HH:mm"));
            builder.AddMarkupContent(466, "–");
            builder.AddContent(467, p.HoraFin.ToString("HH:mm"));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(468, "td");
            builder.AddAttribute(469, ScopeId);
            // A branch id not found among loaded branches shows the generic word Sucursal instead
            // of a name.
            builder.AddContent(470, p.SucursalId is { } sucursalId
                ? branches.FirstOrDefault(x => x.Id == sucursalId)?.Nombre ?? "Sucursal"
                : "Todas");
            builder.CloseElement();
            builder.AddMarkupContent(471, "\r\n            ");

            builder.OpenElement(472, "td");
            builder.AddAttribute(473, ScopeId);
            builder.OpenElement(474, "span");
            // Paused promotions get the extra inactive class; active ones leave a trailing space
            // in the class string.
            builder.AddAttribute(475, "class", "status-pill " + (p.Activa ? "" : "inactive"));
            builder.AddAttribute(476, ScopeId);
            builder.AddContent(477, p.Activa ? "Activa" : "Pausada");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(478, "\r\n            ");

            builder.OpenElement(479, "td");
            builder.AddAttribute(480, ScopeId);
            builder.OpenElement(481, "div");
            builder.AddAttribute(482, "class", "catalog-actions compact");
            builder.AddAttribute(483, ScopeId);
            builder.OpenElement(484, "button");
            builder.AddAttribute(485, "class", "btn ghost");
            builder.AddAttribute(486, "disabled", busy);
            builder.AddAttribute(487, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Editar(p)));
            builder.AddAttribute(488, ScopeId);
            builder.OpenComponent<IconoAccion>(489);
            builder.AddComponentParameter(490, "Accion", "editar");
            builder.CloseComponent();
            builder.AddContent(491, "Editar");
            builder.CloseElement();
            builder.OpenElement(492, "button");
            builder.AddAttribute(493, "class", "btn ghost");
            builder.AddAttribute(494, "disabled", busy);
            // Toggles Activa by saving a whole copy of the promotion rather than editing it in
            // place.
            builder.AddAttribute(495, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CambiarEstado(p)));
            builder.AddAttribute(496, ScopeId);
            builder.AddContent(497, p.Activa ? "Pausar" : "Activar");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        // With no promotions, a single row spanning all six columns explains how to start.
        if (promociones.Count == 0)
            builder.AddMarkupContent(498, "<tr b-9vgs41ppqk><td colspan=\"6\" b-9vgs41ppqk>Aún no hay promociones. Crea una para verla en el POS.</td></tr>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Products not yet in the form, sorted by name; empty whenever no form is open.
    /// </summary>
    private IEnumerable<Producto> ProductosDisponibles =>
        productos.Where(x => form is not null && form.Productos.All(i => i.ProductoId != x.Id)).OrderBy(x => x.Nombre);

    /// <summary>
    /// Matches the trimmed search text against the name using the current culture and against the
    /// code ordinally, both ignoring case; a missing code counts as empty and only matches an empty
    /// search.
    /// </summary>
    private IEnumerable<Producto> ProductosFiltrados =>
        productos.Where(p => p.Nombre.Contains(busquedaProductos.Trim(), StringComparison.CurrentCultureIgnoreCase)
            || (p.CodigoInterno ?? "").Contains(busquedaProductos.Trim(), StringComparison.OrdinalIgnoreCase))
            .OrderBy(p => p.Nombre);

    /// <summary>
    /// False when no form is open, since the null-conditional comparison yields false rather than
    /// null.
    /// </summary>
    private bool ProductoSeleccionado(Guid id) => form?.Productos.Any(p => p.ProductoId == id) == true;

    /// <summary>
    /// Ignored while busy or without a form; unchecking removes every entry with that id, checking
    /// adds one entry at quantity 1 only if absent.
    /// </summary>
    private void SeleccionarProducto(Producto producto, bool seleccionado)
    {
        if (form is null || busy) return;
        if (!seleccionado)
        {
            QuitarProducto(producto.Id);
            return;
        }
        if (!ProductoSeleccionado(producto.Id))
            form.Productos.Add(new() { ProductoId = producto.Id, Producto = producto.Nombre, Cantidad = 1m });
    }

    /// <summary>
    /// Each product goes through SeleccionarProducto, so products already chosen are not
    /// duplicated.
    /// </summary>
    private void AgregarVisibles(IEnumerable<Producto> visibles)
    {
        foreach (var p in visibles) SeleccionarProducto(p, true);
    }

    /// <summary>
    /// Plain-language summary of the rule, built only when the form has products. RANGO and VOLUMEN
    /// read the first product; for VOLUMEN with 3 units and 10 percent it reads take 3 and get
    /// 10.00% off. GRUPO_3X2 falls back to 3 when CantidadMaxima is null. Any other type, COMBO
    /// included, lists every product with its quantity.
    /// </summary>
    private string Preview => form is { Productos.Count: > 0 } ? form.Tipo switch
    {
        "RANGO" => $"De {form.Productos[0].Cantidad:0.####} a {form.CantidadMaxima?.ToString("0.####") ?? "sin límite"} unidades de {form.Productos[0].Producto}: {(form.Modalidad == "PORCENTAJE" ? $"{form.Valor:N2}% de descuento" : $"precio por unidad ${form.Valor:N2}")}.",
        "VOLUMEN" => $"Lleva {form.Productos[0].Cantidad:0.####} {form.Productos[0].Producto} y obtén {(form.Modalidad=="PORCENTAJE" ? $"{form.Valor:N2}% de descuento" : $"el paquete por ${form.Valor:N2}")}.",
        "GRUPO_PRECIO_FIJO" => $"Elige {form.CantidadMaxima:0} unidades elegibles por ${form.Valor:N2}.",
        "GRUPO_3X2" => $"Lleva {form.CantidadMaxima ?? 3:0}, paga {form.Valor:0}. Productos elegibles: {string.Join(", ", form.Productos.Select(x => x.Producto))}.",
        _ => $"Lleva {string.Join(" + ", form.Productos.Select(x => $"{x.Cantidad:0.####} {x.Producto}"))} y obtén {(form.Modalidad=="PORCENTAJE" ? $"{form.Valor:N2}% de descuento" : $"el combo por ${form.Valor:N2}")}."
    } : "Agrega los productos para definir la promoción.";

    /// <summary>
    /// Loads promotions, then branches, then product pages of 100, all inside Ejecutar so a failure
    /// shows as an error and leaves busy false.
    /// </summary>
    protected override async Task OnInitializedAsync() => await Ejecutar(async () =>
    {
        api = Cliente;
        promociones = await api.GetPromociones();
        branches = await api.GetSucursalesPromociones();
        // Stops once the loaded count reaches the reported total or a page comes back empty; with
        // a total of 250 it reads pages 1 to 3 and stops at 250. The empty-page check ends the
        // loop if the total is larger than what the server returns.
        for (var page = 1; ; page++)
        {
            var list = await api.GetProductos(page: page, pageSize: 100);
            productos.AddRange(list.Items);
            if (productos.Count >= list.Total || list.Items.Count == 0) break;
        }
    });

    /// <summary>
    /// Resets the picker and dropdown state so nothing from a previous form carries over, then
    /// opens a blank promotion.
    /// </summary>
    private void Nuevo()
    {
        busquedaProductos = "";
        productoId = null;
        cantidadProducto = 1;
        form = new PromocionDto
        {
            Desde = DateOnly.FromDateTime(DateTime.Today),
            Hasta = DateOnly.FromDateTime(DateTime.Today.AddMonths(1)),
            Productos = []
        };
        // Clears both messages so a stale notice or error does not sit above the new form.
        aviso = error = null;
    }

    /// <summary>
    /// Opens the form on a copy of the promotion, including new product entries, so edits in the
    /// form change neither the table row nor its product list until a save reloads promotions.
    /// </summary>
    private void Editar(PromocionDto p)
    {
        busquedaProductos = "";
        productoId = null;
        cantidadProducto = 1;
        form = new PromocionDto
        {
            Id = p.Id,
            Nombre = p.Nombre,
            Tipo = p.Tipo,
            CantidadMaxima = p.CantidadMaxima,
            Modalidad = p.Modalidad,
            Valor = p.Valor,
            Desde = p.Desde,
            Hasta = p.Hasta,
            DiasSemanaMask = p.DiasSemanaMask,
            HoraInicio = p.HoraInicio,
            HoraFin = p.HoraFin,
            SucursalId = p.SucursalId,
            Prioridad = p.Prioridad,
            Activa = p.Activa,
            Productos = p.Productos.Select(x => new PromocionProductoDto { ProductoId = x.ProductoId, Producto = x.Producto, Cantidad = x.Cantidad }).ToList()
        };
        // A 3x2 promotion stored without a group size gets take 3, pay 2 through CambiarTipo,
        // which also replaces any stored Valor with 2.
        if (form.Tipo == "GRUPO_3X2" && form.CantidadMaxima is null) CambiarTipo();
        error = aviso = null;
    }

    /// <summary>
    /// Sets the defaults a type needs: GRUPO_3X2 gets CantidadMaxima 3 and Valor 2,
    /// GRUPO_PRECIO_FIJO gets 2 and 0, every other type gets null and 0. Products are left as they
    /// are, so switching to a single-product type can leave several products that Guardar then
    /// rejects.
    /// </summary>
    private void CambiarTipo()
    {
        const int comboMinimo = 2;
        const int lleva = 3;
        if (form is null) return;
        form.CantidadMaxima = form.Tipo == "GRUPO_3X2"
            ? lleva
            : form.Tipo == "GRUPO_PRECIO_FIJO" ? comboMinimo : null;
        form.Valor = form.Tipo == "GRUPO_3X2" ? 2 : 0;
    }

    /// <summary>
    /// Bit n of the mask is the day whose DayOfWeek value is n, so Sunday is bit 1 and Monday is
    /// bit 2.
    /// </summary>
    private bool DiaActivo(DayOfWeek dia) => form is not null && (form.DiasSemanaMask & (1 << (int)dia)) != 0;

    /// <summary>
    /// A checked box sets the day's bit and anything else clears it; for example Monday and Friday
    /// together give 2 plus 32, a mask of 34.
    /// </summary>
    private void CambiarDia(DayOfWeek dia, ChangeEventArgs e)
    {
        if (form is null) return;
        var bit = 1 << (int)dia;
        if (e.Value is bool checkedValue && checkedValue) form.DiasSemanaMask |= bit;
        else form.DiasSemanaMask &= ~bit;
    }

    /// <summary>
    /// Walks Days in order and keeps the days whose bit is set; a mask of 34 gives Lun, Vie.
    /// </summary>
    private static string DiasTexto(int mask) => string.Join(", ", Days.Where(x => (mask & (1 << (int)x.Day)) != 0).Select(x => x.Label));

    /// <summary>
    /// Silently does nothing without a form, without a chosen product or with a quantity of zero or
    /// less.
    /// </summary>
    private void AgregarProducto()
    {
        if (form is null || productoId is not Guid id || cantidadProducto <= 0) return;
        // VOLUMEN and RANGO hold exactly one product, so a second add is refused with a message
        // instead of being added.
        if ((form.Tipo is "VOLUMEN" or "RANGO") && form.Productos.Count > 0)
        {
            error = "La promoción admite un solo producto. Para combinar productos, elige Combo.";
            return;
        }
        // The id came from the dropdown built over productos, so the lookup only fails if the list
        // changed; then nothing is added.
        var p = productos.FirstOrDefault(x => x.Id == id);
        if (p is null) return;
        form.Productos.Add(new() { ProductoId = id, Producto = p.Nombre, Cantidad = form.Tipo == "GRUPO_3X2" ? 1 : cantidadProducto });
        // Resets the inputs and clears an earlier error from a refused add.
        productoId = null;
        cantidadProducto = 1;
        error = null;
    }

    /// <summary>
    /// Removes every entry with that id and does nothing when no form is open.
    /// </summary>
    private void QuitarProducto(Guid id) => form?.Productos.RemoveAll(p => p.ProductoId == id);
    /// <summary>
    /// Clears the error too, so a failed save's message does not linger after the form closes.
    /// </summary>
    private void Cancelar() { form = null; error = null; }

    /// <summary>
    /// Validates, saves and reloads. A failed check throws, Ejecutar shows the message and the form
    /// stays open with its data; form is only cleared after the save call succeeds.
    /// </summary>
    private async Task Guardar() => await Ejecutar(async () =>
    {
        if (form is null) return;
        // The check counts entries, which are unique by product, so two entries means two
        // different products.
        if (form.Tipo == "COMBO" && form.Productos.Count < 2) throw new InvalidOperationException("El combo debe tener al menos dos productos distintos.");
        if (form.Tipo is "VOLUMEN" or "RANGO" && form.Productos.Count != 1) throw new InvalidOperationException("La promoción requiere exactamente un producto.");
        // For RANGO the first product's quantity is the minimum; a minimum of 5 with a maximum of
        // 3 is refused, and a missing maximum always passes.
        if (form.Tipo == "RANGO" && form.CantidadMaxima is { } maximum && maximum < form.Productos[0].Cantidad)
            throw new InvalidOperationException("La cantidad máxima debe ser mayor o igual a la mínima.");
        // Fixed-price groups always save with PRECIO_FIJO, since their form has no modality
        // selector.
        if (form.Tipo == "GRUPO_PRECIO_FIJO") form.Modalidad = "PRECIO_FIJO";
        await api.GuardarPromocion(form);
        form = null;
        // Reloads from the server so the table shows the saved state; if this call fails the form
        // is already closed and the error shows instead of the notice.
        promociones = await api.GetPromociones();
        aviso = "Promoción guardada. En el POS, pulsa Actualizar catálogo antes de iniciar otra venta para descargarla.";
    });

    /// <summary>
    /// Saves a copy of the promotion with Activa flipped and then reloads the list, so the row
    /// changes only after the server accepts it; the product list is passed through as it is.
    /// </summary>
    private async Task CambiarEstado(PromocionDto p) => await Ejecutar(async () =>
    {
        var updated = new PromocionDto
        {
            Id = p.Id,
            Nombre = p.Nombre,
            Tipo = p.Tipo,
            CantidadMaxima = p.CantidadMaxima,
            Modalidad = p.Modalidad,
            Valor = p.Valor,
            Desde = p.Desde,
            Hasta = p.Hasta,
            DiasSemanaMask = p.DiasSemanaMask,
            HoraInicio = p.HoraInicio,
            HoraFin = p.HoraFin,
            SucursalId = p.SucursalId,
            Prioridad = p.Prioridad,
            Activa = !p.Activa,
            Productos = p.Productos
        };
        await api.GuardarPromocion(updated);
        promociones = await api.GetPromociones();
    });

    /// <summary>
    /// Shared wrapper for server work: clears the old error, sets busy while the action runs,
    /// stores any exception's message in error and always resets busy, so a failure never leaves
    /// buttons disabled.
    /// </summary>
    private async Task Ejecutar(Func<Task> action)
    {
        busy = true; error = null;
        try { await action(); }
        catch (Exception ex) { error = ex.Message; }
        finally { busy = false; }
    }
}
