/*
 * Drives the product side of the restaurant screen. It spreads rounding differences onto one order
 * line and splits a total equally by cents. Product searches are debounced and versioned, and
 * modifier choices are gathered before a product is added to a new or existing order. Pending
 * lines are sent to kitchen, and the sent lines are printed automatically or offered for manual
 * printing. productSearchVersion decides which in-flight search may still write products, and
 * productLoadCancellation is replaced on every cancel. After each server response, selectedOrder,
 * orders and tables are updated together. AddProduct either opens the modifier dialog, whose
 * ConfirmarModificadores resumes the add, or goes straight to the mobile draft or the server add.
 */
using SelneVik.Contracts;
using SelneVik.Shared.Clients;
using SelneVik.Shared.Dto;
using SelneVik.Shared.Printing;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace SelneVik.Shared.Components;

public partial class RestauranteOperativo
{
    /// <summary>
    /// Returns the amount to show for a line so that the non-discount lines add up to a total
    /// rounded once over the whole subtotal. Only the last line, ordered by AgregadoEn and then Id,
    /// absorbs the difference; every other line keeps its own amount. In local mode, or with no
    /// selected order, Importe is returned unchanged.
    /// </summary>
    private decimal ImporteAjustadoPorRedondeo(ComandaLineaDto line)
    {
        if (Api?.RestauranteEnModoLocal ?? false)
            return line.Importe;
        if (selectedOrder is null)
            return line.Importe;
        var lines = selectedOrder.Lineas
            .Where(x => !esLineaDescuento(x))
            .OrderBy(x => x.AgregadoEn)
            .ThenBy(x => x.Id)
            .ToList();
        // With product courtesies, each line shows its requested net plus tax. The last line also
        // takes totalCobrado minus the sum of all requested amounts, where the tax on the whole
        // charged subtotal uses the given line's TasaIva.
        if (TieneCortesiasProducto)
        {
            var subtotalSistema = Math.Round(lines.Sum(x => x.Cantidad * x.PrecioUnitario), 2);
            var subtotalCobrado = subtotalSistema - lines.Sum(descuentoCortesia);
            var totalCobrado = subtotalCobrado + Math.Round(subtotalCobrado * line.TasaIva, 2);
            var redondeo = lines.Count > 0 && lines[^1].Id == line.Id
                ? totalCobrado - lines.Sum(importeConIvaSolicitado)
                : 0;
            return importeConIvaSolicitado(line) + redondeo;
        }

        // Without courtesies, every line but the last keeps Importe as stored.
        if (lines.Count == 0 || lines[^1].Id != line.Id)
            return line.Importe;

        // ivaRedondeado holds subtotal plus rounded tax, not the tax alone. For example, with a
        // subtotal of 15.00 at 0.16 the total is 17.40; if the stored Importes add to 17.39, the
        // last line returns its Importe plus 0.01.
        var subtotal = lines.Sum(x => x.Cantidad * x.PrecioUnitario);
        var subtotalRedondeado = Math.Round(subtotal, 2);
        var ivaRedondeado = subtotalRedondeado + Math.Round(subtotal * line.TasaIva, 2);
        return line.Importe + ivaRedondeado - lines.Sum(x => x.Importe);

        // Discount lines carry a negative price and never take the rounding.
        static bool esLineaDescuento(ComandaLineaDto x) => x.PrecioUnitario < 0m;
        // Courtesy value of a line: the CantidadCortesia quantity times unit price, rounded to
        // cents, so it subtracts in whole cents.
        decimal descuentoCortesia(ComandaLineaDto x) => Math.Round(CantidadCortesia(x) * x.PrecioUnitario, 2);
        // What the line asks for: the part the courtesy leaves, plus its own tax.
        decimal importeConIvaSolicitado(ComandaLineaDto x)
        {
            var neto = Math.Round(x.Cantidad * x.PrecioUnitario, 2) - descuentoCortesia(x);
            return neto + Math.Round(neto * x.TasaIva, 2);
        }
    }
    /// <summary>
    /// Splits TotalRedondeado into whole cents and gives the first `remainder` people one extra
    /// cent. For example, 100.00 among 3 is 10000 cents, giving 3333 with remainder 1: person 0
    /// gets 33.34, and persons 1 and 2 get 33.33. splitPeople must not be zero, or DivRem throws.
    /// </summary>
    private decimal EqualShare(int person)
    {
        var cents = Math.Round(TotalRedondeado * 100, MidpointRounding.AwayFromZero);
        var baseCents = Math.DivRem((long)cents, splitPeople, out var remainder) + (person < remainder ? 1 : 0);
        return baseCents / 100m;
    }
    /// <summary>
    /// Closes the split panel and dialog, forgets drag and mode state, and returns to the default
    /// of two people with no consumption assignments.
    /// </summary>
    private void ResetSplit()
    {
        splitPanelOpen = false;
        splitDialogOpen = false;
        draggedGroupId = null;
        splitNotice = null;
        splitMode = "";
        splitPeople = 2;
        consumptionAssignments.Clear();
    }
    /// <summary>
    /// Cancels any running product load and swaps in a fresh source. Cancel on an already disposed
    /// source throws ObjectDisposedException, which is ignored here. Callers must read
    /// productLoadCancellation.Token after this call so their load is not born canceled.
    /// </summary>
    private void CancelProductLoad()
    {
        try { productLoadCancellation?.Cancel(); }
        catch (ObjectDisposedException) { }
        productLoadCancellation?.Dispose();
        productLoadCancellation = new();
    }
    private async Task Search()
    {
        // Typed text in favorites mode moves the screen to the full catalog. SearchProducts only
        // treats a search as favorites when the text is empty.
        if (productMode == "FAVORITOS" && !string.IsNullOrWhiteSpace(query)) productMode = "TODOS";
        CancelProductLoad();
        var loadToken = productLoadCancellation.Token;
        // Esta búsqueda debe responder como atajos de teclado: una entrada nueva mata
        // la anterior y el retardo es pequeño para sentirse inmediata.
        productSearchDebounce?.Cancel();
        productSearchDebounce = new CancellationTokenSource();
        var debounceToken = productSearchDebounce.Token;
        // The version is bumped before the delay, so any earlier response that arrives later fails
        // the check in SearchProducts and is dropped.
        var version = ++productSearchVersion;
        // A 140 ms debounce: a newer keystroke cancels this token, and this call ends without
        // searching.
        try { await Task.Delay(140, debounceToken); }
        catch (OperationCanceledException) { return; }
        // Stored so that ProductKeyUp can await whichever search is latest.
        pendingProductSearch = SearchProducts(query, version, false, loadToken);
        await pendingProductSearch;
    }
    private async Task RefrescarCatalogoDiferido()
    {
        // El movimiento se considera terminado cuando el servidor responde. Los
        // favoritos y productos sugeridos son apoyo visual: no deben competir con
        // la respuesta de la comanda/cobro ni alargarle el trabajo al mesero.
        await Task.Yield();
        await Search();
    }
    /// <summary>
    /// A null id means all products, and a value means that category.
    /// </summary>
    private Task SeleccionarRutaCategoria(Guid? id) => ChooseProductCategory(id.HasValue ? "CATEGORIA" : "TODOS", id);
    private async Task ChooseProductCategory(string mode, Guid? id)
    {
        // Mata la búsqueda en curso y prohíbele sobrescribir la categoría recién
        // elegida: sin esto, una respuesta vieja reescribía los productos y aun así
        // se pedían las sugerencias, tardándose segundos de más.
        productSearchVersion++;
        CancelProductLoad();
        productSearchDebounce?.Cancel();
        productMode = mode; productCategoryId = id; if (mode == "FAVORITOS") query = "";
        // This is the second bump after the one above, and this search owns the new version.
        var version = ++productSearchVersion;
        pendingProductSearch = SearchProducts(query, version, false, productLoadCancellation.Token);
        await pendingProductSearch;
    }
    /// <summary>
    /// Fetches the next page and appends it. Bumping the version discards any search still pending.
    /// If productLoadCancellation is null, the liveRefresh token is used instead.
    /// </summary>
    private Task LoadMoreProducts()
    {
        var version = ++productSearchVersion;
        return pendingProductSearch = SearchProducts(query, version, true, productLoadCancellation?.Token ?? liveRefresh.Token);
    }
    private async Task SearchProducts(string? text, int version, bool append, CancellationToken loadToken)
    {
        // Branch and category are captured before the await, so the request reflects the state at
        // call time.
        if (disposed || !branchId.HasValue) return;
        var branch = branchId!.Value;
        var category = productCategoryId;
        var favoritos = productMode == "FAVORITOS" && string.IsNullOrWhiteSpace(text);
        var page = append ? productPage + 1 : 1;
        productSearching = true;
        try
        {
            var result = await Api.GetProductosRestaurante(branch, category, text, favoritos, page, loadToken, includeIngredients: false);
            // The result is dropped if the component was disposed, a newer search started, or the
            // branch changed while waiting.
            if (disposed || version != productSearchVersion || branchId != branch) return;
            // When appending, DistinctBy keeps the first copy of a product already listed, so
            // shifting pages do not duplicate rows.
            products = append
                ? products.Concat(result.Items).DistinctBy(x => x.Id).ToList()
                : result.Items;
            productTotal = result.Total;
            productPage = page;
        }
        catch (OperationCanceledException) when (!disposed) { }
        catch (Exception ex)
        {
            // Errors from superseded searches are ignored. A failed first page empties the list,
            // while a failed append keeps loaded items and sets the total to their count.
            if (!disposed && version == productSearchVersion)
            {
                if (!append) products = [];
                productTotal = products.Count;
                SetError(ex.Message);
            }
        }
        finally { if (version == productSearchVersion) productSearching = false; }
    }
    private async Task ProductKeyUp(KeyboardEventArgs e)
    {
        // On Enter, the search in flight is awaited first, so focus moves to the results only if
        // the finished search returned any.
        if (e.Key != "Enter" || busy || !CanAddProducts) return;
        await pendingProductSearch;
        focusProductResult = !busy && CanAddProducts && products.Count > 0;
    }
    private async Task AddProduct(Guid productId, string name)
    {
        List<ProductoModificadorGrupoDto> grupos;
        // In local mode an HTTP failure is treated as a product without modifiers, so the add can
        // still proceed.
        try { grupos = await Api.GetModificadoresProducto(productId); }
        catch (HttpRequestException) when (Api.RestauranteEnModoLocal) { grupos = []; }
        // Any active group with an active option opens the modifier dialog. The add then waits for
        // ConfirmarModificadores.
        if (grupos.Any(x => x.Activo && x.Opciones.Any(o => o.Activa)))
        {
            modificadorProductoId = productId; modificadorProductoNombre = name; modificadorProducto = grupos; modificadorSeleccion.Clear();
            await InvokeAsync(StateHasChanged);
            return;
        }
        if (MovilRestaurante) { await AgregarBorradorMovil(productId, name, null); return; }
        await AgregarProductoConfirmado(productId, name, null);
    }
    /// <summary>
    /// Sums the selected quantities of the group's active options; options not selected count as 0.
    /// </summary>
    private decimal CantidadSeleccionada(ProductoModificadorGrupoDto grupo)
        => grupo.Opciones.Where(o => o.Activa).Sum(o => modificadorSeleccion.GetValueOrDefault(o.Id));
    /// <summary>
    /// Toggles an option. Removing always succeeds and clears the error. Adding is refused once the
    /// group reaches Maximo (0 means no limit); for example, with Maximo 2 and two picked, a third
    /// tap shows the error.
    /// </summary>
    private void AlternarModificador(ProductoModificadorGrupoDto grupo, Guid opcionId)
    {
        if (modificadorSeleccion.ContainsKey(opcionId))
        {
            modificadorSeleccion.Remove(opcionId);
            error = null;
            return;
        }
        var seleccionada = CantidadSeleccionada(grupo);
        if (grupo.Maximo > 0 && seleccionada >= grupo.Maximo)
        {
            SetError($"En '{grupo.Nombre}' puedes seleccionar máximo {grupo.Maximo} opción{(grupo.Maximo == 1 ? "" : "es")}.");
            return;
        }
        // Al tocar una alternativa queda con cantidad 1.
        modificadorSeleccion[opcionId] = 1;
    }
    private bool ModificadoresValidos()
    {
        if (modificadorProducto is null) return false;
        foreach (var grupo in modificadorProducto.Where(x => x.Activo))
        {
            var seleccionada = CantidadSeleccionada(grupo);
            // A mandatory group needs at least one choice even when Minimo is 0.
            var minimo = grupo.Obligatorio ? Math.Max(1, grupo.Minimo) : grupo.Minimo;
            if (seleccionada < minimo || (grupo.Maximo > 0 && seleccionada > grupo.Maximo)) return false;
        }
        return true;
    }
    /// <summary>
    /// Repeats the checks of ModificadoresValidos in the same group order and returns the message
    /// for the first group that fails.
    /// </summary>
    private string MensajeModificadores()
    {
        if (modificadorProducto is null) return "Selecciona las opciones requeridas.";
        foreach (var grupo in modificadorProducto.Where(x => x.Activo))
        {
            var seleccionada = CantidadSeleccionada(grupo);
            var minimo = grupo.Obligatorio ? Math.Max(1, grupo.Minimo) : grupo.Minimo;
            if (seleccionada < minimo) return $"Selecciona al menos {minimo} opción{(minimo == 1 ? "" : "es")} en '{grupo.Nombre}'.";
            if (grupo.Maximo > 0 && seleccionada > grupo.Maximo) return $"Selecciona máximo {grupo.Maximo} opción{(grupo.Maximo == 1 ? "" : "es")} en '{grupo.Nombre}'.";
        }
        return "Revisa las opciones seleccionadas.";
    }
    private void CerrarModificadores() { modificadorProducto = null; modificadorSeleccion.Clear(); }
    private async Task ConfirmarModificadores()
    {
        if (!ModificadoresValidos() || modificadorProducto is null) { SetError(MensajeModificadores()); return; }
        // Built before CerrarModificadores, because closing clears modificadorSeleccion.
        var modificadores = modificadorProducto.SelectMany(g => g.Opciones.Where(o => modificadorSeleccion.ContainsKey(o.Id))
            .Select(o => new ComandaModificadorRequest(o.Id, modificadorSeleccion[o.Id]))).ToList();
        var productId = modificadorProductoId; var name = modificadorProductoNombre;
        CerrarModificadores();
        if (MovilRestaurante) { await AgregarBorradorMovil(productId, name, modificadores); return; }
        await AgregarProductoConfirmado(productId, name, modificadores);
    }
    private async Task AgregarProductoConfirmado(Guid productId, string name, List<ComandaModificadorRequest>? modificadores)
    {
        // addingProduct blocks a second add while one is still running.
        if (!branchId.HasValue || busy || addingProduct) return;
        if (productQuantity <= 0) { SetError("Indica una cantidad mayor que cero para agregar el producto."); return; }
        // Asking for more than DisponibleProductoRestaurante reports for the product is refused
        // before any server call.
        if (productQuantity > DisponibleProductoRestaurante(productId))
        { SetError("No hay existencias suficientes para esa cantidad. Actualiza los productos y revisa el pedido."); return; }
        var quantity = productQuantity;
        addingProduct = true;
        error = null;
        try
        {
            ComandaDto comanda;
            // With no order yet, one is created with this product as its first line. The name
            // comes from personaNombre for a person account, from takeoutName or
            // DefaultTakeoutName for takeout, and is null for a table.
            if (selectedOrder is null)
            {
                comanda = await Api.CrearComandaRestaurante(new CrearComandaRequest(
                    branchId.Value, takeout ? null : selectedTable?.Id, covers,
                    cuentaPersona ? personaNombre.Trim() : takeout ? string.IsNullOrWhiteSpace(takeoutName) ? DefaultTakeoutName : takeoutName.Trim() : null,
                    [new ComandaProductoRequest(productId, quantity, null, Modificadores: modificadores)],
                    cuentaPersona ? null : takeoutChannelId,
                    cuentaPersona ? "PERSONA" : takeoutMostrador ? "MOSTRADOR" : takeoutSoloDelivery ? "DELIVERY" : takeout ? "PARA_LLEVAR" : "MESA"));
                selectedOrder = comanda;
                // The table record is replaced using `with`: it becomes OCUPADA with the new order
                // id and total, both in tables and in selectedTable.
                if (selectedOrder.MesaId is { } tableIdCreada && selectedTable is not null)
                {
                    var updated = selectedTable with { ComandaId = selectedOrder.Id, Estado = "OCUPADA", Total = selectedOrder.Total };
                    var index = tables.FindIndex(t => t.Id == selectedTable.Id);
                    if (index >= 0) tables[index] = updated;
                    selectedTable = updated;
                }
                orders.Add(selectedOrder);
            }
            else
            {
                // On an existing order the line goes to ComensalActual, and the returned order
                // replaces the copy in orders.
                comanda = await Api.AgregarProductosComanda(selectedOrder.Id, branchId.Value,
                    [new ComandaProductoRequest(productId, quantity, null, ComensalActual, modificadores)]);
                selectedOrder = comanda;
                var orderIndex = orders.FindIndex(o => o.Id == selectedOrder.Id);
                if (orderIndex >= 0) orders[orderIndex] = selectedOrder;
                // Only the table total changes; its state was already set when the order was
                // created.
                if (selectedOrder.MesaId is { } tableId)
                {
                    var oldTable = tables.FirstOrDefault(t => t.Id == selectedOrder.MesaId.Value);
                    if (oldTable is not null)
                    {
                        var updated = oldTable with { Total = selectedOrder.Total };
                        var index = tables.FindIndex(t => t.Id == oldTable.Id);
                        if (index >= 0) tables[index] = updated;
                        if (selectedTable?.Id == oldTable.Id) selectedTable = updated;
                    }
                }
            }
            // After a successful add the quantity falls back to 1 for the next product.
            productQuantity = 1;
            SetDefaultPayment();
            MostrarProductoAgregado(productId, name, quantity, OrderLocation(selectedOrder), false);
            // El cobro y los productos ya volvieron. Los catálogos laterales no deben prolongar
            // el trabajo del mesero ni mantenerlo bloqueado por su recuperación secundaria.
            _ = RefrescarCatalogoDiferido();
        }
        catch (Exception ex) { if (EsFaltaInventario(ex)) { productosSinExistencia.Add(productId); _ = Search(); } SetError(ex.Message); }
        finally { addingProduct = false; await InvokeAsync(StateHasChanged); }
    }

    // El pedido se guarda cuando se agrega; enviarlo a cocina lo confirma.
    private async Task SendKitchen()
    {
        // Pending lines are captured before sending; only PENDIENTE lines that have a kitchen zone
        // count.
        if (selectedOrder is null) return;
        var pendientes = selectedOrder.Lineas.Where(x => x.Estado == "PENDIENTE" && x.ZonaCocinaId != null).ToList();
        await Run(async () =>
        {
            var comandaId = selectedOrder.Id;
            // The print configuration is read before sending, so autoImpresion reflects the lines
            // as they were before the server changed them.
            var configImpresion = await Impresion.ObtenerConfiguracion();
            var autoImpresion = pendientes.Any(x => TieneImpresoraCocinaConfigurada(configImpresion, x.ZonaCocinaId));
            var zonasAgrupadas = autoImpresion ? configImpresion.ZonasCocinaImpresionPorPersona : null;
            var enviada = await Api.EnviarComandaACocina(comandaId, branchId!.Value);
            selectedOrder = enviada;
            ActualizarOrdenLocal(enviada);
            if (pendientes.Count > 0)
            {
                // Lo que el servidor devolvió es la referencia canónica de la comanda.
                var idsPendientes = pendientes.Select(x => x.Id).ToHashSet();
                // Only the lines the server returns as no longer PENDIENTE count as sent.
                var enviadas = enviada.Lineas.Where(x => idsPendientes.Contains(x.Id) && x.Estado != "PENDIENTE").ToList();
                var nuevos = enviadas.Where(x => TieneImpresoraCocinaConfigurada(configImpresion, x.ZonaCocinaId)).ToList();
                if (nuevos.Count > 0 && autoImpresion)
                {
                    // Lines are marked in printInFlight before the background print starts.
                    foreach (var línea in nuevos) printInFlight.Add(línea.Id);
                    // Printing runs on the thread pool and is not awaited, so the UI does not wait
                    // for the printer.
                    _ = Task.Run(() => PrintKitchenBackground(nuevos, enviada, zonasAgrupadas));
                    // Sent lines in zones without a printer are offered for manual printing.
                    var sinImpresora = enviadas.Except(nuevos).ToList();
                    if (sinImpresora.Count > 0) { lineasPendientesImpresionCocina = sinImpresora; mostrarAvisoImpresionCocina = true; }
                }
                else
                {
                    // Si la impresión no puede iniciar, la comanda ya quedó guardada y enviada a cocina:
                    // se ofrece imprimirla en vez de dejar la cocina sin ticket.
                    // When automatic printing cannot start, all newly sent lines are offered for
                    // manual printing.
                    if (enviadas.Count > 0) { lineasPendientesImpresionCocina = enviadas; mostrarAvisoImpresionCocina = true; }
                }
            }
            // The notice wording depends on whether kitchen follow-up is enabled.
            SetNotice(seguimientoCocina ? "Productos enviados a cocina." : "Productos enviados. No se requiere confirmar preparación ni entrega.");
            Load(false);
        });
    }

    /// <summary>
    /// Builds the logical type COCINA:{zone}, or COCINA with no zone. Off native, printing must be
    /// direct for that type. The resolved printer must be set and must not be the system print
    /// dialog. On native, it must also match an active mobile printer by Id or Nombre, ignoring
    /// case.
    /// </summary>
    private bool TieneImpresoraCocinaConfigurada(ConfiguracionImpresionPos config, Guid? zonaId)
    {
        var tipoLogico = zonaId is { } id ? $"COCINA:{id}" : "COCINA";
        if (!Impresion.EsNativa && !Impresion.EsDirecta(tipoLogico)) return false;
        var impresora = config.ResolverImpresora(tipoLogico);
        if (string.IsNullOrWhiteSpace(impresora) || impresora.Equals("Diálogo de impresión del sistema", StringComparison.OrdinalIgnoreCase))
            return false;
        return !Impresion.EsNativa || config.ImpresorasMoviles.Any(x => x.Activa &&
            (x.Id.Equals(impresora, StringComparison.OrdinalIgnoreCase) || x.Nombre.Equals(impresora, StringComparison.OrdinalIgnoreCase)));
    }
    /// <summary>
    /// Drops the lines waiting for manual kitchen printing and hides the notice.
    /// </summary>
    private void OmitirImpresionCocina()
    {
        lineasPendientesImpresionCocina.Clear();
        mostrarAvisoImpresionCocina = false;
    }

    /// <summary>
    /// With no order or no waiting lines, this only closes the notice.
    /// </summary>
    private void ConfirmarImpresionCocina()
    {
        if (selectedOrder is null || lineasPendientesImpresionCocina.Count == 0)
        {
            OmitirImpresionCocina();
            return;
        }
        // A copy is taken because OmitirImpresionCocina clears the shared list before the
        // background print reads it. Grouped zones are passed as null here.
        var lineas = lineasPendientesImpresionCocina.ToList();
        var orden = selectedOrder;
        foreach (var línea in lineas) printInFlight.Add(línea.Id);
        OmitirImpresionCocina();
        _ = Task.Run(() => PrintKitchenBackground(lineas, orden, null));
    }
}
