/*
 * Renders a formula product's profitability panel: it asks the API for a cost-and-results report
 * over a date range and, in simulator mode, asks it to evaluate a hypothetical price and volume.
 * OnParametersSetAsync picks the product and runs the first query. Later filter edits only mark
 * the report dirty until Consultar runs again, and a dirty or missing report hides the results and
 * blocks Simular. Additional variable costs are edited on a local copy that GuardarCostos sends
 * back before reloading the report. Consultar and Simular each take a number from a shared version
 * counter, so a late response, or one that arrives after Dispose, is dropped.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using SelneVik.Contracts.Planeacion;
using SelneVik.Shared.Clients;
using SelneVik.Shared.Dto;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SelneVik.Shared.Components;

/// <summary>
/// Extends ComponentBase with a hand-built render tree instead of markup. IDisposable is used only
/// to set the disposed flag and move the version counter, so pending calls leave state alone once
/// the component is gone.
/// </summary>
public class RentabilidadFormulaPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Client for the three calls this panel makes: ConsultarRentabilidad, GuardarCostosFormula and
    /// SimularPrecioFormula, each scoped by AlmacenId.
    /// </summary>
    [Inject] private PosApiClient Api { get; set; } = default!;
    /// <summary>
    /// Warehouse whose data is queried and saved. When the value differs from ultimoAlmacen,
    /// OnParametersSetAsync resets the product, branch, price list and report.
    /// </summary>
    [Parameter] public Guid AlmacenId { get; set; }
    /// <summary>
    /// Products offered in the selector, sorted by Nombre when rendered. An empty list shows only
    /// the save-a-formula notice, and no query is made because productoId stays Guid.Empty.
    /// </summary>
    [Parameter] public List<Producto> Productos { get; set; } = new();
    /// <summary>
    /// Branch applied each time OnParametersSetAsync reinitialises for a warehouse or product list.
    /// In between, the user's choice in the Sucursal select replaces it.
    /// </summary>
    [Parameter] public Guid SucursalInicialId { get; set; }
    /// <summary>
    /// Preferred starting product. It is used only if an item in Productos has that Id; otherwise
    /// the first product in the list's own order is taken.
    /// </summary>
    [Parameter] public Guid? ProductoInicialId { get; set; }
    /// <summary>
    /// Chooses the body: false shows the cost breakdown, cost editor and period results; true shows
    /// the price simulator. Both modes share the same filters, report and caveats block.
    /// </summary>
    [Parameter] public bool Simulador { get; set; }
    /// <summary>
    /// Raised with the new product id when the user changes the product select, before the new
    /// report is requested. The initial pick in OnParametersSetAsync does not raise it.
    /// </summary>
    [Parameter] public EventCallback<Guid> ProductoCambiado { get; set; }

    /// <summary>
    /// Channel keys and display names that fill the period channel, scenario channel and per-cost
    /// channel selects. The keys are the values sent in queries and stored on each cost.
    /// </summary>
    private static readonly CanalFormula[] Canales = new[]
    {
        new CanalFormula("POS", "Punto de venta"),
        new CanalFormula("MESA", "Restaurante en mesa"),
        new CanalFormula("LLEVAR", "Para llevar"),
        new CanalFormula("QR_RECOGER", "QR para recoger"),
    };

    /// <summary>
    /// Selected product. Guid.Empty means nothing is selected, and in that case Consultar returns
    /// without calling the API.
    /// </summary>
    private Guid productoId;
    /// <summary>
    /// The default period is 30 calendar days ending today in Mexico City time, both ends included,
    /// because desde is today minus 29 days. These are instance initializers, so the range is fixed
    /// when the component is created.
    /// </summary>
    private DateTime desde = HoyLocal.AddDays(-29), hasta = HoyLocal;
    /// <summary>
    /// null stands for all branches; it is what the valueless first option of the Sucursal select
    /// binds to.
    /// </summary>
    private Guid? sucursalId;
    /// <summary>
    /// null or empty means all channels for the period figures. Consulta sends the empty string as
    /// null.
    /// </summary>
    private string? canal = "POS";
    /// <summary>
    /// Channel for costing and simulation. Its select has no empty option, and CambiarCanal copies
    /// only non-empty keys into it, so it always holds one of the Canales keys.
    /// </summary>
    private string canalEscenario = "POS";
    /// <summary>
    /// null selects the general catalogue price. Otherwise it holds the Id of one of the report's
    /// price lists, and only lists that have an Id are offered.
    /// </summary>
    private Guid? precioListaId;
    /// <summary>
    /// Proposed public price including VAT. Each successful Consultar resets it to the current
    /// public price, so an untouched simulation compares the price with itself.
    /// </summary>
    private decimal precioPropuesto;
    /// <summary>
    /// One of MISMO, MENOS5, MENOS10, MAS5 or PERSONALIZADO; AplicarEscenario turns it into
    /// variacion.
    /// </summary>
    private string escenario = "MISMO";
    /// <summary>
    /// Percent change in units sent to the simulation, e.g. -5 for MENOS5. It can be typed directly
    /// only in the PERSONALIZADO scenario.
    /// </summary>
    private decimal variacion;
    /// <summary>
    /// When true, unidadesProyectadas is sent in the simulation request. It can be switched on only
    /// inside the PERSONALIZADO block, and AplicarEscenario clears it on any scenario change.
    /// </summary>
    private bool unidadesManuales;
    /// <summary>
    /// Manual unit projection. Consultar resets it to the period's net units, floored at zero.
    /// </summary>
    private decimal unidadesProyectadas;
    /// <summary>
    /// When true, costoHipotetico is sent as the variable cost per unit in the simulation request;
    /// otherwise that field goes as null.
    /// </summary>
    private bool usarCostoHipotetico;
    /// <summary>
    /// Hypothetical total variable cost per unit. Consultar resets it to the report's current
    /// CostoVariableTotal.
    /// </summary>
    private decimal costoHipotetico;
    /// <summary>
    /// busy disables the inputs while a call runs. dirty means the filters changed or a query
    /// failed since the last report, which hides the results and blocks Simular. costosEditados
    /// marks unsaved edits to costos and enables the save button. disposed is set by Dispose.
    /// </summary>
    private bool busy, dirty, costosEditados, disposed;
    /// <summary>
    /// Incremented by each Consultar, each Simular and by Dispose. A call keeps its own number and
    /// ignores its outcome once the counter has moved past it.
    /// </summary>
    private int version;
    /// <summary>
    /// error feeds the dismissible alert. aviso is a status note that Invalidar and Consultar clear
    /// and that cost edits or a save set.
    /// </summary>
    private string? error, aviso;
    /// <summary>
    /// Last report received. It is null until the first successful query and is cleared on a
    /// product or warehouse change, which hides the whole results area.
    /// </summary>
    private RentabilidadFormulaDto? reporte;
    /// <summary>
    /// Last simulation result. Any change to filters, costs or simulation inputs clears it, so the
    /// table never shows figures computed from other inputs.
    /// </summary>
    private SimulacionFormulaDto? simulacion;
    /// <summary>
    /// Editable copy of the report's additional costs. The rows bind straight to these objects, and
    /// GuardarCostos sends the list as it stands.
    /// </summary>
    private List<CostoVariableFormula> costos = new();
    /// <summary>
    /// Warehouse the current state belongs to, compared with AlmacenId on every parameter update.
    /// It starts as Guid.Empty.
    /// </summary>
    private Guid ultimoAlmacen;

    /// <summary>
    /// Today's date in Mexico City: the UTC clock converted to that zone and cut to midnight, so
    /// the default range does not depend on the local zone of the machine running the code.
    /// </summary>
    private static DateTime HoyLocal => TimeZoneInfo.ConvertTimeFromUtc(
        DateTime.UtcNow,
        TimeZoneInfo.FindSystemTimeZoneById("America/Mexico_City")).Date;

    /// <summary>
    /// Builds the whole panel by hand. Each call site has a fixed sequence number so the renderer
    /// can match frames across renders; loops repeat their numbers per item, and cost rows add
    /// SetKey. Order of content: error and notice first, then either the empty-products notice or
    /// the filters, then results only when a report exists and is not dirty, split by Simulador.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "formula-finance");
        builder.AddAttribute(2, "aria-label", "Rentabilidad y simulación de fórmulas");

        builder.OpenElement(3, "header");
        builder.AddAttribute(4, "class", "finance-heading");
        builder.OpenElement(5, "div");
        builder.AddMarkupContent(6, "<span class=\"finance-eyebrow\">FINANZAS DEL PRODUCTO</span>");
        builder.OpenElement(7, "h2");
        builder.AddContent(8, Simulador ? "Simulador de precios" : "Rentabilidad de la fórmula");
        builder.CloseElement();
        builder.OpenElement(9, "p");
        builder.AddContent(10, Simulador
            ? "Compara un precio y un volumen hipotéticos sin cambiar tu catálogo."
            : "Conoce el costo disponible, la contribución por unidad y el resultado del periodo.");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(11, "<span class=\"finance-badge\">Contribución · no utilidad neta</span>");
        builder.CloseElement();

        if (error is not null)
        {
            // Error alert whose close button only sets error back to null; nothing is retried.
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "finance-message finance-danger");
            builder.AddAttribute(14, "role", "alert");
            builder.OpenElement(15, "span");
            builder.AddContent(16, error);
            builder.CloseElement();
            builder.OpenElement(17, "button");
            builder.AddAttribute(18, "type", "button");
            builder.AddAttribute(19, "aria-label", "Cerrar error");
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { error = null; }));
            builder.AddMarkupContent(21, "×");
            builder.CloseElement();
            builder.CloseElement();
        }

        if (aviso is not null)
        {
            builder.OpenElement(22, "p");
            builder.AddAttribute(23, "class", "finance-message");
            builder.AddAttribute(24, "role", "status");
            builder.AddContent(25, aviso);
            builder.CloseElement();
        }

        // With no products there is nothing to query, so only the notice is rendered and none of
        // the filters or results are.
        if (!Productos.Any())
        {
            builder.AddMarkupContent(26, "<div class=\"finance-empty\"><strong>Primero guarda una fórmula</strong><p>Configura los ingredientes, rendimiento y merma del producto en Fórmula / Ingredientes.</p></div>");
        }
        else
        {
            builder.OpenElement(27, "fieldset");
            builder.AddAttribute(28, "class", "finance-filters");
            // While a call runs, the whole filter group is disabled, so its binders cannot change
            // the query in the middle of a request.
            builder.AddAttribute(29, "disabled", busy);

            builder.OpenElement(30, "label");
            builder.AddAttribute(31, "class", "finance-product");
            builder.AddContent(32, "Producto");
            builder.OpenElement(33, "select");
            builder.AddAttribute(34, "value", BindConverter.FormatValue(productoId));
            // Product changes go through CambiarProducto rather than Invalidar, so they query at
            // once instead of marking the report dirty.
            builder.AddAttribute(35, "onchange", EventCallback.Factory.CreateBinder<Guid>(this, value => { productoId = value; return CambiarProducto(); }, productoId));
            builder.SetUpdatesAttributeName("value");
            // Options are ordered by Nombre here, while the fallback in OnParametersSetAsync takes
            // the first item in Productos' own order, so the preselected product need not be the
            // first option shown.
            foreach (var producto in Productos.OrderBy(x => x.Nombre))
            {
                builder.OpenElement(36, "option");
                builder.AddAttribute(37, "value", producto.Id);
                builder.AddContent(38, producto.Nombre);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(39, "label");
            builder.AddContent(40, "Desde");
            builder.OpenElement(41, "input");
            builder.AddAttribute(42, "type", "date");
            builder.AddAttribute(43, "value", BindConverter.FormatValue(desde, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            // Date edits only mark the report dirty, and the new range applies on the next
            // Consultar. The invariant yyyy-MM-dd format is the one a date input reads and writes.
            builder.AddAttribute(44, "onchange", EventCallback.Factory.CreateBinder(this, value => { desde = value; Invalidar(); }, desde, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(45, "label");
            builder.AddContent(46, "Hasta");
            builder.OpenElement(47, "input");
            builder.AddAttribute(48, "type", "date");
            builder.AddAttribute(49, "value", BindConverter.FormatValue(hasta, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.AddAttribute(50, "onchange", EventCallback.Factory.CreateBinder(this, value => { hasta = value; Invalidar(); }, hasta, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(51, "label");
            builder.AddContent(52, "Sucursal");
            builder.OpenElement(53, "select");
            builder.AddAttribute(54, "value", BindConverter.FormatValue(sucursalId));
            // The nullable Guid binder turns the empty option into null, meaning all branches. The
            // branch options come from the last report, so before the first report arrives only
            // the all-branches option exists.
            builder.AddAttribute(55, "onchange", EventCallback.Factory.CreateBinder<Guid?>(this, value => { sucursalId = value; Invalidar(); }, sucursalId));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(56, "option");
            builder.AddAttribute(57, "value");
            builder.AddContent(58, "Todas las sucursales");
            builder.CloseElement();
            foreach (var sucursal in reporte?.Sucursales ?? new List<SucursalRentabilidad>())
            {
                builder.OpenElement(59, "option");
                builder.AddAttribute(60, "value", sucursal.Id);
                builder.AddContent(61, sucursal.Nombre);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(62, "label");
            builder.AddContent(63, "Canal del periodo");
            builder.OpenElement(64, "select");
            builder.AddAttribute(65, "value", BindConverter.FormatValue(canal));
            // Choosing a concrete channel also sets the scenario channel through CambiarCanal.
            // Choosing all channels leaves the scenario channel at its last value and unlocks its
            // select.
            builder.AddAttribute(66, "onchange", EventCallback.Factory.CreateBinder(this, value => { canal = value; CambiarCanal(); }, canal));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(67, "option");
            builder.AddAttribute(68, "value");
            builder.AddContent(69, "Todos los canales");
            builder.CloseElement();
            foreach (var item in Canales)
            {
                builder.OpenElement(70, "option");
                builder.AddAttribute(71, "value", item.Clave);
                builder.AddContent(72, item.Nombre);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(73, "label");
            builder.AddContent(74, "Precio vigente de referencia");
            builder.OpenElement(75, "select");
            builder.AddAttribute(76, "value", BindConverter.FormatValue(precioListaId));
            builder.AddAttribute(77, "onchange", EventCallback.Factory.CreateBinder<Guid?>(this, value => { precioListaId = value; Invalidar(); }, precioListaId));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(78, "option");
            builder.AddAttribute(79, "value");
            builder.AddMarkupContent(80, "Catálogo general");
            builder.CloseElement();
            // Price lists without an Id are left out because they could not be bound back; the
            // first option keeps precioListaId null for the general catalogue.
            foreach (var precio in (reporte?.Precios ?? new List<PrecioFormula>()).Where(x => x.Id.HasValue))
            {
                builder.OpenElement(81, "option");
                builder.AddAttribute(82, "value", precio.Id);
                builder.AddContent(83, precio.Lista);
                builder.AddMarkupContent(84, " · ");
                builder.AddContent(85, Money(precio.PrecioNeto));
                builder.AddContent(86, " sin IVA");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(87, "label");
            builder.AddMarkupContent(88, "Canal del costeo / simulación");
            builder.OpenElement(89, "select");
            // The scenario channel can be chosen only when the period covers all channels.
            // Otherwise it stays locked to the key CambiarCanal copied from the period channel.
            builder.AddAttribute(90, "disabled", !string.IsNullOrEmpty(canal));
            builder.AddAttribute(91, "value", BindConverter.FormatValue(canalEscenario));
            builder.AddAttribute(92, "onchange", EventCallback.Factory.CreateBinder(this, value => { canalEscenario = value; Invalidar(); }, canalEscenario));
            builder.SetUpdatesAttributeName("value");
            foreach (var item in Canales)
            {
                builder.OpenElement(93, "option");
                builder.AddAttribute(94, "value", item.Clave);
                builder.AddContent(95, item.Nombre);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(96, "button");
            builder.AddAttribute(97, "type", "button");
            builder.AddAttribute(98, "class", "finance-primary");
            // Refreshes the report with the current filters. Every filter edit except the product
            // waits for this click.
            builder.AddAttribute(99, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Consultar));
            builder.AddContent(100, busy ? "Consultando…" : "Consultar rentabilidad");
            builder.CloseElement();
            builder.CloseElement();

            if (busy)
                builder.AddMarkupContent(101, "<p class=\"finance-loading\" role=\"status\">Calculando costos y resultados…</p>");
            // The dirty warning appears only when an older report exists, since the results below
            // are hidden while dirty.
            if (dirty && reporte is not null)
                builder.AddMarkupContent(102, "<p class=\"finance-message finance-warning\">Cambiaste los filtros. Consulta de nuevo para actualizar los importes y la simulación.</p>");

            // Results render only for a report that matches the current filters; dirty hides them
            // until the next successful query.
            if (reporte is not null && !dirty)
            {
                builder.OpenElement(103, "div");
                builder.AddAttribute(104, "class", "finance-context");
                builder.OpenElement(105, "strong");
                builder.AddContent(106, reporte.Producto);
                builder.CloseElement();
                builder.OpenElement(107, "span");
                builder.AddContent(108, desde.ToString("dd/MM/yyyy"));
                builder.AddMarkupContent(109, " – ");
                builder.AddContent(110, hasta.ToString("dd/MM/yyyy"));
                builder.AddMarkupContent(111, " · ");
                builder.AddContent(112, reporte.ZonaHoraria);
                builder.CloseElement();
                builder.OpenElement(113, "span");
                builder.AddAttribute(114, "class", "finance-badge");
                // Estimated lines take precedence: any estimated line shows the estimate badge
                // even if historical lines also exist. With neither kind, the period had no
                // movements.
                builder.AddContent(115, reporte.Periodo.LineasEstimadas > 0
                    ? "Incluye costos estimados"
                    : reporte.Periodo.LineasHistoricas > 0 ? "Costos históricos registrados" : "Sin movimientos en el periodo");
                builder.CloseElement();
                builder.CloseElement();

                if (!Simulador)
                {
                    builder.AddMarkupContent(116, "<h3>Costeo actual por unidad</h3>");
                    builder.OpenElement(117, "div");
                    builder.AddAttribute(118, "class", "finance-metrics");

                    builder.OpenElement(119, "article");
                    builder.AddMarkupContent(120, "<span>Precio al público · IVA incluido</span>");
                    builder.OpenElement(121, "strong");
                    builder.AddContent(122, Money(reporte.Actual.PrecioPublico));
                    builder.CloseElement();
                    builder.OpenElement(123, "small");
                    builder.AddContent(124, Money(reporte.Actual.PrecioNeto));
                    builder.AddMarkupContent(125, " sin IVA · tasa ");
                    // The rate is multiplied by 100 for display. A decimal rate of 0.16 becomes
                    // 16.00, printed with the current culture's separator, before the percent
                    // sign.
                    builder.AddContent(126, reporte.Actual.TasaIva * 100);
                    builder.AddContent(127, "%");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(128, "article");
                    builder.AddMarkupContent(129, "<span>Costo variable por unidad</span>");
                    builder.OpenElement(130, "strong");
                    builder.AddContent(131, Money(reporte.Actual.CostoVariableTotal));
                    builder.CloseElement();
                    builder.OpenElement(132, "small");
                    builder.AddContent(133, "Ingredientes ");
                    builder.AddContent(134, Money(reporte.Actual.CostoIngredientes));
                    builder.AddContent(135, " + adicionales ");
                    builder.AddContent(136, Money(reporte.Actual.OtrosCostos));
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(137, "article");
                    // Color gives zero the positive class; only a negative contribution is marked
                    // negative. Signo tells the three cases apart in words.
                    builder.AddAttribute(138, "class", Color(reporte.Actual.ContribucionUnitaria));
                    builder.AddMarkupContent(139, "<span>Contribución por unidad</span>");
                    builder.OpenElement(140, "strong");
                    builder.AddContent(141, Money(reporte.Actual.ContribucionUnitaria));
                    builder.CloseElement();
                    builder.OpenElement(142, "small");
                    builder.AddContent(143, Signo(reporte.Actual.ContribucionUnitaria));
                    builder.AddMarkupContent(144, " · margen ");
                    builder.AddContent(145, Pct(reporte.Actual.MargenPorcentaje));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(146, "details");
                    builder.AddAttribute(147, "class", "finance-details");
                    builder.AddAttribute(148, "open");
                    builder.AddMarkupContent(149, "<summary>Ingredientes y costo de preparación</summary>");
                    builder.OpenElement(150, "div");
                    builder.AddAttribute(151, "class", "finance-table");
                    builder.OpenElement(152, "table");
                    builder.AddMarkupContent(153, "<thead><tr><th>Ingrediente</th><th>Consumo por unidad</th><th>Costo unitario base</th><th>Costo por preparación</th><th>Fuente actual</th></tr></thead>");
                    builder.OpenElement(154, "tbody");
                    // One row per ingredient: consumption per useful unit, base unit cost and cost
                    // per unit. Costs use four decimals, so an amount such as 0.0035 shows as
                    // $0.0035 instead of rounding to $0.00.
                    foreach (var ingrediente in reporte.Actual.Ingredientes)
                    {
                        builder.OpenElement(155, "tr");
                        builder.OpenElement(156, "td"); builder.AddContent(157, ingrediente.Producto); builder.CloseElement();
                        builder.OpenElement(158, "td");
                        builder.AddContent(159, Qty(ingrediente.CantidadPorUnidad));
                        builder.AddContent(160, " ");
                        builder.AddContent(161, ingrediente.Unidad);
                        builder.CloseElement();
                        builder.OpenElement(162, "td");
                        builder.AddContent(163, Money4(ingrediente.CostoUnitario));
                        builder.AddContent(164, " / ");
                        builder.AddContent(165, ingrediente.Unidad);
                        builder.CloseElement();
                        builder.OpenElement(166, "td"); builder.AddContent(167, Money4(ingrediente.CostoPorUnidad)); builder.CloseElement();
                        builder.OpenElement(168, "td"); builder.AddContent(169, ingrediente.Fuente); builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.OpenElement(170, "tfoot");
                    builder.OpenElement(171, "tr");
                    builder.AddMarkupContent(172, "<th colspan=\"3\">Total de ingredientes por unidad útil</th>");
                    builder.OpenElement(173, "td");
                    builder.AddAttribute(174, "colspan", "2");
                    builder.AddContent(175, Money4(reporte.Actual.CostoIngredientes));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(176, "<p class=\"finance-note\">Las cantidades ya incluyen las conversiones guardadas, el rendimiento y la merma. Son costos actuales; no sustituyen el costo histórico de las ventas.</p>");
                    builder.CloseElement();

                    builder.OpenElement(177, "details");
                    builder.AddAttribute(178, "class", "finance-details");
                    builder.OpenElement(179, "summary");
                    builder.AddMarkupContent(180, "Costos variables adicionales · ");
                    // Counts the local list, so unsaved added or removed rows already change the
                    // number.
                    builder.AddContent(181, costos.Count);
                    builder.AddContent(182, " concepto(s)");
                    builder.CloseElement();
                    builder.AddMarkupContent(183, "<p class=\"finance-note\">Importes por unidad, sin impuestos acreditables. Los porcentajes pueden aplicarse al ingreso sin IVA o al total cobrado. Marca lo ya incluido en la fórmula para no sumarlo dos veces. Si capturas la comisión PRITERIA de Checkout, elige esa fuente: el histórico la sustituirá por el cargo registrado cuando exista.</p>");
                    builder.OpenElement(184, "fieldset");
                    builder.AddAttribute(185, "disabled", busy);
                    builder.AddAttribute(186, "class", "finance-costs");
                    // Each row binds directly to an object in costos. Every change goes through
                    // CostosEditados, which marks the list unsaved and drops any simulation; the
                    // report figures keep using the saved version.
                    foreach (var costo in costos)
                    {
                        builder.OpenElement(187, "article");
                        builder.AddAttribute(188, "class", "finance-cost");
                        // Keying by the cost object keeps each row's elements with that object, so
                        // removing a middle row does not shift typed values or focus onto the next
                        // row.
                        builder.SetKey(costo);
                        builder.OpenElement(190, "div");
                        builder.AddAttribute(191, "class", "finance-cost-grid");

                        builder.OpenElement(192, "label");
                        builder.AddContent(193, "Concepto");
                        builder.OpenElement(194, "input");
                        builder.AddAttribute(195, "maxlength", "80");
                        builder.AddAttribute(196, "placeholder", "Ej. Empaque o comisión");
                        builder.AddAttribute(197, "value", BindConverter.FormatValue(costo.Concepto));
                        builder.AddAttribute(198, "onchange", EventCallback.Factory.CreateBinder(this, value => { costo.Concepto = value; CostosEditados(); }, costo.Concepto));
                        builder.SetUpdatesAttributeName("value");
                        builder.CloseElement();
                        builder.CloseElement();

                        builder.OpenElement(199, "label");
                        builder.AddContent(200, "Fuente");
                        builder.OpenElement(201, "select");
                        builder.AddAttribute(202, "value", BindConverter.FormatValue(costo.Fuente));
                        builder.AddAttribute(203, "onchange", EventCallback.Factory.CreateBinder(this, value => { costo.Fuente = value; CostosEditados(); }, costo.Fuente));
                        builder.SetUpdatesAttributeName("value");
                        builder.OpenElement(204, "option");
                        builder.AddAttribute(205, "value", "MANUAL");
                        builder.AddContent(206, "Costo manual");
                        builder.CloseElement();
                        builder.OpenElement(207, "option");
                        builder.AddAttribute(208, "value", "COMISION_CHECKOUT");
                        builder.AddMarkupContent(209, "Comisión PRITERIA de Checkout");
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();

                        builder.OpenElement(210, "label");
                        builder.AddContent(211, "Tipo");
                        builder.OpenElement(212, "select");
                        builder.AddAttribute(213, "value", BindConverter.FormatValue(costo.Tipo));
                        builder.AddAttribute(214, "onchange", EventCallback.Factory.CreateBinder(this, value => { costo.Tipo = value; CostosEditados(); }, costo.Tipo));
                        builder.SetUpdatesAttributeName("value");
                        builder.OpenElement(215, "option");
                        builder.AddAttribute(216, "value", "FIJO");
                        builder.AddContent(217, "Importe por unidad");
                        builder.CloseElement();
                        builder.OpenElement(218, "option");
                        builder.AddAttribute(219, "value", "PORCENTAJE");
                        builder.AddContent(220, "Porcentaje");
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();

                        builder.OpenElement(221, "label");
                        // The label and max follow the type: PORCENTAJE is capped at 100 and FIJO
                        // at 1,000,000,000 MXN. These attributes only guide the browser; the
                        // binder does not clamp what it receives.
                        builder.AddContent(222, costo.Tipo == "FIJO" ? "Importe · MXN" : "Porcentaje");
                        builder.OpenElement(223, "input");
                        builder.AddAttribute(224, "type", "number");
                        builder.AddAttribute(225, "min", "0");
                        builder.AddAttribute(226, "max", costo.Tipo == "PORCENTAJE" ? 100 : 1000000000);
                        builder.AddAttribute(227, "step", "0.0001");
                        builder.AddAttribute(228, "inputmode", "decimal");
                        // InvariantCulture formats and parses with a decimal point, the form a
                        // number input uses, whatever the current culture is.
                        builder.AddAttribute(229, "value", BindConverter.FormatValue(costo.Importe, CultureInfo.InvariantCulture));
                        builder.AddAttribute(230, "onchange", EventCallback.Factory.CreateBinder(this, value => { costo.Importe = value; CostosEditados(); }, costo.Importe, CultureInfo.InvariantCulture));
                        builder.SetUpdatesAttributeName("value");
                        builder.CloseElement();
                        builder.CloseElement();

                        builder.OpenElement(231, "label");
                        builder.AddContent(232, "Canal");
                        builder.OpenElement(233, "select");
                        builder.AddAttribute(234, "value", BindConverter.FormatValue(costo.Canal));
                        builder.AddAttribute(235, "onchange", EventCallback.Factory.CreateBinder(this, value => { costo.Canal = value; CostosEditados(); }, costo.Canal));
                        builder.SetUpdatesAttributeName("value");
                        builder.OpenElement(236, "option");
                        builder.AddAttribute(237, "value");
                        builder.AddContent(238, "Todos");
                        builder.CloseElement();
                        foreach (var item in Canales)
                        {
                            builder.OpenElement(239, "option");
                            builder.AddAttribute(240, "value", item.Clave);
                            builder.AddContent(241, item.Nombre);
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        builder.CloseElement();

                        // The base selector is rendered only for percentage costs. A base already
                        // stored on a FIJO cost stays on the object and is saved with it.
                        if (costo.Tipo == "PORCENTAJE")
                        {
                            builder.OpenElement(242, "label");
                            builder.AddContent(243, "Base del porcentaje");
                            builder.OpenElement(244, "select");
                            builder.AddAttribute(245, "value", BindConverter.FormatValue(costo.BasePorcentaje));
                            builder.AddAttribute(246, "onchange", EventCallback.Factory.CreateBinder(this, value => { costo.BasePorcentaje = value; CostosEditados(); }, costo.BasePorcentaje));
                            builder.SetUpdatesAttributeName("value");
                            builder.OpenElement(247, "option");
                            builder.AddAttribute(248, "value", "NETO");
                            builder.AddContent(249, "Ingreso sin IVA");
                            builder.CloseElement();
                            builder.OpenElement(250, "option");
                            builder.AddAttribute(251, "value", "TOTAL");
                            builder.AddContent(252, "Total con IVA");
                            builder.CloseElement();
                            builder.CloseElement();
                            builder.CloseElement();
                        }

                        builder.OpenElement(253, "label");
                        builder.AddContent(254, "Ingrediente relacionado (opcional)");
                        builder.OpenElement(255, "select");
                        builder.AddAttribute(256, "value", BindConverter.FormatValue(costo.ProductoRelacionadoId));
                        builder.AddAttribute(257, "onchange", EventCallback.Factory.CreateBinder<Guid?>(this, value => { costo.ProductoRelacionadoId = value; CostosEditados(); }, costo.ProductoRelacionadoId));
                        builder.SetUpdatesAttributeName("value");
                        builder.OpenElement(258, "option");
                        builder.AddAttribute(259, "value");
                        builder.AddMarkupContent(260, "Sin vínculo");
                        builder.CloseElement();
                        // The related-ingredient options come from the current formula's
                        // ingredients, each labelled as already included. The nullable binder maps
                        // the no-link option to null.
                        foreach (var ingrediente in reporte.Actual.Ingredientes)
                        {
                            builder.OpenElement(261, "option");
                            builder.AddAttribute(262, "value", ingrediente.ProductoId);
                            builder.AddContent(263, ingrediente.Producto);
                            builder.AddMarkupContent(264, " · ya incluido");
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();

                        builder.OpenElement(265, "div");
                        builder.AddAttribute(266, "class", "finance-cost-options");
                        builder.OpenElement(267, "label");
                        builder.OpenElement(268, "input");
                        builder.AddAttribute(269, "type", "checkbox");
                        builder.AddAttribute(270, "checked", BindConverter.FormatValue(costo.IncluidoEnFormula));
                        builder.AddAttribute(271, "onchange", EventCallback.Factory.CreateBinder(this, value => { costo.IncluidoEnFormula = value; CostosEditados(); }, costo.IncluidoEnFormula));
                        builder.SetUpdatesAttributeName("checked");
                        builder.CloseElement();
                        builder.AddMarkupContent(272, " Ya incluido en la fórmula");
                        builder.CloseElement();
                        builder.OpenElement(273, "label");
                        builder.OpenElement(274, "input");
                        builder.AddAttribute(275, "type", "checkbox");
                        builder.AddAttribute(276, "checked", BindConverter.FormatValue(costo.RecuperableEnDevolucion));
                        builder.AddAttribute(277, "onchange", EventCallback.Factory.CreateBinder(this, value => { costo.RecuperableEnDevolucion = value; CostosEditados(); }, costo.RecuperableEnDevolucion));
                        builder.SetUpdatesAttributeName("checked");
                        builder.CloseElement();
                        builder.AddContent(278, " Se recupera al devolver");
                        builder.CloseElement();
                        builder.OpenElement(279, "button");
                        builder.AddAttribute(280, "type", "button");
                        builder.AddAttribute(281, "class", "finance-secondary");
                        // The lambda captures this row's cost, so the button removes exactly that
                        // object from the local list. Nothing changes on the server until the list
                        // is saved.
                        builder.AddAttribute(282, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => QuitarCosto(costo)));
                        builder.OpenComponent<IconoAccion>(283);
                        builder.AddComponentParameter(284, "Accion", "quitar");
                        builder.CloseComponent();
                        builder.AddContent(285, "Quitar");
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    builder.OpenElement(286, "div");
                    builder.AddAttribute(287, "class", "finance-actions");
                    builder.OpenElement(288, "button");
                    builder.AddAttribute(289, "type", "button");
                    builder.AddAttribute(290, "class", "finance-secondary");
                    builder.AddAttribute(291, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AgregarCosto));
                    builder.OpenComponent<IconoAccion>(292);
                    builder.AddComponentParameter(293, "Accion", "crear");
                    builder.CloseComponent();
                    builder.AddContent(294, "Agregar costo variable");
                    builder.CloseElement();
                    builder.OpenElement(295, "button");
                    builder.AddAttribute(296, "type", "button");
                    builder.AddAttribute(297, "class", "finance-primary");
                    // Saving is enabled only after an edit; a successful GuardarCostos clears the
                    // flag again.
                    builder.AddAttribute(298, "disabled", !costosEditados);
                    builder.AddAttribute(299, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GuardarCostos));
                    builder.AddContent(300, "Guardar costos adicionales");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(301, "<p class=\"finance-note\">Guardar crea una versión desde este momento. Los periodos sin versión se identificarán como estimados. Los conceptos no recuperables, como una comisión no reembolsada, no se revierten al devolver.</p>");
                    builder.CloseElement();

                    builder.AddMarkupContent(302, "<h3>Resultado del periodo · después de descuentos y devoluciones</h3>");
                    builder.OpenElement(303, "div");
                    builder.AddAttribute(304, "class", "finance-metrics");

                    // Net units are units sold minus units returned, so they can be negative when
                    // returns exceed sales in the range.
                    builder.OpenElement(305, "article");
                    builder.AddMarkupContent(306, "<span>Unidades netas vendidas</span>");
                    builder.OpenElement(307, "strong");
                    builder.AddContent(308, Qty(reporte.Periodo.UnidadesNetas));
                    builder.CloseElement();
                    builder.OpenElement(309, "small");
                    builder.AddContent(310, Qty(reporte.Periodo.UnidadesVendidas));
                    builder.AddMarkupContent(311, " vendidas − ");
                    builder.AddContent(312, Qty(reporte.Periodo.UnidadesDevueltas));
                    builder.AddContent(313, " devueltas");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(314, "article");
                    builder.AddMarkupContent(315, "<span>Ingresos netos · sin IVA</span>");
                    builder.OpenElement(316, "strong");
                    builder.AddContent(317, Money(reporte.Periodo.IngresosNetos));
                    builder.CloseElement();
                    builder.AddMarkupContent(318, "<small>Con descuentos reales; excluye canceladas</small>");
                    builder.CloseElement();

                    builder.OpenElement(319, "article");
                    builder.AddMarkupContent(320, "<span>Costo variable del periodo</span>");
                    builder.OpenElement(321, "strong");
                    builder.AddContent(322, Money(reporte.Periodo.CostoVariableTotal));
                    builder.CloseElement();
                    builder.OpenElement(323, "small");
                    builder.AddContent(324, "Ingredientes ");
                    builder.AddContent(325, Money(reporte.Periodo.CostoIngredientes));
                    builder.AddMarkupContent(326, " · adicionales ");
                    builder.AddContent(327, Money(reporte.Periodo.OtrosCostos));
                    builder.AddMarkupContent(328, " · comisión Checkout registrada ");
                    builder.AddContent(329, Money(reporte.Periodo.ComisionesRegistradas));
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(330, "article");
                    builder.AddAttribute(331, "class", Color(reporte.Periodo.Contribucion));
                    builder.AddMarkupContent(332, "<span>Contribución acumulada</span>");
                    builder.OpenElement(333, "strong");
                    builder.AddContent(334, Money(reporte.Periodo.Contribucion));
                    builder.CloseElement();
                    builder.OpenElement(335, "small");
                    builder.AddContent(336, Signo(reporte.Periodo.Contribucion));
                    builder.AddMarkupContent(337, " · margen ");
                    builder.AddContent(338, Pct(reporte.Periodo.MargenPorcentaje));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.AddMarkupContent(339, "<h3>Comparación por sucursal y canal</h3>");
                    builder.OpenElement(340, "div");
                    builder.AddAttribute(341, "class", "finance-table");
                    builder.OpenElement(342, "table");
                    builder.AddMarkupContent(343, "<thead><tr><th>Sucursal / canal</th><th>Unidades netas</th><th>Precio promedio sin IVA</th><th>Ingresos netos</th><th>Costos variables</th><th>Contribución</th><th>Margen</th><th>Soporte</th></tr></thead>");
                    builder.OpenElement(344, "tbody");
                    // One row per branch and channel combination from the report. Figures come
                    // straight from the report; only formatting and the sign class are applied
                    // here.
                    foreach (var comparacion in reporte.Comparaciones)
                    {
                        builder.OpenElement(345, "tr");
                        builder.OpenElement(346, "td");
                        builder.OpenElement(347, "strong"); builder.AddContent(348, comparacion.Sucursal); builder.CloseElement();
                        builder.OpenElement(349, "small"); builder.AddContent(350, comparacion.CanalNombre); builder.CloseElement();
                        builder.CloseElement();
                        builder.OpenElement(351, "td"); builder.AddContent(352, Qty(comparacion.Resultado.UnidadesNetas)); builder.CloseElement();
                        builder.OpenElement(353, "td");
                        // A null average price, e.g. for a row with no units, is shown as a dash
                        // instead of being computed here.
                        builder.AddContent(354, comparacion.Resultado.PrecioPromedioNeto is { } promedio ? Money(promedio) : "—");
                        builder.CloseElement();
                        builder.OpenElement(355, "td"); builder.AddContent(356, Money(comparacion.Resultado.IngresosNetos)); builder.CloseElement();
                        builder.OpenElement(357, "td"); builder.AddContent(358, Money(comparacion.Resultado.CostoVariableTotal)); builder.CloseElement();
                        builder.OpenElement(359, "td");
                        builder.AddAttribute(360, "class", Color(comparacion.Resultado.Contribucion));
                        builder.AddContent(361, Money(comparacion.Resultado.Contribucion));
                        builder.CloseElement();
                        builder.OpenElement(362, "td"); builder.AddContent(363, Pct(comparacion.Resultado.MargenPorcentaje)); builder.CloseElement();
                        builder.OpenElement(364, "td");
                        builder.AddContent(365, comparacion.Resultado.LineasEstimadas > 0 ? "Incluye estimaciones" : "Registrado");
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    // The empty-state row spans all eight header columns so the table keeps its
                    // shape.
                    if (reporte.Comparaciones.Count == 0)
                        builder.AddMarkupContent(366, "<tr><td colspan=\"8\">No hay ventas o devoluciones de este producto para los filtros seleccionados.</td></tr>");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    // The simulator shows the current unit price and cost next to the period
                    // totals, because the simulation compares against both.
                    builder.AddMarkupContent(367, "<p class=\"finance-message finance-warning\"><strong>Simulación, no predicción.</strong> Elige el volumen que deseas evaluar; cambiar el precio no garantiza conservar la demanda. No se modificará el precio real.</p>");
                    builder.OpenElement(368, "div");
                    builder.AddAttribute(369, "class", "finance-metrics");
                    builder.AddAttribute(370, "aria-label", "Base actual de la simulación");

                    builder.OpenElement(371, "article");
                    builder.AddMarkupContent(372, "<span>Precio actual · IVA incluido</span>");
                    builder.OpenElement(373, "strong");
                    builder.AddContent(374, Money(reporte.Actual.PrecioPublico));
                    builder.CloseElement();
                    builder.OpenElement(375, "small");
                    builder.AddContent(376, "Ingreso unitario sin IVA ");
                    builder.AddContent(377, Money(reporte.Actual.PrecioNeto));
                    builder.AddMarkupContent(378, " · tasa ");
                    builder.AddContent(379, reporte.Actual.TasaIva * 100);
                    builder.AddContent(380, "%");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(381, "article");
                    builder.AddMarkupContent(382, "<span>Costo variable actual por unidad</span>");
                    builder.OpenElement(383, "strong");
                    builder.AddContent(384, Money(reporte.Actual.CostoVariableTotal));
                    builder.CloseElement();
                    builder.OpenElement(385, "small");
                    builder.AddContent(386, "Margen unitario actual ");
                    builder.AddContent(387, Pct(reporte.Actual.MargenPorcentaje));
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(388, "article");
                    builder.AddMarkupContent(389, "<span>Unidades netas del periodo</span>");
                    builder.OpenElement(390, "strong");
                    builder.AddContent(391, Qty(reporte.Periodo.UnidadesNetas));
                    builder.CloseElement();
                    builder.OpenElement(392, "small");
                    builder.AddMarkupContent(393, "Contribución histórica ");
                    builder.AddContent(394, Money(reporte.Periodo.Contribucion));
                    builder.AddMarkupContent(395, " · margen del periodo ");
                    builder.AddContent(396, Pct(reporte.Periodo.MargenPorcentaje));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(397, "fieldset");
                    builder.AddAttribute(398, "class", "finance-simulation-inputs");
                    builder.AddAttribute(399, "disabled", busy);

                    builder.OpenElement(400, "label");
                    builder.AddMarkupContent(401, "Precio propuesto al público · IVA incluido");
                    builder.OpenElement(402, "input");
                    builder.AddAttribute(403, "type", "number");
                    builder.AddAttribute(404, "min", "0");
                    builder.AddAttribute(405, "max", "1000000000");
                    builder.AddAttribute(406, "step", "0.01");
                    builder.AddAttribute(407, "inputmode", "decimal");
                    builder.AddAttribute(408, "value", BindConverter.FormatValue(precioPropuesto, CultureInfo.InvariantCulture));
                    // Changing a simulation input only drops the previous simulation. It does not
                    // mark the report dirty, so Simular stays available without a new query.
                    builder.AddAttribute(409, "onchange", EventCallback.Factory.CreateBinder(this, value => { precioPropuesto = value; InvalidarSimulacion(); }, precioPropuesto, CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.OpenElement(410, "small");
                    builder.AddContent(411, "Actual ");
                    builder.AddContent(412, Money(reporte.Actual.PrecioPublico));
                    builder.AddMarkupContent(413, " · IVA ");
                    builder.AddContent(414, reporte.Actual.TasaIva * 100);
                    builder.AddContent(415, "%");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(416, "label");
                    builder.AddContent(417, "Escenario de volumen");
                    builder.OpenElement(418, "select");
                    builder.AddAttribute(419, "value", BindConverter.FormatValue(escenario));
                    // AplicarEscenario turns the choice into variacion and switches manual units
                    // off.
                    builder.AddAttribute(420, "onchange", EventCallback.Factory.CreateBinder(this, value => { escenario = value; AplicarEscenario(); }, escenario));
                    builder.SetUpdatesAttributeName("value");
                    builder.OpenElement(421, "option");
                    builder.AddAttribute(422, "value", "MISMO");
                    builder.AddContent(423, "Mismo volumen (supuesto)");
                    builder.CloseElement();
                    builder.OpenElement(424, "option");
                    builder.AddAttribute(425, "value", "MENOS5");
                    builder.AddMarkupContent(426, "Disminución del 5%");
                    builder.CloseElement();
                    builder.OpenElement(427, "option");
                    builder.AddAttribute(428, "value", "MENOS10");
                    builder.AddMarkupContent(429, "Disminución del 10%");
                    builder.CloseElement();
                    builder.OpenElement(430, "option");
                    builder.AddAttribute(431, "value", "MAS5");
                    builder.AddContent(432, "Aumento del 5%");
                    builder.CloseElement();
                    builder.OpenElement(433, "option");
                    builder.AddAttribute(434, "value", "PERSONALIZADO");
                    builder.AddContent(435, "Personalizado");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();

                    // The custom percentage and the manual-units option appear only for
                    // PERSONALIZADO; the preset scenarios set variacion themselves.
                    if (escenario == "PERSONALIZADO")
                    {
                        builder.OpenElement(436, "label");
                        builder.AddMarkupContent(437, "Variación porcentual de unidades");
                        builder.OpenElement(438, "input");
                        builder.AddAttribute(439, "type", "number");
                        builder.AddAttribute(440, "min", "-100");
                        builder.AddAttribute(441, "max", "1000");
                        builder.AddAttribute(442, "step", "0.01");
                        // The percentage input is disabled while manual units are on, leaving the
                        // projected units as the value to edit.
                        builder.AddAttribute(443, "disabled", unidadesManuales);
                        builder.AddAttribute(444, "value", BindConverter.FormatValue(variacion, CultureInfo.InvariantCulture));
                        builder.AddAttribute(445, "onchange", EventCallback.Factory.CreateBinder(this, value => { variacion = value; InvalidarSimulacion(); }, variacion, CultureInfo.InvariantCulture));
                        builder.SetUpdatesAttributeName("value");
                        builder.CloseElement();
                        builder.CloseElement();

                        builder.OpenElement(446, "label");
                        builder.AddAttribute(447, "class", "finance-check");
                        builder.OpenElement(448, "input");
                        builder.AddAttribute(449, "type", "checkbox");
                        builder.AddAttribute(450, "checked", BindConverter.FormatValue(unidadesManuales));
                        builder.AddAttribute(451, "onchange", EventCallback.Factory.CreateBinder(this, value => { unidadesManuales = value; InvalidarSimulacion(); }, unidadesManuales));
                        builder.SetUpdatesAttributeName("checked");
                        builder.CloseElement();
                        builder.AddContent(452, " Capturar unidades proyectadas");
                        builder.CloseElement();

                        if (unidadesManuales)
                        {
                            builder.OpenElement(453, "label");
                            builder.AddContent(454, "Unidades proyectadas");
                            builder.OpenElement(455, "input");
                            builder.AddAttribute(456, "type", "number");
                            builder.AddAttribute(457, "min", "0");
                            builder.AddAttribute(458, "max", "1000000000");
                            builder.AddAttribute(459, "step", "any");
                            builder.AddAttribute(460, "inputmode", "decimal");
                            builder.AddAttribute(461, "value", BindConverter.FormatValue(unidadesProyectadas, CultureInfo.InvariantCulture));
                            builder.AddAttribute(462, "onchange", EventCallback.Factory.CreateBinder(this, value => { unidadesProyectadas = value; InvalidarSimulacion(); }, unidadesProyectadas, CultureInfo.InvariantCulture));
                            builder.SetUpdatesAttributeName("value");
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                    }

                    builder.OpenElement(463, "label");
                    builder.AddAttribute(464, "class", "finance-check");
                    builder.OpenElement(465, "input");
                    builder.AddAttribute(466, "type", "checkbox");
                    builder.AddAttribute(467, "checked", BindConverter.FormatValue(usarCostoHipotetico));
                    builder.AddAttribute(468, "onchange", EventCallback.Factory.CreateBinder(this, value => { usarCostoHipotetico = value; InvalidarSimulacion(); }, usarCostoHipotetico));
                    builder.SetUpdatesAttributeName("checked");
                    builder.CloseElement();
                    builder.AddMarkupContent(469, " Usar costo variable hipotético");
                    builder.CloseElement();

                    // The hypothetical cost input appears only while its checkbox is on; turning
                    // the box off keeps the typed value but sends null.
                    if (usarCostoHipotetico)
                    {
                        builder.OpenElement(470, "label");
                        builder.AddMarkupContent(471, "Costo variable TOTAL por unidad · MXN");
                        builder.OpenElement(472, "input");
                        builder.AddAttribute(473, "type", "number");
                        builder.AddAttribute(474, "min", "0");
                        builder.AddAttribute(475, "max", "1000000000");
                        builder.AddAttribute(476, "step", "0.0001");
                        builder.AddAttribute(477, "inputmode", "decimal");
                        builder.AddAttribute(478, "value", BindConverter.FormatValue(costoHipotetico, CultureInfo.InvariantCulture));
                        builder.AddAttribute(479, "onchange", EventCallback.Factory.CreateBinder(this, value => { costoHipotetico = value; InvalidarSimulacion(); }, costoHipotetico, CultureInfo.InvariantCulture));
                        builder.SetUpdatesAttributeName("value");
                        builder.CloseElement();
                        builder.AddMarkupContent(480, "<small>Sustituye ingredientes y todos los adicionales, incluidas comisiones.</small>");
                        builder.CloseElement();
                    }

                    builder.OpenElement(481, "button");
                    builder.AddAttribute(482, "type", "button");
                    builder.AddAttribute(483, "class", "finance-primary");
                    // The button is not disabled here; Simular returns on its own while busy.
                    builder.AddAttribute(484, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Simular));
                    builder.AddContent(485, "Simular escenario");
                    builder.CloseElement();
                    builder.CloseElement();

                    // Comparison table for the last simulation: the actual column is the real
                    // period, the simulated column is the assumption, and the last column is their
                    // difference.
                    if (simulacion is not null)
                    {
                        builder.OpenElement(486, "div");
                        builder.AddAttribute(487, "class", "finance-table finance-scenario-table");
                        builder.OpenElement(488, "table");
                        builder.AddMarkupContent(489, "<thead><tr><th>Indicador</th><th>Actual · periodo real</th><th>Simulado · supuesto</th><th>Diferencia</th></tr></thead>");
                        builder.OpenElement(490, "tbody");

                        builder.OpenElement(491, "tr");
                        builder.AddMarkupContent(492, "<th>Precio al público</th>");
                        builder.OpenElement(493, "td"); builder.AddContent(494, Money(simulacion.Actual.PrecioPublico)); builder.CloseElement();
                        builder.OpenElement(495, "td"); builder.AddContent(496, Money(simulacion.Propuesto.PrecioPublico)); builder.CloseElement();
                        builder.OpenElement(497, "td");
                        builder.AddContent(498, Money(simulacion.DiferenciaPrecio));
                        builder.AddMarkupContent(499, " · ");
                        builder.AddContent(500, Pct(simulacion.VariacionPrecioPorcentaje));
                        builder.CloseElement();
                        builder.CloseElement();

                        builder.OpenElement(501, "tr");
                        builder.AddMarkupContent(502, "<th>Unidades</th>");
                        builder.OpenElement(503, "td"); builder.AddContent(504, Qty(simulacion.Actual.Unidades)); builder.CloseElement();
                        builder.OpenElement(505, "td"); builder.AddContent(506, Qty(simulacion.Propuesto.Unidades)); builder.CloseElement();
                        builder.OpenElement(507, "td"); builder.AddContent(508, Qty(simulacion.DiferenciaUnidades)); builder.CloseElement();
                        builder.CloseElement();

                        builder.OpenElement(509, "tr");
                        builder.AddMarkupContent(510, "<th>Ingreso sin IVA</th>");
                        builder.OpenElement(511, "td"); builder.AddContent(512, Money(simulacion.Actual.IngresoNeto)); builder.CloseElement();
                        builder.OpenElement(513, "td"); builder.AddContent(514, Money(simulacion.Propuesto.IngresoNeto)); builder.CloseElement();
                        builder.OpenElement(515, "td"); builder.AddContent(516, Money(simulacion.DiferenciaIngreso)); builder.CloseElement();
                        builder.CloseElement();

                        builder.OpenElement(517, "tr");
                        builder.AddMarkupContent(518, "<th>Costo variable total</th>");
                        builder.OpenElement(519, "td"); builder.AddContent(520, Money(simulacion.Actual.CostoVariableTotal)); builder.CloseElement();
                        builder.OpenElement(521, "td"); builder.AddContent(522, Money(simulacion.Propuesto.CostoVariableTotal)); builder.CloseElement();
                        builder.OpenElement(523, "td");
                        // The cost difference is computed here as proposed minus actual; the other
                        // differences come precomputed in the result.
                        builder.AddContent(524, Money(simulacion.Propuesto.CostoVariableTotal - simulacion.Actual.CostoVariableTotal));
                        builder.CloseElement();
                        builder.CloseElement();

                        builder.OpenElement(525, "tr");
                        builder.AddMarkupContent(526, "<th>Contribución acumulada</th>");
                        builder.OpenElement(527, "td"); builder.AddContent(528, Money(simulacion.Actual.Contribucion)); builder.CloseElement();
                        builder.OpenElement(529, "td"); builder.AddContent(530, Money(simulacion.Propuesto.Contribucion)); builder.CloseElement();
                        builder.OpenElement(531, "td");
                        builder.AddAttribute(532, "class", Color(simulacion.DiferenciaContribucion));
                        builder.AddContent(533, Money(simulacion.DiferenciaContribucion));
                        builder.CloseElement();
                        builder.CloseElement();

                        builder.OpenElement(534, "tr");
                        builder.AddMarkupContent(535, "<th>Margen de contribución</th>");
                        builder.OpenElement(536, "td"); builder.AddContent(537, Pct(simulacion.Actual.MargenPorcentaje)); builder.CloseElement();
                        builder.OpenElement(538, "td"); builder.AddContent(539, Pct(simulacion.Propuesto.MargenPorcentaje)); builder.CloseElement();
                        builder.OpenElement(540, "td");
                        // A null margin difference shows as a dash; otherwise it is formatted with
                        // N2 in the current culture.
                        builder.AddContent(541, simulacion.DiferenciaMargenPuntos?.ToString("N2") ?? "—");
                        builder.AddContent(542, " puntos porcentuales");
                        builder.CloseElement();
                        builder.CloseElement();

                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();

                        builder.OpenElement(543, "div");
                        builder.AddAttribute(544, "class", "finance-equilibrium");
                        builder.AddMarkupContent(545, "<span class=\"finance-eyebrow\">EQUILIBRIO COMERCIAL · CONTRIBUCIÓN</span>");
                        // Three cases: the period has no positive contribution to preserve, the
                        // result gives a target unit count, or the result gives none, which the
                        // message explains as a proposed unit contribution that is zero or
                        // negative.
                        if (simulacion.Actual.Contribucion <= 0)
                        {
                            builder.AddMarkupContent(546, "<strong>No hay una contribución positiva que conservar</strong>");
                            builder.AddMarkupContent(547, "<p>Elige otro periodo para comparar el equilibrio comercial. Puedes seguir evaluando el precio y la contribución por unidad del escenario.</p>");
                        }
                        else if (simulacion.UnidadesParaConservarContribucion is { } unidadesObjetivo)
                        {
                            builder.OpenElement(548, "strong");
                            builder.AddContent(549, "Necesitas vender ");
                            builder.AddContent(550, unidadesObjetivo.ToString("N0"));
                            builder.AddContent(551, " unidades");
                            builder.CloseElement();
                            builder.OpenElement(552, "p");
                            builder.AddMarkupContent(553, "Para conservar la contribución de ");
                            builder.AddContent(554, Money(simulacion.Actual.Contribucion));
                            builder.AddContent(555, " del periodo actual.");
                            builder.CloseElement();
                            // A non-negative value is how many units could be dropped from the
                            // period's net volume while keeping the contribution. A negative value
                            // is a shortfall, shown as its magnitude: -12 reads as 12 additional
                            // units.
                            if (simulacion.UnidadesQuePuedeReducir is { } reducibles && reducibles >= 0)
                            {
                                builder.OpenElement(556, "p");
                                builder.AddMarkupContent(557, "Podrías reducir hasta ");
                                builder.OpenElement(558, "b");
                                builder.AddContent(559, Qty(reducibles));
                                builder.AddContent(560, " unidades");
                                builder.CloseElement();
                                builder.AddMarkupContent(561, " respecto al volumen neto del periodo y mantener esa contribución, bajo estos supuestos.");
                                builder.CloseElement();
                            }
                            else
                            {
                                builder.OpenElement(562, "p");
                                builder.AddMarkupContent(563, "Necesitarías ");
                                builder.OpenElement(564, "b");
                                builder.AddContent(565, Qty(-simulacion.UnidadesQuePuedeReducir!.Value));
                                builder.AddContent(566, " unidades adicionales");
                                builder.CloseElement();
                                builder.AddContent(567, ".");
                                builder.CloseElement();
                            }
                        }
                        else
                        {
                            builder.AddMarkupContent(568, "<strong>El objetivo no se alcanza aumentando el volumen</strong>");
                            builder.AddMarkupContent(569, "<p>La contribución por unidad propuesta es cero o negativa. Revisa el precio o los costos.</p>");
                        }
                        // The target is rounded up to whole units and ignores fixed costs, so it
                        // is not a business-wide break-even point.
                        builder.AddMarkupContent(570, "<small>Redondeo hacia arriba a unidades enteras. No es el punto de equilibrio de todo el negocio: no incorpora gastos fijos.</small>");
                        builder.CloseElement();

                        builder.OpenElement(571, "details");
                        builder.AddAttribute(572, "class", "finance-details");
                        builder.AddMarkupContent(573, "<summary>Supuestos de la simulación</summary>");
                        builder.OpenElement(574, "ul");
                        foreach (var advertencia in simulacion.Advertencias)
                        {
                            builder.OpenElement(575, "li");
                            builder.AddContent(576, advertencia);
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                }

                // Shown in both modes while the report is current: the report's warnings plus its
                // counts of historical and estimated lines.
                builder.OpenElement(577, "details");
                builder.AddAttribute(578, "class", "finance-details finance-caveats");
                builder.AddAttribute(579, "open");
                builder.AddMarkupContent(580, "<summary>Alcance y calidad de los datos</summary>");
                builder.OpenElement(581, "ul");
                foreach (var advertencia in reporte.Advertencias)
                {
                    builder.OpenElement(582, "li");
                    builder.AddContent(583, advertencia);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.OpenElement(584, "p");
                builder.AddContent(585, reporte.Periodo.LineasHistoricas);
                builder.AddMarkupContent(586, " renglones con soporte histórico · ");
                builder.AddContent(587, reporte.Periodo.LineasEstimadas);
                builder.AddMarkupContent(588, " renglones con alguna estimación.");
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Reinitialises only when the warehouse changed or the selected product is no longer in
    /// Productos, so a parent re-render with the same inputs keeps the user's filters and report.
    /// On the first call productoId is Guid.Empty, so the branch runs unless some product has that
    /// Id. With an empty list All is true on every call and no query follows.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (ultimoAlmacen != AlmacenId || Productos.All(x => x.Id != productoId))
        {
            ultimoAlmacen = AlmacenId;
            sucursalId = SucursalInicialId;
            // Price list, report and the unsaved-cost flag belong to the previous product or
            // warehouse. Clearing costosEditados lets the next Consultar load the new product's
            // saved costs. Dates and channels are kept.
            precioListaId = null;
            reporte = null;
            costosEditados = false;
            // The preferred product wins only if it is in the list; otherwise the first product is
            // used, or Guid.Empty when the list is empty.
            productoId = ProductoInicialId is { } propuesto && Productos.Any(x => x.Id == propuesto)
                ? propuesto
                : Productos.FirstOrDefault()?.Id ?? Guid.Empty;
            // Awaiting the query here means the first render after parameters shows the busy state
            // and then the report.
            if (productoId != Guid.Empty) await Consultar();
        }
    }

    /// <summary>
    /// Builds the query from the current fields. Consultar and Simular both use it, so a simulation
    /// runs on the same filters as the report on screen, because Simular refuses to run while
    /// dirty.
    /// </summary>
    private ConsultaRentabilidad Consulta() => new()
    {
        ProductoId = productoId,
        Desde = desde,
        Hasta = hasta,
        SucursalId = sucursalId,
        Canal = string.IsNullOrEmpty(canal) ? null : canal,
        CanalEscenario = canalEscenario,
        PrecioListaId = precioListaId,
    };

    /// <summary>
    /// Marks the report as out of date for the current filters, which hides the results, and drops
    /// the simulation and notice that described the old filters.
    /// </summary>
    private void Invalidar()
    {
        dirty = true;
        simulacion = null;
        aviso = null;
    }

    private void CambiarCanal()
    {
        // A concrete period channel forces the scenario channel to match. With all channels, the
        // scenario channel keeps its last value and the user picks it.
        if (!string.IsNullOrEmpty(canal)) canalEscenario = canal!;
        Invalidar();
    }

    /// <summary>
    /// Clears product-specific state before awaiting the parent callback, so a parent re-render in
    /// between cannot show the old report under the new product. Consultar then queries with the
    /// productoId the binder already set.
    /// </summary>
    private async Task CambiarProducto()
    {
        precioListaId = null;
        reporte = null;
        costosEditados = false;
        await ProductoCambiado.InvokeAsync(productoId);
        await Consultar();
    }

    /// <summary>
    /// Loads the report for the current filters and resets the simulator defaults from it; a stale
    /// or failed result does not overwrite newer state.
    /// </summary>
    private async Task Consultar()
    {
        // With no product or after Dispose there is nothing to query. Returning here also leaves
        // busy and version unchanged.
        if (productoId == Guid.Empty || disposed) return;
        // Claims this request's number. Example: a product switch starts request 5 while request 4
        // is pending; when 4 returns, 4 != 5 and its report is discarded.
        int solicitud = ++version;
        // busy is cleared in the finally block only while this request is still the latest, so a
        // newer request keeps its own busy state.
        busy = true;
        error = aviso = null;
        try
        {
            var resultado = await Api.ConsultarRentabilidad(AlmacenId, Consulta());
            // Dropped results leave busy to the newer request and leave all shown data untouched.
            if (disposed || solicitud != version) return;
            reporte = resultado;
            // A fresh report matches the filters again, so dirty is cleared and any simulation
            // built on the older report is dropped.
            dirty = false;
            simulacion = null;
            precioPropuesto = resultado.Actual.PrecioPublico;
            // Net units can be negative when returns exceed sales, so the projection starts at
            // zero in that case: -3 becomes 0 and 40 stays 40.
            unidadesProyectadas = Math.Max(0, resultado.Periodo.UnidadesNetas);
            costoHipotetico = resultado.Actual.CostoVariableTotal;
            // Without unsaved edits, costs are copied through a JSON round-trip, so the rows edit
            // new objects rather than those inside reporte. With unsaved edits the local list is
            // kept, and the notice says the figures use the saved version.
            if (!costosEditados)
                costos = JsonSerializer.Deserialize<List<CostoVariableFormula>>(
                    JsonSerializer.Serialize(resultado.CostosAdicionales))!;
            else aviso = "Hay costos editados sin guardar; los resultados usan la última versión registrada.";
        }
        catch (Exception exception)
        {
            // Failures from a superseded or disposed request are ignored. A current failure sets
            // dirty, which hides old results that no longer match the filters and blocks Simular.
            if (!disposed && solicitud == version)
            {
                error = exception.Message;
                dirty = true;
            }
        }
        finally { if (solicitud == version) busy = false; }
    }

    /// <summary>
    /// Records an unsaved cost edit: it enables saving, drops the simulation because it was
    /// computed with other costs, and explains why the figures do not change yet.
    /// </summary>
    private void CostosEditados()
    {
        costosEditados = true;
        simulacion = null;
        aviso = "Los cambios de costos están sin guardar; los resultados siguen usando la última versión registrada.";
    }
    /// <summary>
    /// A new row starts with CostoVariableFormula's default values and counts as an unsaved edit.
    /// </summary>
    private void AgregarCosto() { costos.Add(new()); CostosEditados(); }
    /// <summary>
    /// Removes the given row from the local list only; the saved costs stay as they are until
    /// GuardarCostos runs.
    /// </summary>
    private void QuitarCosto(CostoVariableFormula costo) { costos.Remove(costo); CostosEditados(); }

    /// <summary>
    /// Sends the whole local list as the product's cost set, then reloads the report so the figures
    /// and the cost rows reflect what was saved.
    /// </summary>
    private async Task GuardarCostos()
    {
        // busy blocks a second save and also a save during a query or simulation.
        if (busy) return;
        busy = true;
        error = null;
        try
        {
            // The list object itself goes into the request, so rows edited later are not part of
            // this save once it has completed.
            await Api.GuardarCostosFormula(AlmacenId, new GuardarCostosFormula
            {
                ProductoId = productoId,
                Costos = costos,
            });
            // Cleared before Consultar so the reload replaces costos with the server's copy
            // instead of keeping the local list and showing the unsaved notice.
            costosEditados = false;
            await Consultar();
            // Set after Consultar because Consultar clears aviso at its start. If the save call
            // fails, costosEditados stays true and the edits remain on screen.
            aviso = "Costos guardados con vigencia desde este momento.";
        }
        catch (Exception exception) { if (!disposed) error = exception.Message; }
        finally { busy = false; }
    }

    /// <summary>
    /// Drops only the simulation and leaves dirty alone, so a new Simular is enough and no new
    /// query is needed.
    /// </summary>
    private void InvalidarSimulacion() => simulacion = null;

    private void AplicarEscenario()
    {
        // Maps the preset to a percent: MENOS10 gives -10 and MAS5 gives 5, while MISMO and
        // PERSONALIZADO give 0, so a custom scenario starts from no change.
        variacion = escenario switch { "MENOS5" => -5, "MENOS10" => -10, "MAS5" => 5, _ => 0 };
        // Manual units are switched off so a preset is never overridden by a projection typed
        // under PERSONALIZADO.
        unidadesManuales = false;
        InvalidarSimulacion();
    }

    /// <summary>
    /// Asks the API to evaluate the proposed price and volume against the displayed report's
    /// filters and stores the result only if it is still current.
    /// </summary>
    private async Task Simular()
    {
        // Refuses to run while another call is pending or while the filters differ from the
        // displayed report.
        if (busy || dirty) return;
        busy = true;
        error = null;
        // Takes a version like Consultar, so a result that arrives after Dispose or after a newer
        // request is discarded.
        int solicitud = ++version;
        try
        {
            // Optional inputs go as null unless their checkbox is on. The percentage variation is
            // always sent, and is 0 for MISMO.
            var resultado = await Api.SimularPrecioFormula(AlmacenId, new SolicitudSimulacionFormula
            {
                Consulta = Consulta(),
                PrecioPublicoPropuesto = precioPropuesto,
                VariacionUnidadesPorcentaje = variacion,
                UnidadesProyectadas = unidadesManuales ? unidadesProyectadas : null,
                CostoVariableHipotetico = usarCostoHipotetico ? costoHipotetico : null,
            });
            // Only a current result replaces the table; the previous simulation was already
            // cleared by whatever input changed.
            if (!disposed && solicitud == version) simulacion = resultado;
        }
        catch (Exception exception) { if (!disposed) error = exception.Message; }
        finally { busy = false; }
    }

    /// <summary>
    /// Currency with two decimals in Mexican Spanish format, independent of the current culture:
    /// 1234.5 becomes $1,234.50.
    /// </summary>
    private static string Money(decimal n) => n.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"));
    /// <summary>
    /// Same format with four decimals for small per-unit costs: 0.0035 becomes $0.0035.
    /// </summary>
    private static string Money4(decimal n) => n.ToString("C4", System.Globalization.CultureInfo.GetCultureInfo("es-MX"));
    /// <summary>
    /// Up to eight decimals with trailing zeros removed, using the es-MX separator: 2.50 becomes
    /// 2.5 and 3.000 becomes 3.
    /// </summary>
    private static string Qty(decimal n) => n.ToString("0.########", System.Globalization.CultureInfo.GetCultureInfo("es-MX"));
    /// <summary>
    /// null means the margin has no positive base and is shown as that text. Otherwise N2 in the
    /// current culture plus a percent sign, e.g. 12.3456 becomes 12.35%.
    /// </summary>
    private static string Pct(decimal? n) => n is null ? "Sin base positiva" : n.Value.ToString("N2") + "%";
    /// <summary>
    /// Zero counts as positive; only values below zero get the negative class.
    /// </summary>
    private static string Color(decimal n) => n < 0 ? "finance-negative" : "finance-positive";
    /// <summary>
    /// Separates the three cases: below zero, exactly zero, and above zero.
    /// </summary>
    private static string Signo(decimal n) => n < 0 ? "Contribución negativa" : n == 0 ? "Sin contribución" : "Contribución positiva";
    /// <summary>
    /// Marks the component as gone and moves version, so every pending Consultar or Simular sees a
    /// mismatch and leaves state alone.
    /// </summary>
    public void Dispose() { disposed = true; version++; }
}
