/*
 * Ticket line record that tracks returned quantities and works out how many units are still
 * returnable and the refund for a return.
 */
namespace SelneVik.Shared.Dto;

public sealed record TicketLineaConId(
    Guid DetalleId,
    string Producto,
    decimal Cantidad,
    decimal PrecioUnitario,
    decimal Importe,
    decimal CantidadDevuelta = 0m,
    decimal ImporteDevuelto = 0m,
    decimal Descuento = 0m,
    decimal TasaIva = 0m)
{
    /// <summary>
    /// Clamped at zero, so an over-returned line reports 0 rather than a negative amount.
    /// </summary>
    public decimal Disponible => Math.Max(0, Cantidad - CantidadDevuelta);

    public decimal Reembolso(decimal cantidad)
    {
        if (cantidad <= 0 || Cantidad <= 0) return 0m;
        decimal restante = Importe - ImporteDevuelto;
        // A full return of what remains refunds exactly the unrefunded amount, which avoids
        // rounding leftovers.
        if (cantidad == Disponible) return restante;
        // Prorates the discount, then applies tax and caps the result at what is left. For
        // example, Cantidad 4, price 10, Descuento 4, TasaIva 0.16, returning 1: (10 − 1) × 1.16 =
        // 10.44.
        return Math.Min(
            restante,
            Math.Round(
                (PrecioUnitario * cantidad
                    - Math.Min(Descuento * cantidad / Cantidad, PrecioUnitario * cantidad))
                    * (1 + TasaIva),
                2));
    }
}
