/*
 * Recomputes an offline point-of-sale sale from a local catalog snapshot, checks its lines and
 * payments, and returns subtotal, discount, tax and total. Calcular first merges repeated lines of
 * comanda sales. It then prices the non-courtesy lines, asks CalculadoraPromociones for discounts
 * at the branch's local time, and spreads those discounts back over the lines. Amounts are rounded
 * to cents per line before they are summed. The result is then checked against the payments plus
 * tip, or against a confirmed credit total. Every rejection is an InvalidOperationException.
 */
using System.Text.Json;

namespace SelneVik.Contracts.Offline;

public static class CalculoLocal
{
    public static (decimal Subtotal, decimal Descuento, decimal Impuesto, decimal Total) Calcular(
        PosSnapshot snapshot,
        VentaLocal venta)
    {
        // Lines must belong to this snapshot and number 1 to 500. Outside a comanda, each product
        // may appear only once; comanda sales may repeat products because they are merged next.
        if (venta.Id == Guid.Empty || venta.SnapshotId != snapshot.Id || venta.Items.Count is < 1 or > 500
            || venta.ComandaId is null && venta.Items.Select(x => x.ProductoId).Distinct().Count() != venta.Items.Count)
        {
            throw new InvalidOperationException("La venta local no es válida.");
        }

        var items = UnirRenglonesRepetidos(snapshot, venta);
        // A sale with no payment list gets one synthesized payment from Forma, using Recibido as
        // both the amount and the amount received.
        var ventaAnterior = venta.Pagos.Count == 0;
        var pagos = ventaAnterior
            ? new List<PagoLocal> { new() { Forma = venta.Forma, Monto = venta.Recibido, MontoRecibido = venta.Recibido } }
            : venta.Pagos;
        var esCredito = pagos.Count == 1 && pagos[0].Forma == "CREDITO";
        // Allowed are 1 to 3 payments. Credit must be the only payment, with zero amounts, and
        // non-cash payments must receive exactly their amount. Explicit non-credit payments need a
        // positive cents-precision amount up to one billion, with at least that much received.
        if (pagos.Count is < 1 or > 3 || pagos.Any(p =>
                p.Forma is not ("EFECTIVO" or "TARJETA" or "TRANSFERENCIA" or "CREDITO")
                || p.Forma == "CREDITO" && (pagos.Count != 1 || p.Monto != 0m || p.MontoRecibido != 0m)
                || !ventaAnterior && !esCredito
                    && (p.Monto <= 0m || p.Monto > 1_000_000_000m || Math.Round(p.Monto, 2) != p.Monto
                        || p.MontoRecibido < p.Monto)
                || p.MontoRecibido > 1_000_000_000m || Math.Round(p.MontoRecibido, 2) != p.MontoRecibido
                || p.Forma != "EFECTIVO" && p.MontoRecibido != p.Monto))
        {
            throw new InvalidOperationException("Desglosa pagos válidos en efectivo, tarjeta o transferencia.");
        }
        // Courtesy lines are left out of promotion evaluation, and an explicit unit price
        // overrides the catalog price.
        var linesPromo = items
            .Where(x => !x.Cortesia)
            .Select(item =>
            {
                var producto = snapshot.Productos.SingleOrDefault(x => x.Id == item.ProductoId)
                    ?? throw new InvalidOperationException("Producto no disponible en el catálogo local.");
                return new LineaCalculoPromo(item.ProductoId, item.Cantidad, item.PrecioUnitario ?? producto.Precio, producto.TasaIva);
            }).ToList();
        var descuentos = CalcularDescuentos(snapshot, linesPromo, venta.Fecha);
        var repartos = RepartirPromociones(snapshot, items, descuentos);
        decimal subtotal = 0, descuento = 0, impuesto = 0;
        // Zip pairs lines with promotion shares by position; if the lengths differ, the extra
        // entries are dropped.
        foreach (var (item, descuentoPromocion) in items.Zip(repartos))
        {
            var producto = snapshot.Productos.SingleOrDefault(x => x.Id == item.ProductoId)
                ?? throw new InvalidOperationException("Producto no disponible en el catálogo local.");
            if (item.Cantidad <= 0 || item.Cantidad > 1_000_000 || decimal.Round(item.Cantidad, 4) != item.Cantidad ||
                producto.Precio < 0 || producto.TasaIva < 0)
            {
                throw new InvalidOperationException("Cantidad o precio inválidos.");
            }

            var importe = (item.PrecioUnitario ?? producto.Precio) * item.Cantidad;
            // Manual plus promotional discount may not exceed the line amount; for example, price
            // 10 × quantity 3 allows at most 30 combined.
            if (item.Descuento < 0 || item.Descuento + descuentoPromocion > importe)
            {
                throw new InvalidOperationException("El descuento de la cuenta excede el importe disponible.");
            }

            var desc = Math.Min(item.Descuento + descuentoPromocion, importe);
            var baseIva = importe - desc;
            // Each part is rounded per line with banker's rounding, so two taxes of 0.015 become
            // 0.02 each and sum to 0.04, where rounding the sum would give 0.03.
            subtotal += Math.Round(importe, 2);
            descuento += Math.Round(desc, 2);
            impuesto += Math.Round(baseIva * producto.TasaIva, 2);
        }

        var total = Math.Round(subtotal - descuento + impuesto, 2);
        // A negative tip counts as zero; a total of 100.00 with a tip of 10 must collect 110.00.
        var totalCobrar = Math.Round(total + Math.Max(0, venta.Propina), 2, MidpointRounding.AwayFromZero);
        var montoPagos = Math.Round(pagos.Sum(p => p.Monto), 2, MidpointRounding.AwayFromZero);
        var pagado = Math.Abs(Math.Round(totalCobrar - montoPagos, 2, MidpointRounding.AwayFromZero))
            <= 0.01m;
        // Without a payment list, the amount received must cover the amount due, and a non-cash
        // payment must match it within a cent. Explicit payments must sum to within 0.01 of it.
        // Credit skips this check.
        if (!esCredito && (ventaAnterior
            ? pagos[0].MontoRecibido < totalCobrar
                || pagos[0].Forma != "EFECTIVO" && Math.Abs(pagos[0].MontoRecibido - totalCobrar) > 0.01m
            : !pagado))
        {
            throw new InvalidOperationException("La suma de los pagos debe coincidir con el total más la propina.");
        }

        // Credit sales instead need a confirmed total that matches the computed total, without the
        // tip, within one cent.
        if (esCredito && (venta.TotalCreditoConfirmado is not { } totalCredito
            || Math.Abs(Math.Round(totalCredito - total, 2, MidpointRounding.AwayFromZero)) > 0.01m))
        {
            throw new InvalidOperationException("El total de la venta a crédito cambió. Revisa la cuenta antes de guardarla.");
        }
        return (subtotal, descuento, impuesto, total);
    }

    public static List<LineaLocal> UnirRenglonesRepetidos(
        PosSnapshot snapshot,
        VentaLocal venta)
    {
        // The original list is returned untouched when the sale is not a comanda or has no
        // repeated products.
        if (venta.ComandaId is null || venta.Items.Select(x => x.ProductoId).Distinct().Count() == venta.Items.Count)
        {
            return venta.Items;
        }

        decimal Precio(LineaLocal x) => x.PrecioUnitario
            ?? (snapshot.Productos.FirstOrDefault(p => p.Id == x.ProductoId)
                ?? throw new InvalidOperationException("Producto no disponible en el catálogo local.")).Precio;

        // Lines are grouped by product and effective price, so one product at two prices stays as
        // two lines. Merged lines sum quantity and discount, become courtesy if any member is,
        // keep the first non-blank reason, and keep modifiers only when all members agree.
        return venta.Items
            .GroupBy(x => (x.ProductoId, Precio(x)))
            .Select(g => g.Count() == 1
                ? g.First()
                : new LineaLocal
                {
                    ProductoId = g.Key.ProductoId,
                    Cantidad = g.Sum(x => x.Cantidad),
                    PrecioUnitario = g.Key.Item2,
                    Descuento = g.Sum(x => x.Descuento),
                    Cortesia = g.Any(x => x.Cortesia),
                    MotivoAjuste = g.Select(x => x.MotivoAjuste).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)),
                    ModificadoresJson = g.Select(x => x.ModificadoresJson).Distinct().Count() == 1
                        ? g.First().ModificadoresJson
                        : null
                })
            .ToList();
    }

    public static decimal[] RepartirPromociones(
        PosSnapshot snapshot,
        IReadOnlyList<LineaLocal> items,
        IReadOnlyDictionary<Guid, DescuentoPromocion> descuentos)
    {
        return CalculadoraPromociones.Repartir(items.Select(i =>
        {
            var producto = snapshot.Productos.FirstOrDefault(p => p.Id == i.ProductoId);
            // Courtesy lines weigh zero, and so does a product missing from the catalog that has
            // no explicit price.
            var amount = i.Cortesia ? 0 : Math.Round((i.PrecioUnitario ?? producto?.Precio ?? 0) * i.Cantidad, 2);
            return (i.ProductoId, amount);
        }).ToList(), descuentos);
    }

    public static Dictionary<Guid, DescuentoPromocion> CalcularDescuentos(
        PosSnapshot snapshot,
        IReadOnlyCollection<LineaCalculoPromo> lineas,
        DateTime fecha) =>
        CalculadoraPromociones.Calcular(lineas, snapshot.Promociones, ToLocal(fecha, snapshot.ZonaHoraria), snapshot.SucursalId);

    private static DateTime ToLocal(DateTime utc, string zone)
    {
        try
        {
            return TimeZoneInfo.ConvertTimeFromUtc(
                DateTime.SpecifyKind(utc, DateTimeKind.Utc),
                TimeZoneInfo.FindSystemTimeZoneById(zone));
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            // If the zone id is unknown or invalid, the machine's own time zone is used instead.
            return utc.ToLocalTime();
        }
    }
}
