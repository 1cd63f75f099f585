/*
 * Small event handlers for the restaurant operations view. They switch tabs and mobile sheet
 * views, store element references and bound input values, and step the product quantity and the
 * discount draft within fixed bounds. They also set the flags and ids that open confirmation
 * prompts for the selected order. OrderLineTemplate builds the markup for one order line, with its
 * group header, badges, actions and an inline cancel form. Every handler writes component fields
 * that this class shares with its other partial files, and Blazor re-renders after each event
 * callback, so the markup picks up the new values.
 */
using SelneVik.Contracts;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SelneVik.Shared.Components;

public partial class RestauranteOperativo : ComponentBase, IDisposable
{
    /// <summary>
    /// Each tab wrapper passes ChangeTab a fixed key, so the markup can bind a method that takes no
    /// parameters.
    /// </summary>
    private Task ShowTablesTab() => ChangeTab("MESAS");

    private Task ShowKitchenTab() => ChangeTab("COCINA");

    private Task ShowDeliveriesTab() => ChangeTab("ENTREGAS");

    private void ClearMobileDestination()
    {
        // Setting the field to null clears the chosen mobile destination.
        movilDestino = null;
    }

    /// <summary>
    /// Keeps the reference so other members of the component can target this dialog element.
    /// </summary>
    private void SetMobileSheetDialog(ElementReference value)
    {
        mobileSheetDialog = value;
    }

    private void ShowMobileProducts()
    {
        CambiarVistaMovil("PRODUCTOS");
    }

    private void ShowMobileAccount()
    {
        CambiarVistaMovil("CUENTA");
    }

    private void SetCovers(int value)
    {
        covers = value;
    }

    /// <summary>
    /// The query is assigned before calling Search so the search reads the new text; the returned
    /// task lets the caller await it.
    /// </summary>
    private Task SetQueryAndSearch(string value)
    {
        query = value;
        return Search();
    }

    private void DecreaseProductQuantity()
    {
        // The quantity never goes below one: 1.5 becomes 0.5 and is raised back to 1.
        productQuantity = Math.Max(decimal.One, productQuantity - decimal.One);
    }

    /// <summary>
    /// Assigns the value as given; only the two stepper handlers apply bounds.
    /// </summary>
    private void SetProductQuantity(decimal value)
    {
        productQuantity = value;
    }

    private void IncreaseProductQuantity()
    {
        // Capped at 10000: 9999.5 plus one gives 10000.5, which is clamped to 10000.
        productQuantity = Math.Min(10000m, productQuantity + decimal.One);
    }

    private void SetTakeoutChannel(Guid? value)
    {
        takeoutChannelId = value;
    }

    /// <summary>
    /// The pseudo-categories pass a key and no category id.
    /// </summary>
    private Task ChooseFavoriteCategory() => ChooseProductCategory("FAVORITOS", null);

    private Task ChooseAllCategories() => ChooseProductCategory("TODOS", null);

    private bool IsSelectedCategory(CategoriaVendible category)
    {
        // When no category id is set, as with the favorites or all views, no category counts as
        // selected.
        return productCategoryId.HasValue && category.Id == productCategoryId.Value;
    }

    private void SetProductResults(ElementReference value)
    {
        productResults = value;
    }

    private void SetMobileDraftSection(ElementReference value)
    {
        mobileDraftSection = value;
    }

    /// <summary>
    /// Clearing the flag returns to the draft instead of discarding it.
    /// </summary>
    private void KeepMobileDraft()
    {
        movilDescartarConfirmado = false;
    }

    private void ConfirmMobileDiscard()
    {
        movilDescartarConfirmado = true;
    }

    private void SetDestinationTable(Guid? value)
    {
        mesaDestinoId = value;
    }

    private void HideCancelTakeout()
    {
        cancelTakeoutOrderId = null;
    }

    /// <summary>
    /// The null-forgiving operator only silences the compiler; if no order is selected, this access
    /// throws.
    /// </summary>
    private void AskCancelTakeout()
    {
        cancelTakeoutOrderId = selectedOrder!.Id;
    }

    private void HideReleaseOrder()
    {
        releaseOrderId = null;
    }

    private void AskReleaseOrder()
    {
        releaseOrderId = selectedOrder!.Id;
    }

    private void SetMobileJoinSection(ElementReference value)
    {
        mobileJoinSection = value;
    }

    private bool CanReceiveTable(MesaRestauranteDto mesa)
    {
        // A table can take the order if it is free or already belongs to the selected order; a
        // null MesaIds list counts as not containing it.
        return mesa.Estado == "LIBRE" || (selectedOrder!.MesaIds?.Contains(mesa.Id) ?? false);
    }

    /// <summary>
    /// Sequence numbers are fixed per call site so Blazor's diff can match elements across renders;
    /// they must stay constant and rise in source order.
    /// </summary>
    private RenderFragment OrderLineTemplate(ComandaLineaDto line) => builder =>
    {
        // The pending state is computed once and drives the group header, the CSS classes and the
        // button text below.
        var pending = PendienteClasico(line);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "display:contents");

        // The group header appears only above the first line of each pending/sent group. For lines
        // A pending, B sent, C pending, headers go above A and B but not C.
        if (!VistaAgrupadaComensales &&
            ClasicoNuevo &&
            selectedOrder!.Lineas.First(x => PendienteClasico(x) == pending).Id == line.Id)
        {
            // The group count covers every line with the same pending state, not just adjacent
            // ones.
            var groupCount = selectedOrder.Lineas.Count(x => PendienteClasico(x) == pending);

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "classic-order-group " + (pending ? "pending" : "sent"));
            builder.OpenComponent<IconoRestauranteMovil>(4);
            builder.AddComponentParameter(5, "Nombre", pending ? "pedidos" : "confirmar");
            builder.CloseComponent();
            builder.OpenElement(6, "strong");
            builder.AddContent(7, pending ? "Por enviar a cocina" : "En la cuenta");
            builder.CloseElement();
            builder.OpenElement(8, "small");
            builder.AddContent(9, groupCount);
            builder.AddContent(10, " producto");
            builder.AddContent(11, groupCount == 1 ? "" : "s");
            builder.CloseElement();

            // The show/hide consumption toggle appears only in the sent group, only while lines
            // await the kitchen, and only with more than two sent lines.
            if (!pending &&
                TienePendientesCocina &&
                selectedOrder.Lineas.Count(l => !PendienteClasico(l)) > 2)
            {
                builder.OpenElement(12, "button");
                builder.AddAttribute(13, "type", "button");
                builder.AddAttribute(14, "class", "classic-consumption-toggle");
                builder.AddAttribute(15, "aria-expanded", !OcultarConsumoClasico);
                builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                {
                    // The click flips the field; the label and aria-expanded read
                    // OcultarConsumoClasico on the next render.
                    clasicoMostrarConfirmados = !clasicoMostrarConfirmados;
                }));
                builder.AddContent(17, OcultarConsumoClasico ? "Ver consumo" : "Ocultar");
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.OpenElement(18, "div");
        // The collapsed class goes only on sent lines outside the diner-grouped view while
        // consumption is hidden.
        builder.AddAttribute(19, "class",
            "check-line order-product-line " +
            (pending ? "classic-line-pending" : "classic-line-sent") + " " +
            (!VistaAgrupadaComensales && OcultarConsumoClasico && !pending ? "classic-line-collapsed" : ""));

        if (MovilRestaurante)
        {
            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "mobile-line-quantity");
            // The format shows up to four decimals and drops trailing zeros, so 2.5000 shows as
            // "2.5" and 3 as "3".
            builder.AddContent(22, line.Cantidad.ToString("0.####"));
            builder.CloseElement();
        }

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "order-product-info");
        builder.OpenElement(25, "strong");
        // On mobile the quantity and unit sit in their own elements, so the title is only the
        // product; on desktop it reads like "2 kg × Café".
        builder.AddContent(26, MovilRestaurante
            ? line.Producto
            : $"{line.Cantidad:0.####} {line.UnidadMedida} × {line.Producto}");
        builder.CloseElement();

        if (MovilRestaurante && !string.IsNullOrWhiteSpace(line.UnidadMedida))
        {
            builder.OpenElement(27, "small");
            builder.AddAttribute(28, "class", "mobile-line-unit");
            builder.AddContent(29, line.UnidadMedida);
            builder.CloseElement();
        }

        // The diner label is shown only when the line has a diner number.
        if (line.NumeroComensal is int comensal)
        {
            builder.OpenElement(30, "small");
            builder.AddContent(31, "Persona ");
            builder.AddContent(32, comensal);
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(line.Nota))
        {
            builder.OpenElement(33, "small");
            builder.AddContent(34, line.Nota);
            builder.CloseElement();
        }

        builder.OpenElement(35, "small");
        // The state becomes a CSS class in lower case, so "PENDIENTE" gives "state-pendiente".
        builder.AddAttribute(36, "class", "order-line-state state-" + line.Estado.ToLowerInvariant());
        builder.AddContent(37, MovilRestaurante || ClasicoNuevo ? EtiquetaLineaMovil(line) : EstadoLinea(line));
        builder.CloseElement();

        if (line.PedidoPortalId.HasValue)
        {
            // Delivered wins over everything else; otherwise the waiter's acknowledgement time
            // decides between "seen" and "new".
            var qrState = line.Estado == "ENTREGADO"
                ? "Entregado"
                : line.MeseroEnteradoEn.HasValue
                    ? "Visto por el mesero · pendiente de entrega"
                    : "Nuevo · pendiente de enterado";

            builder.OpenElement(38, "small");
            builder.AddAttribute(39, "class", "qr-attention-label");
            builder.AddContent(40, "QR · ");
            builder.AddContent(41, qrState);
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(line.PromocionAplicada))
        {
            builder.OpenElement(42, "small");
            builder.AddAttribute(43, "class", "order-courtesy-badge");
            builder.AddContent(44, "Promoción: ");
            builder.AddContent(45, line.PromocionAplicada);
            builder.CloseElement();
        }

        // The courtesy badge shows the courtesy quantity against the full line quantity, for
        // example "Cortesía: 1 de 3".
        if (CantidadCortesia(line) > decimal.Zero)
        {
            builder.OpenElement(46, "small");
            builder.AddAttribute(47, "class", "order-courtesy-badge");
            builder.AddContent(48, "Cortesía: ");
            builder.AddContent(49, CantidadCortesia(line).ToString("0.####"));
            builder.AddContent(50, " de ");
            builder.AddContent(51, line.Cantidad.ToString("0.####"));
            builder.CloseElement();
        }

        builder.CloseElement();

        builder.OpenElement(52, "b");
        builder.AddAttribute(53, "class", "order-product-amount");
        builder.AddContent(54, "$");
        // The amount shown is the line amount after the rounding adjustment, not quantity times
        // unit price.
        builder.AddContent(55, Money(ImporteAjustadoPorRedondeo(line)));
        builder.CloseElement();

        if (MovilRestaurante)
        {
            builder.OpenElement(56, "button");
            builder.AddAttribute(57, "type", "button");
            builder.AddAttribute(58, "class", "mobile-line-menu");
            builder.AddAttribute(59, "aria-label", "Opciones de " + line.Producto);
            // Membership in movilAccionesLinea drives both aria-expanded here and the open class
            // on the actions container.
            builder.AddAttribute(60, "aria-expanded", movilAccionesLinea.Contains(line.Id));
            builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                AlternarAccionesLinea(line.Id);
            }));
            builder.OpenComponent<IconoRestauranteMovil>(62);
            builder.AddComponentParameter(63, "Nombre", "mas");
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", "check-line-actions " + (movilAccionesLinea.Contains(line.Id) ? "mobile-actions-open" : ""));

        // Moving a line between diners is offered only with per-diner ordering, a table order, a
        // line not yet sent, and no local mode.
        if (pedidosPorComensal &&
            selectedOrder!.MesaId.HasValue &&
            line.Estado == "PENDIENTE" &&
            !Api.RestauranteEnModoLocal)
        {
            builder.OpenElement(66, "select");
            builder.AddAttribute(67, "aria-label", "Mover producto a otro comensal");
            // The cast keeps a null diner number as a null attribute value, which matches the
            // empty "Compartir" option.
            builder.AddAttribute(68, "value", (object?)line.NumeroComensal);
            builder.AddAttribute(69, "disabled", busy);
            builder.AddAttribute(70, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => MoverComensal(line.Id, e.Value?.ToString())));
            builder.OpenElement(71, "option");
            builder.AddAttribute(72, "value");
            builder.AddContent(73, "Compartir");
            builder.CloseElement();

            // One option per cover, numbered from 1; an order with zero covers offers only
            // "Compartir".
            for (var person = 1; person <= selectedOrder.Cubiertos; person++)
            {
                builder.OpenElement(74, "option");
                builder.AddAttribute(75, "value", person);
                builder.AddContent(76, "Persona ");
                builder.AddContent(77, person);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // Manual printing appears only when kitchen tracking is off, the line has a kitchen zone,
        // and the line has left PENDIENTE.
        if (!seguimientoCocina &&
            line.ZonaCocinaId.HasValue &&
            line.Estado != "PENDIENTE")
        {
            builder.OpenElement(78, "button");
            builder.AddAttribute(79, "type", "button");
            builder.AddAttribute(80, "class", "soft-button");
            // A print already in flight disables the button; a failed pending print changes the
            // label to a retry.
            builder.AddAttribute(81, "disabled", busy || printInFlight.Contains(line.Id));
            builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => ImprimirSinSeguimiento(line)));
            builder.AddContent(83, printPending.Contains(line.Id) ? "Reintentar impresión" : "Imprimir comanda");
            builder.CloseElement();
        }

        builder.OpenElement(84, "button");
        builder.AddAttribute(85, "type", "button");
        builder.AddAttribute(86, "class", "soft-button");
        // Courtesy is blocked for lines with a zero or negative unit price and in local mode.
        builder.AddAttribute(87, "disabled", busy || line.PrecioUnitario <= decimal.Zero || Api.RestauranteEnModoLocal);
        builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            AbrirCortesiaProducto(line);
        }));

        if (CantidadCortesia(line) > decimal.Zero)
        {
            builder.OpenComponent<IconoAccion>(89);
            builder.AddComponentParameter(90, "Accion", "editar");
            builder.CloseComponent();
        }

        // The label switches to editing once any courtesy quantity exists.
        builder.AddContent(91, CantidadCortesia(line) > decimal.Zero ? "Editar cortesía" : "Cortesía");
        builder.CloseElement();

        builder.OpenElement(92, "button");
        builder.AddAttribute(93, "type", "button");
        builder.AddAttribute(94, "class", "remove-order-item");
        builder.AddAttribute(95, "disabled", busy);
        builder.AddAttribute(96, "title", "Cancelar producto");
        builder.AddAttribute(97, "aria-label", "Cancelar " + line.Producto);
        builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            StartCancelItem(line);
        }));

        // The diner-grouped view uses an icon-only cancel button; the other views show a text
        // label.
        if (VistaAgrupadaComensales)
        {
            builder.OpenComponent<IconoRestauranteMovil>(99);
            builder.AddComponentParameter(100, "Nombre", "eliminar");
            builder.CloseComponent();
        }
        else
        {
            builder.AddMarkupContent(101, "<span>Cancelar</span>");
        }

        // These close the cancel button, the actions container and the line row; the cancel form
        // then renders after the row but inside the wrapper opened first.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The inline cancel form renders only under the line whose id matches cancelItemId.
        if (cancelItemId == line.Id)
        {
            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "class", "cancel-item-form");
            builder.OpenElement(104, "label");
            builder.AddContent(105, "Motivo de cancelación");
            builder.OpenElement(106, "textarea");
            builder.AddAttribute(107, "maxlength", "300");
            builder.AddAttribute(108, "minlength", "3");
            builder.AddAttribute(109, "rows", "2");
            builder.AddAttribute(110, "placeholder", "Ej. El cliente cambió su pedido");
            builder.AddAttribute(111, "required");
            builder.AddAttribute(112, "disabled", busy);
            builder.AddAttribute(113, "value", BindConverter.FormatValue(cancelReason));
            // Binding on input updates cancelReason with every keystroke, so the confirm button's
            // CancelReasonValid check re-evaluates as the user types.
            builder.AddAttribute(114, "oninput", EventCallback.Factory.CreateBinder(this, value =>
            {
                cancelReason = value;
            }, cancelReason));
            // This tells Blazor the element changes its own value, so the diff does not overwrite
            // what the user typed.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            // The shift code field is shown only for lines already past PENDIENTE.
            if (line.Estado != "PENDIENTE")
            {
                builder.OpenElement(115, "label");
                builder.AddContent(116, "Código del turno ");
                builder.AddMarkupContent(117, "<span class=\"muted\">(si la empresa lo solicita)</span>");
                builder.OpenElement(118, "input");
                builder.AddAttribute(119, "inputmode", "numeric");
                builder.AddAttribute(120, "maxlength", "6");
                builder.AddAttribute(121, "autocomplete", "one-time-code");
                builder.AddAttribute(122, "placeholder", "Código de autorización");
                builder.AddAttribute(123, "disabled", busy);
                builder.AddAttribute(124, "value", BindConverter.FormatValue(cancelShiftCode));
                // The shift code binds on change, so it is stored when the field commits rather
                // than on each keystroke.
                builder.AddAttribute(125, "onchange", EventCallback.Factory.CreateBinder(this, value =>
                {
                    cancelShiftCode = value;
                }, cancelShiftCode));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(126, "div");
            builder.OpenElement(127, "button");
            builder.AddAttribute(128, "type", "button");
            builder.AddAttribute(129, "class", "remove-order-item confirm-cancel");
            // Confirmation stays disabled until the reason passes CancelReasonValid.
            builder.AddAttribute(130, "disabled", busy || !CancelReasonValid);
            builder.AddAttribute(131, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => RemoveOrderItem(line)));
            builder.AddContent(132, "Confirmar cancelación");
            builder.CloseElement();
            builder.OpenElement(133, "button");
            builder.AddAttribute(134, "type", "button");
            builder.AddAttribute(135, "class", "soft-button");
            builder.AddAttribute(136, "disabled", busy);
            builder.AddAttribute(137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelItemEdit));
            builder.AddContent(138, "Volver");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // This closes the display:contents wrapper, so the header, row and form lay out as direct
        // children of the parent.
        builder.CloseElement();
    };

    private void ShowCoverDetail()
    {
        resumenGeneralComensales = false;
    }

    private void ShowCoverSummary()
    {
        resumenGeneralComensales = true;
    }

    private void SetMobileMoreSection(ElementReference value)
    {
        mobileMoreSection = value;
    }

    private void SetSplitDialog(ElementReference value)
    {
        splitDialog = value;
    }

    private void SetSplitPeople(int value)
    {
        // SplitPeopleChanged runs after the assignment so it sees the new count.
        splitPeople = value;
        SplitPeopleChanged();
    }

    private void ClearDraggedGroup()
    {
        draggedGroupId = null;
    }

    private void UsePercentDiscount()
    {
        CambiarTipoDescuento(true);
    }

    private void UseAmountDiscount()
    {
        CambiarTipoDescuento(false);
    }

    private void DecreaseDiscountDraft()
    {
        // The step is 5 in percent mode and 1 in amount mode, with a floor of zero: a 3% draft
        // minus 5 gives -2, clamped to 0.
        descuentoBorrador = Math.Max(decimal.Zero, descuentoBorrador - (descuentoPorcentaje ? 5m : decimal.One));
    }

    private void SetDiscountDraft(decimal value)
    {
        descuentoBorrador = value;
    }

    private void IncreaseDiscountDraft()
    {
        // The ceiling is 100 in percent mode or the order total in amount mode; with no order it
        // is zero. For a total of 12.5 and a draft of 12, one step gives 13, clamped to 12.5.
        var maximum = descuentoPorcentaje ? 100m : selectedOrder?.Total ?? decimal.Zero;
        descuentoBorrador = Math.Min(maximum, descuentoBorrador + (descuentoPorcentaje ? 5m : decimal.One));
    }

    private void SetDiscountDraft25()
    {
        // The presets assign fixed numbers whatever the mode; in amount mode 25 is an amount, not
        // a percentage.
        descuentoBorrador = 25m;
    }

    private void SetDiscountDraft50()
    {
        descuentoBorrador = 50m;
    }

    private void SetDiscountDraft75()
    {
        descuentoBorrador = 75m;
    }

    private void SetMaximumDiscountDraft()
    {
        // The maximum uses the same ceiling as IncreaseDiscountDraft.
        descuentoBorrador = descuentoPorcentaje ? 100m : selectedOrder?.Total ?? decimal.Zero;
    }

    private void SetAdjustmentReason(string value)
    {
        motivoBorrador = value;
    }

    private void SetAdjustmentShiftCode(string value)
    {
        codigoTurnoAjuste = value;
    }

    /// <summary>
    /// The flag passed to SolicitarAprobacionAjuste selects a discount (true) or a courtesy
    /// (false).
    /// </summary>
    private Task RequestDiscountApproval() => SolicitarAprobacionAjuste(true);

    private Task RequestCourtesyApproval() => SolicitarAprobacionAjuste(false);

    private void ClearAdjustmentError()
    {
        // Clearing the error hides the adjustment error message on the next render.
        errorAjuste = null;
    }
}
