/*
 * Groups order lines that share product, unit price, VAT rate and trimmed note, then splits a
 * group's quantity across tickets. Each line is filled in order against the requested per-ticket
 * amounts, oldest line first.
 */
using SelneVik.Contracts;

namespace SelneVik.Shared;

public sealed record GrupoConsumo(IReadOnlyList<ComandaLineaDto> Lineas)
{
    /// <summary>
    /// Id, Producto and Nota come from the first line, which is the earliest after Agrupar's
    /// ordering; an empty group throws here.
    /// </summary>
    public Guid Id => Lineas[0].Id;
    public string Producto => Lineas[0].Producto;
    public string? Nota => Lineas[0].Nota;
    public decimal Cantidad => Lineas.Sum(x => x.Cantidad);
}

public static class RepartoConsumo
{
    public static IReadOnlyList<GrupoConsumo> Agrupar(IEnumerable<ComandaLineaDto> lineas) =>
        lineas.GroupBy(x => (x.ProductoId, x.PrecioUnitario, x.TasaIva, Nota: x.Nota?.Trim() ?? ""))
              .Select(x => new GrupoConsumo(x.OrderBy(l => l.AgregadoEn).ThenBy(l => l.Id).ToArray()))
              .ToArray();

    public static Dictionary<Guid, decimal[]> Distribuir(GrupoConsumo grupo, IReadOnlyList<decimal> cantidades)
    {
        // Rejects negative amounts and totals above the group quantity; a total below it leaves
        // part of the lines unassigned.
        if (cantidades.Any(x => x < 0m) || cantidades.Sum() > grupo.Cantidad)
            throw new ArgumentException(
                "Las cantidades deben estar dentro del consumo disponible.", nameof(cantidades));
        var restantes = cantidades.ToArray();
        var salida = new Dictionary<Guid, decimal[]>();
        foreach (var linea in grupo.Lineas)
        {
            decimal sinAsignar = linea.Cantidad;
            var porTicket = new decimal[restantes.Length];
            // Example: lines of 2 and 3 with requested [4, 1]. The first line gets [2, 0], leaving
            // [2, 1]; the second gets [2, 1].
            for (int i = 0; i < restantes.Length; i++)
            {
                porTicket[i] = Math.Min(sinAsignar, restantes[i]);
                sinAsignar -= porTicket[i];
                restantes[i] -= porTicket[i];
            }
            salida.Add(linea.Id, porTicket);
        }
        return salida;
    }
}
