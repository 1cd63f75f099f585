using System.Net.Http.Json;
using System.Timers;
using Microsoft.AspNetCore.Components;
using SelneVik.Contracts;
using SelneVik.Shared.Clients;
using SelneVik.Shared.Printing;
using Microsoft.JSInterop;

namespace SelneVik.Shared.Components;

public partial class RestauranteOperativo : ComponentBase, IDisposable
{
    /// <summary>Pestaña de cocina o entregas abierta en una tablet del restaurante.</summary>
    private bool TabletCocina => TabletRestaurante && tab is "COCINA" or "ENTREGAS";
    /// <summary>Pestaña de cocina o entregas abierta fuera de la tablet (pantalla KDS).</summary>
    private bool VistaKds => !TabletRestaurante && tab is "COCINA" or "ENTREGAS";

    /// <summary>Reintenta el grupo pendiente de una línea.</summary>
    private bool ReintentarGrupoCocina(Guid detalleId)
    {
        // A false result tells PrintKitchen that no pending group exists, so it prints a single
        // ticket instead. A true result means the group is handled, either started now or already
        // printing.
        if (!gruposCocinaPendientes.TryGetValue(detalleId, out var grupo)) return false;
        // Si un reintento del grupo sigue vivo, no inicia uno paralelo por otro botón.
        if (grupo.Lineas.Any(l => printInFlight.Contains(l.Id))) return true;
        // All lines of the group are marked in flight before the background task starts, so a
        // second click during the print sees them at once.
        foreach (var l in grupo.Lineas) printInFlight.Add(l.Id);
        // The zone set is only passed for grouped work with a zone. It is what makes the ticket
        // say "Para compartir".
        var zonas = grupo.Agrupada && grupo.Lineas[0].ZonaCocinaId is { } z ? new HashSet<Guid> { z } : null;
        _ = Task.Run(() => PrintKitchenBackground(grupo.Lineas, grupo.Cuenta, zonas));
        return true;
    }

    /// <summary>
    /// Lines from a diner's QR order print on their own ticket, one per portal order; the waiter's
    /// lines go under the account's service type.
    /// </summary>
    private static string JobAtencion(ComandaLineaDto linea, ComandaDto cuenta) =>
        linea.PedidoPortalId is { } pedido ? $"QR:{pedido}" : cuenta.TipoAtencion;

    private async Task PrintKitchenBackground(IReadOnlyList<ComandaLineaDto> pending, ComandaDto order, IReadOnlySet<Guid>? zonasAgrupadas = null)
    {
        // One ticket per zone, diner and JobAtencion. Example: two lines for zone A diner 1 and
        // one for zone A diner 2, all with the same job, give 2 tickets.
        var grupos = pending.GroupBy(l => (l.ZonaCocinaId, l.NumeroComensal, OperativeJob: JobAtencion(l, order)))
            .Select(g => g.ToList()).ToList();
        var impresos = 0;
        try
        {
            foreach (var grupo in grupos)
            {
                var primera = grupo[0];
                var zona = kitchenZones.FirstOrDefault(x => x.Id == primera.ZonaCocinaId)?.Nombre ?? "Cocina";
                // El ticket de cocina lleva el nombre real de la mesa (p. ej. "Barra 1"),
                // no el genérico "MESA", para saber siempre qué está preparando cocina.
                var lines = new List<LineaImpresionPos> { new(OrderLocation(order).ToUpperInvariant(), true, true), new("--------------------------------"), new(SelneVik.Contracts.NumeroComanda.Titulo(order.Id, order.NumeroDiario, order.NumeroLocal), true), new("Zona: " + zona) };
                lines.Add(new(DateTime.Now.ToString("dd/MM/yyyy HH:mm")));
                // The inserts follow the list build and run in this order. In test mode the result
                // is PRUEBA, Día de comanda, location, Persona. Without it, Día de comanda comes
                // right after the location.
                if (primera.NumeroComensal is { } persona) lines.Insert(1, new($"Persona {persona}", true));
                else if (zonasAgrupadas?.Contains(primera.ZonaCocinaId ?? Guid.Empty) == true && order.MesaId is not null)
                    lines.Insert(1, new("Para compartir", true, true));
                lines.Add(new("--------------------------------"));
                if (Api.Sesion?.ModoPrueba == true) lines.Insert(0, new("PRUEBA · Sin valor fiscal", true, true));
                if (order.FechaOperativa is not null) lines.Insert(1, new($"Día de comanda: {order.FechaOperativa:dd/MM/yyyy}"));
                foreach (var l in grupo)
                {
                    lines.Add(new($"{l.Cantidad:0.####} x {l.Producto}", true));
                    if (!string.IsNullOrWhiteSpace(l.Nota)) lines.Add(new("Nota: " + l.Nota));
                    await AgregarQrOrden(lines, order.SucursalId, order.Id, l.Id);
                }
                // After 5 seconds WaitAsync throws a TimeoutException, and the loop stops at this
                // ticket. The key is "COCINA:{zone}", or plain "COCINA" when the line has no zone.
                await Impresion.Imprimir(primera.ZonaCocinaId is { } z ? $"COCINA:{z}" : "COCINA", lines).WaitAsync(TimeSpan.FromSeconds(5));
                // Counts confirmed tickets so the failure notice can report partial progress.
                impresos++;
            }
            // No se limpia de inmediato: si el servidor tarda en responder, la línea volvería
            // a aparecer como pendiente. Los refrescos posteriores la retiran solos.
        }
        catch (Exception ex)
        {
            // Example: 3 groups with the second one failing gives "sí se envió 1 ticket de cocina;
            // había 3 pendientes".
            var avance = impresos == 0 ? "no se imprimió ningún ticket"
                : grupos.Count == 1 ? "sí se envió el ticket de cocina"
                : $"sí se {(impresos == 1 ? "envió 1 ticket" : $"enviaron {impresos} tickets")} de cocina; había {grupos.Count} pendientes";
            // La mesa ya quedó liberada: no secuestrar la pantalla con un avance irreversible.
            // El aviso discreto permite reintentar sin crear líneas nuevas.
            await InvokeAsync(() => { printErrorNotice = $"La comanda quedó guardada, pero {avance}. Pulsa «Reintentar». {ex.Message}"; StateHasChanged(); });
        }
        finally
        {
            // Runs on every outcome, through InvokeAsync because this is a background thread. Once
            // the ids leave printInFlight, «Reintentar» can start again.
            await InvokeAsync(() =>
            {
                foreach (var grupo in grupos) foreach (var l in grupo) printInFlight.Remove(l.Id);
                StateHasChanged();
            });
        }
    }

    // Precuenta de la mesa, con el desglose por persona cuando la cuenta está dividida.
    private async Task PrintAccount()
    {
        // Blocks re-entry while another operation or an account print is running.
        if (selectedOrder is null || busy || printingAccount) return;
        // The id is captured before any await, so the request is recorded for this account even if
        // the selection changes meanwhile.
        var cuentaImpresion = selectedOrder.Id;
        if (splitPanelOpen && splitMode == "CONSUMO" && !ConsumptionComplete)
        {
            SetError("Completa la asignación del consumo por persona antes de imprimir la cuenta dividida.");
            return;
        }
        // Con impresión nativa se imprime en segundo plano: la pantalla no se bloquea
        // mientras la impresora trabaja. Sin ella se usa la impresión del navegador.
        if (Impresion.EsNativa)
        {
            var a = selectedOrder;
            var lines = new List<LineaImpresionPos>();
            if (!string.IsNullOrWhiteSpace(perfilTicket?.LogotipoUrl)) lines.Add(new("", ImagenDataUri: perfilTicket.LogotipoUrl));
            if (!string.IsNullOrWhiteSpace(perfilTicket?.Nombre)) lines.Add(new(perfilTicket.Nombre, true, true));
            if (!string.IsNullOrWhiteSpace(perfilTicket?.Rfc)) lines.Add(new("RFC " + perfilTicket.Rfc, Centrada: true));
            if (!string.IsNullOrWhiteSpace(perfilTicket?.Direccion)) lines.Add(new(perfilTicket.Direccion, Centrada: true));
            if (!string.IsNullOrWhiteSpace(perfilTicket?.Telefono)) lines.Add(new("Tel. " + perfilTicket.Telefono, Centrada: true));
            // Inserted at index 0 after the header lines, so the test banner sits above the logo.
            if (Api.Sesion?.ModoPrueba == true) lines.Insert(0, new("PRUEBA · Sin valor fiscal", true, true));
            lines.Add(new("PRECUENTA", true, true));
            lines.Add(new(OrderLocation(a), true));
            lines.Add(new($"{DateTime.Now:dd/MM/yyyy HH:mm} · {a.Cubiertos} cubiertos"));
            lines.Add(new("--------------------------------"));
            // el mismo desglose que la pantalla "Dividir cuenta" (con grupos de IVA)
            lines.AddRange(AccountPrintLines());
            lines.Add(new(MensajeTicketRestaurante, Centrada: true));
            lines.Add(new("Precuenta. No es comprobante de pago.", Centrada: true));
            // PrintAccountBackground clears this flag on both success and failure.
            printingAccount = true;
            SetNotice("Enviando cuenta a la impresora…");
            await InvokeAsync(StateHasChanged);
            // The lines are built here on the UI thread, so the background task reads no component
            // state.
            _ = Task.Run(() => PrintAccountBackground(lines, cuentaImpresion));
            return;
        }
        printingAccount = true;
        await InvokeAsync(StateHasChanged);
        // Sin esto, algunos navegadores abren el diálogo antes de pintar el overlay
        // «Imprimiendo la cuenta…», y un diálogo modal no permite repintar la pantalla.
        await Task.Yield();
        try
        {
            await JS.InvokeVoidAsync("window.print");
            // Recorded only when window.print returns without throwing.
            precuentasSolicitadas.Add(cuentaImpresion);
        }
        finally
        {
            printingAccount = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    // Impresión de la cuenta en segundo plano: la mesa sigue usable mientras se imprime.
    private async Task PrintAccountBackground(IReadOnlyList<LineaImpresionPos> lines, Guid cuentaId)
    {
        try
        {
            // Same 5-second limit as kitchen tickets. A timeout lands in the catch.
            await Impresion.Imprimir("TICKET", lines).WaitAsync(TimeSpan.FromSeconds(5));
            await InvokeAsync(() =>
            {
                // The precuenta counts as requested only after the printer call succeeds.
                precuentasSolicitadas.Add(cuentaId);
                printingAccount = false;
                SetNotice("Cuenta enviada a la impresora configurada.");
                StateHasChanged();
            });
        }
        catch (Exception ex)
        {
            // No recurre a window.print: solo se muestra el aviso del fallo.
            await InvokeAsync(() =>
            {
                printingAccount = false;
                printErrorNotice = "No se pudo imprimir la cuenta. Verifica que la impresora esté encendida y conectada. " + ex.Message;
                StateHasChanged();
            });
        }
    }

    private IReadOnlyList<LineaImpresionPos> AccountPrintLines()
    {
        var lines = new List<LineaImpresionPos>();
        if (selectedOrder is null) return lines;
        // With a consumption split the items appear per person instead, so this itemized list is
        // skipped.
        if (!splitPanelOpen || splitMode != "CONSUMO")
        {
            // Sin división por consumo se listan los productos agrupados.
            foreach (var grupo in ConsumptionGroups())
            {
                lines.Add(new($"{grupo.Cantidad:0.####} x {grupo.Producto}"));
                var cortesia = grupo.Lineas.Sum(CantidadCortesia);
                if (cortesia > 0) lines.Add(new($"  Cortesía: {cortesia:0.####} unidades"));
                if (!string.IsNullOrWhiteSpace(grupo.Nota)) lines.Add(new("  " + grupo.Nota));
                lines.Add(new("  $" + Money(grupo.Lineas.Sum(ImporteAjustadoPorRedondeo))));
            }
            if (AjusteRedondeo != 0) lines.Add(new("Ajuste por redondeo: " + (AjusteRedondeo > 0 ? "+" : "-") + "$" + Money(Math.Abs(AjusteRedondeo))));
        }
        lines.AddRange(SplitAccountPrintLines());
        // One line per VAT rate, lowest first. A rate of 0.16 prints as "IVA 16%".
        foreach (var g in selectedOrder.Lineas.GroupBy(item => item.TasaIva).OrderBy(group => group.Key)) lines.Add(new($"IVA {g.Key * 100:0.##}%: ${Money(ImpuestoConsolidado(g.Key))}"));
        lines.Add(new("Total IVA: $" + Money(TotalImpuestoConsolidado)));
        lines.Add(new("--------------------------------"));
        lines.Add(new("TOTAL CUENTA: $" + Money(TotalRedondeado), true));
        lines.Add(new("Importes con IVA incluido.", Centrada: true));
        return lines;
    }

    private IReadOnlyList<LineaImpresionPos> SplitAccountPrintLines()
    {
        var lines = new List<LineaImpresionPos>();
        // Returns an empty list unless the split panel is open in IGUAL or CONSUMO mode.
        if (selectedOrder is null || !splitPanelOpen || splitMode is not ("IGUAL" or "CONSUMO")) return lines;
        lines.Add(new("--------------------------------"));
        lines.Add(new("DESGLOSE POR PERSONA", true, true));
        lines.Add(new(splitMode == "IGUAL" ? $"Partes iguales · {splitPeople} personas" : $"Por consumo · {splitPeople} personas", Centrada: true));
        for (var person = 0; person < splitPeople; person++)
        {
            lines.Add(new("--------------------------------"));
            lines.Add(new($"PERSONA {person + 1}", true));
            if (splitMode == "CONSUMO") foreach (var grupo in ConsumptionGroups())
            {
                // The allocation is indexed by person. Zero allocations are skipped, so each
                // person lists only their own items.
                var allocation = GroupAllocation(grupo)[person];
                if (allocation <= 0) continue;
                lines.Add(new($"{allocation:0.####} x {grupo.Producto}"));
                if (!string.IsNullOrWhiteSpace(grupo.Nota)) lines.Add(new("  " + grupo.Nota));
                lines.Add(new("  $" + Money(grupo.Lineas.Sum(item => ConsumptionLineShare(item, person)))));
            }
            var total = splitMode == "IGUAL" ? EqualShare(person) : ConsumptionShare(person);
            lines.Add(new($"Total persona {person + 1}: ${Money(total)}", true));
        }
        lines.Add(new("--------------------------------"));
        return lines;
    }

    private async Task PrintKitchen(CocinaLineaDto ticket)
    {
        // Si ya hay un grupo pendiente para esta línea, se reimprime ese grupo
        // (no un ticket suelto con los mismos datos).
        if (ReintentarGrupoCocina(ticket.DetalleId)) return;
        // Add returns false when the line is already printing, so a repeated click does nothing.
        if (!printInFlight.Add(ticket.DetalleId)) return;
        try
        {
            await Run(async () =>
            {
                var lines = new List<LineaImpresionPos> { new((ticket.Mesa ?? "Para llevar").ToUpperInvariant(), true, true), new("--------------------------------"), new(SelneVik.Contracts.NumeroComanda.Titulo(ticket.ComandaId, ticket.NumeroDiario, ticket.NumeroLocal), true), new("Zona: " + ticket.ZonaCocina) };
                lines.Add(new(ticket.EnviadoEn.ToLocalTime().ToString("dd/MM/yyyy HH:mm")));
                lines.Add(new("--------------------------------"));
                lines.Add(new($"{ticket.Cantidad:0.##} x {ticket.Producto}", true));
                if (Api.Sesion?.ModoPrueba == true) lines.Insert(0, new("PRUEBA · Sin valor fiscal", true, true));
                if (ticket.NumeroComensal is { } persona) lines.Insert(1, new($"Persona {persona}", true));
                if (!string.IsNullOrWhiteSpace(ticket.Nota)) lines.Add(new("Nota: " + ticket.Nota));
                if (ticket.FechaOperativa is not null) lines.Insert(1, new($"Día de comanda: {ticket.FechaOperativa:dd/MM/yyyy}"));
                // Assumes branchId is set while kitchen tickets are shown.
                await AgregarQrOrden(lines, branchId!.Value, ticket.ComandaId, ticket.DetalleId);
                await Impresion.Imprimir(ticket.ZonaCocinaId is { } z ? $"COCINA:{z}" : "COCINA", lines).WaitAsync(TimeSpan.FromSeconds(5));
                // Solo se quita de pendiente cuando la impresora confirma.
                printPending.Remove(ticket.DetalleId);
                SetNotice("Comanda enviada a la impresora de " + ticket.ZonaCocina + ".");
            });
        }
        finally
        {
            // In-flight is cleared even on failure. printPending is only cleared on printer
            // confirmation, so the line stays retryable.
            printInFlight.Remove(ticket.DetalleId);
            await InvokeAsync(StateHasChanged);
        }
    }

    private Task RetryKitchenPrint(CocinaLineaDto ticket)
    {
        // Goes through PrintKitchen, so an existing pending group is reprinted as a group first.
        return PrintKitchen(ticket);
    }

    // KDS: marca la línea como lista y, si era la última de la cuenta, avisa que está lista para entregar.
    private async Task MarcarListoKds(CocinaLineaDto linea, ComandaKds comanda)
    {
        // Counted before MarkReady. A count of 1 means this line is the order's only one in the
        // kitchen list.
        var ultimo = kitchen.Count(l => l.ComandaId == comanda.ComandaId) == 1;
        await MarkReady(linea);
        // The notice is shown only if MarkReady left no error.
        if (ultimo && error is null)
        {
            kdsAvisoError = false;
            kdsAviso = $"{comanda.Cuenta} · {comanda.Numero}: lista para entregar.";
        }
    }
}
