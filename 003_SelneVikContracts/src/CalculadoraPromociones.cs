/*
 * Computes promotion discounts for an order and spreads them over its rows. Calcular merges lines
 * per product, keeps the promotions valid for the local date, weekday, time and branch, and
 * applies them from the highest priority down. Each promotion consumes units from a shared
 * per-product stock, so later promotions see only what is left. The result is one accumulated
 * pre-tax discount per product, tagged with promotion names, which Repartir can split across that
 * product's rows.
 */
namespace SelneVik.Contracts;

public static class CalculadoraPromociones
{
    /// <summary>
    /// Returns one share per input row, in the same order; rows with a non-positive amount and
    /// products without a positive discount keep 0.
    /// </summary>
    public static decimal[] Repartir(IReadOnlyList<(Guid productoId, decimal importe)> filas, IReadOnlyDictionary<Guid, DescuentoPromocion> descuentos)
    {
        var salida = new decimal[filas.Count];
        foreach (var g in filas.Select((fila, indice) => (fila, indice)).Where(x => x.fila.importe > 0).GroupBy(x => x.fila.productoId))
        {
            if (!descuentos.TryGetValue(g.Key, out var d) || d.Descuento <= 0) continue;
            var grupo = g.ToList();
            decimal total = grupo.Sum(x => x.fila.importe), repartido = 0;
            for (var i = 0; i < grupo.Count; i++)
            {
                // Each row but the last gets its rounded proportional share and the last takes the
                // remainder: a discount of 10 over rows of 30 and 70 gives 3.00 and 7.00.
                var cuota = i == grupo.Count - 1 ? d.Descuento - repartido : Math.Round(d.Descuento * grupo[i].fila.importe / total, 2);
                // Clamping keeps each share between zero and its row amount, so after clamping the
                // shares may not add up to the discount.
                cuota = Math.Max(0, Math.Min(cuota, grupo[i].fila.importe));
                salida[grupo[i].indice] = cuota;
                repartido += cuota;
            }
        }
        return salida;
    }
    /// <summary>
    /// Pre-tax discount that brings a VAT-inclusive total down to the target price: base 100, total
    /// 116 and target 87 give 100 × (1 − 87/116) = 25. Zero when the target is not below the total.
    /// </summary>
    private static decimal DescuentoParaPrecioFinal(decimal baseSinIva, decimal totalConIva, decimal precioFinalConIva) =>
        totalConIva <= 0 || precioFinalConIva >= totalConIva ? 0 : Math.Round(baseSinIva * (1 - Math.Max(0, precioFinalConIva) / totalConIva), 2);

    public static Dictionary<Guid, DescuentoPromocion> Calcular(IReadOnlyCollection<LineaCalculoPromo> lineas, IReadOnlyCollection<PromocionDto> promociones, DateTime fechaHoraLocal, Guid sucursalId)
    {
        var resultado = new Dictionary<Guid, DescuentoPromocion>();
        // Repeated products become one line with the summed quantity and a quantity-weighted price
        // rounded to four decimals; a zero summed quantity keeps the first price.
        lineas = lineas.GroupBy(x => x.ProductoId).Select(g => g.Count() == 1 ? g.First() : new LineaCalculoPromo(
            g.Key,
            g.Sum(x => x.Cantidad),
            g.Sum(x => x.Cantidad) == 0 ? g.First().Precio : Math.Round(g.Sum(x => x.Cantidad * x.Precio) / g.Sum(x => x.Cantidad), 4),
            g.First().TasaIva)).ToList();
        // Remaining units per product, shared by every promotion below; each applied promotion
        // subtracts the units it uses.
        var disponibles = lineas.ToDictionary(x => x.ProductoId, x => x.Cantidad);
        var fecha = DateOnly.FromDateTime(fechaHoraLocal);
        // DayOfWeek numbers Sunday as 0, so Sunday maps to mask bit 1 and Saturday to bit 64.
        var bitDia = 1 << (int)fechaHoraLocal.DayOfWeek;
        var hora = new TimeOnly(fechaHoraLocal.Hour, fechaHoraLocal.Minute);
        var activas = promociones.Where(x => x.Activa && x.Desde <= fecha && x.Hasta >= fecha && (x.DiasSemanaMask & bitDia) != 0 && EnRango(x, hora) && (x.SucursalId is null || x.SucursalId == sucursalId)).OrderByDescending(x => x.Prioridad).ThenBy(x => x.Id);
        foreach (var p in activas)
        {
            var reglas = p.Productos.Where(x => x.ProductoId != Guid.Empty && x.Cantidad > 0).ToList();
            // Ill-shaped promotions are skipped: RANGO and VOLUMEN need exactly one rule and COMBO
            // at least two. VOLUMEN, COMBO and other types share the bundle branch at the end.
            if (reglas.Count == 0 || (p.Tipo == "VOLUMEN" && reglas.Count != 1) || (p.Tipo == "RANGO" && reglas.Count != 1) || (p.Tipo == "COMBO" && reglas.Count < 2)) continue;
            if (p.Tipo == "GRUPO_PRECIO_FIJO")
            {
                // CantidadMaxima is the group size, a whole number from 2 to 100000, and Valor is
                // the VAT-inclusive price of a whole group.
                if (p.CantidadMaxima is { } n1 && n1 >= 2 && n1 <= 100000 && n1 == decimal.Truncate(n1) && p.Valor >= 0)
                {
                    // Products with at least one whole unit left are expanded into units, most
                    // expensive first, and cut into groups of that size.
                    foreach (var bloque in reglas.Select(x => x.ProductoId).Distinct().Where(id => disponibles.GetValueOrDefault(id) >= 1)
                        .SelectMany(id => Enumerable.Repeat(lineas.Single(l => l.ProductoId == id), (int)decimal.Floor(disponibles[id])))
                        .OrderByDescending(x => x.Precio).ThenBy(x => x.ProductoId).Chunk((int)n1))
                    {
                        if (bloque.Length < n1) break;
                        var totalBase = bloque.Sum(x => x.Precio);
                        var descuento = DescuentoParaPrecioFinal(totalBase, bloque.Sum(x => x.Precio * (1 + x.TasaIva)), p.Valor);
                        if (descuento <= 0) break;
                        decimal acum = 0, aplicado = 0;
                        foreach (var item in bloque)
                        {
                            acum += item.Precio;
                            // This unit's part is the rounded cumulative share minus the previous
                            // one, so the parts add up exactly to the group discount.
                            var cuota = Math.Round(descuento * acum / totalBase, 2);
                            var actual = resultado.GetValueOrDefault(item.ProductoId);
                            var nombre = actual?.Nombre ?? p.Nombre;
                            if (actual is not null && !nombre.Split(", ").Contains(p.Nombre)) nombre += ", " + p.Nombre;
                            resultado[item.ProductoId] = new((actual?.Descuento ?? 0) + cuota - aplicado, nombre);
                            aplicado = cuota;
                            disponibles[item.ProductoId]--;
                        }
                    }
                }
            }
            else if (p.Tipo == "GRUPO_3X2")
            {
                // Sorting cheapest first makes the free units the cheapest ones.
                var unidades = reglas.DistinctBy(x => x.ProductoId).Where(x => disponibles.GetValueOrDefault(x.ProductoId) > 0).SelectMany(x => Enumerable.Repeat((x.ProductoId, lineas.Single(l => l.ProductoId == x.ProductoId).Precio), (int)decimal.Floor(disponibles.GetValueOrDefault(x.ProductoId)))).OrderBy(x => x.Precio).ToList();
                // Without CantidadMaxima this is a plain 3-for-2; otherwise buy CantidadMaxima and
                // pay Valor.
                var llevar = p.CantidadMaxima ?? 3m;
                var pagar = p.CantidadMaxima.HasValue ? p.Valor : 2m;
                if (llevar >= 2 && pagar >= 1 && pagar < llevar && llevar == decimal.Truncate(llevar) && pagar == decimal.Truncate(pagar))
                {
                    // Holds the number of complete groups: 7 units at 3-for-2 give 2 groups, so
                    // the 2 cheapest units become free.
                    var totalBase = decimal.Floor(unidades.Count / llevar);
                    if (totalBase > 0)
                    {
                        foreach (var x in unidades.Take((int)(totalBase * (llevar - pagar))).GroupBy(x => x.ProductoId).ToDictionary(x => x.Key, x => x.Sum(v => v.Precio)))
                        {
                            var actual = resultado.GetValueOrDefault(x.Key);
                            resultado[x.Key] = new((actual?.Descuento ?? 0) + Math.Round(x.Value, 2), string.IsNullOrWhiteSpace(actual?.Nombre) ? p.Nombre : actual.Nombre + ", " + p.Nombre);
                        }
                        // The stock of every rule product is zeroed, including units left outside
                        // a complete group.
                        foreach (var r in reglas) disponibles[r.ProductoId] = 0;
                    }
                }
            }
            else if (p.Tipo == "RANGO")
            {
                var r = reglas[0];
                var disponible = disponibles.GetValueOrDefault(r.ProductoId);
                // Applies only when the available quantity lies within the rule's range, and then
                // covers every available unit.
                if (disponible >= r.Cantidad && (p.CantidadMaxima is null || disponible <= p.CantidadMaxima))
                {
                    var l = lineas.Single(x => x.ProductoId == r.ProductoId);
                    var totalBase = l.Precio * disponible;
                    // The percentage is clamped to 0–100; otherwise Valor is the VAT-inclusive
                    // price per unit.
                    var descuento = p.Modalidad == "PORCENTAJE" ? Math.Round(totalBase * Math.Clamp(p.Valor, 0, 100) / 100, 2) : DescuentoParaPrecioFinal(totalBase, totalBase * (1 + l.TasaIva), p.Valor * disponible);
                    if (descuento > 0) { var actual = resultado.GetValueOrDefault(r.ProductoId); resultado[r.ProductoId] = new((actual?.Descuento ?? 0) + descuento, string.IsNullOrWhiteSpace(actual?.Nombre) ? p.Nombre : actual.Nombre + ", " + p.Nombre); disponibles[r.ProductoId] = 0; }
                }
            }
            else
            {
                // Number of complete bundles the remaining stock allows: rules needing 2 of A and
                // 1 of B, with 5 A and 3 B left, give min(2, 3) = 2.
                var bundles = reglas.Min(r => (int)decimal.Floor(disponibles.GetValueOrDefault(r.ProductoId) / r.Cantidad)); if (bundles <= 0) continue;
                var componentes = reglas.Select(r => (producto: r.ProductoId, cantidadTotal: r.Cantidad * bundles, totalBase: lineas.Single(l => l.ProductoId == r.ProductoId).Precio * r.Cantidad * bundles, totalConIva: lineas.Single(l => l.ProductoId == r.ProductoId).Precio * (1 + lineas.Single(l => l.ProductoId == r.ProductoId).TasaIva) * r.Cantidad * bundles)).ToList();
                var totalBase = componentes.Sum(x => x.totalBase);
                var descuento = p.Modalidad == "PORCENTAJE" ? Math.Round(totalBase * Math.Clamp(p.Valor, 0, 100) / 100, 2) : DescuentoParaPrecioFinal(totalBase, componentes.Sum(x => x.totalConIva), p.Valor * bundles);
                if (descuento <= 0) continue;
                decimal repartido = 0;
                for (var i = 0; i < componentes.Count; i++)
                {
                    // The split is proportional to each component's base, with the remainder going
                    // to the last component.
                    var c = componentes[i]; var cuota = i == componentes.Count - 1 ? descuento - repartido : Math.Round(descuento * c.totalBase / totalBase, 2); repartido += cuota;
                    var x = resultado.GetValueOrDefault(c.producto);
                    resultado[c.producto] = new((x?.Descuento ?? 0) + cuota, string.IsNullOrWhiteSpace(x?.Nombre) ? p.Nombre : x.Nombre + ", " + p.Nombre);
                    disponibles[c.producto] -= c.cantidadTotal;
                }
            }
        }
        return resultado;
    }
    /// <summary>
    /// Bounds are inclusive; when the start is after the end the window crosses midnight, so
    /// 22:00–02:00 accepts 23:30 and 01:00 but not 12:00.
    /// </summary>
    internal static bool EnRango(PromocionDto x, TimeOnly h) => x.HoraInicio <= x.HoraFin ? x.HoraInicio <= h && h <= x.HoraFin : h >= x.HoraInicio || h <= x.HoraFin;
}
