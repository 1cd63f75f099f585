/*
 * Checks and measures stock against a POS snapshot without a server. Requeridos expands order
 * items into the stock ids they consume, Stocks builds the available quantity per id, Validar
 * compares the two, and Disponible tells how much of one product can still be sold.
 */
namespace SelneVik.Contracts.Offline;

public static class InventarioLocal
{
    public static void Validar(PosSnapshot snapshot, IEnumerable<(Guid ProductoId, decimal Cantidad)> items)
    {
        var expediente = items.ToList();
        // Rejects zero, negatives and more than four decimals, so 1.23456 fails because it rounds
        // to 1.2346.
        if (expediente.Any(x => x.Cantidad <= 0 || decimal.Round(x.Cantidad, 4) != x.Cantidad))
            throw new InvalidOperationException("Indica cantidades positivas con hasta cuatro decimales.");

        var stocks = Stocks(snapshot);
        var faltantes = Requeridos(snapshot, expediente);
        // An id missing from stocks counts as zero, so any requirement for it fails.
        if (faltantes.Any(x => x.Value > stocks.GetValueOrDefault(x.Key)))
        {
            var error = new InvalidOperationException(
                "No hay existencias suficientes para los productos o ingredientes del pedido.");
            // The error carries a code in Data, which lets callers tell this case apart from other
            // failures.
            error.Data["Codigo"] = "INVENTARIO_INSUFICIENTE";
            throw error;
        }
    }

    public static Dictionary<Guid, decimal> Requeridos(
        PosSnapshot snapshot,
        IEnumerable<(Guid ProductoId, decimal Cantidad)> items)
    {
        var resultado = new Dictionary<Guid, decimal>();

        foreach (var item in items)
        {
            var producto = snapshot.Productos.FirstOrDefault(x => x.Id == item.ProductoId);
            // Products with no ingredient list, and ids not found in the snapshot, consume
            // themselves.
            if (producto?.Ingredientes is null)
            {
                resultado[item.ProductoId] = resultado.GetValueOrDefault(item.ProductoId)
                                             + item.Cantidad;
                continue;
            }

            if (producto.Ingredientes.Count == 0)
                throw new InvalidOperationException("La preparación no tiene ingredientes.");

            foreach (var ingrediente in producto.Ingredientes)
            {
                // Per-dish quantity times dishes, so 0.25 × 3 gives 0.75. It is rounded to 8
                // places and added to what earlier items already need of the same ingredient.
                var requerido = decimal.Round(
                    ingrediente.Cantidad * item.Cantidad,
                    8,
                    MidpointRounding.AwayFromZero);
                if (requerido <= 0)
                    throw new InvalidOperationException(
                        "Revisa la cantidad y la fórmula de la preparación.");

                resultado[ingrediente.ProductoId] = resultado
                    .GetValueOrDefault(ingrediente.ProductoId) + requerido;
            }
        }

        return resultado;
    }

    /// <summary>
    /// Simple products give their own Existencia and ingredient entries give theirs. When an id
    /// appears more than once the smallest value wins, so 10 and 8 for the same id give 8.
    /// </summary>
    public static Dictionary<Guid, decimal> Stocks(PosSnapshot snapshot)
        => snapshot.Productos
            .Where(x => x.Ingredientes is null)
            .Select(x => (x.Id, x.Existencia))
            .Concat(snapshot.Productos
                .Where(x => x.Ingredientes is not null)
                .SelectMany(x => x.Ingredientes!)
                .Select(x => (Id: x.ProductoId, x.Existencia)))
            .GroupBy(x => x.Id)
            .ToDictionary(x => x.Key, x => x.Min(y => y.Existencia));

    /// <summary>
    /// A caller may pass precomputed existencias to avoid rebuilding Stocks for each product.
    /// </summary>
    public static decimal Disponible(
        PosSnapshot snapshot,
        Guid productoId,
        IReadOnlyDictionary<Guid, decimal> consumido,
        IReadOnlyDictionary<Guid, decimal>? existencias = null)
    {
        var producto = snapshot.Productos.FirstOrDefault(x => x.Id == productoId);
        if (producto is null) return 0;

        var stocks = existencias ?? Stocks(snapshot);
        if (producto.Ingredientes is null)
        {
            return Math.Max(0, stocks.GetValueOrDefault(productoId)
                               - consumido.GetValueOrDefault(productoId));
        }

        if (producto.Ingredientes.Count == 0) return 0;
        // Dishes possible is the smallest remaining stock divided by per-dish need across
        // ingredients. Any ingredient with a need of zero or less drives the result to 0.
        var platillos = producto.Ingredientes.Min(x => x.Cantidad <= 0
            ? 0
            : (stocks.GetValueOrDefault(x.ProductoId)
               - consumido.GetValueOrDefault(x.ProductoId)) / x.Cantidad);
        // Clamped at zero and truncated to four decimals, so 1 / 0.3 gives 3.3333.
        var posibles = decimal.Floor(Math.Max(0, platillos) * 10000) / 10000;
        return posibles;
    }
}
