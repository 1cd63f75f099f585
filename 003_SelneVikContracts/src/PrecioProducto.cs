/*
 * Converts between tax-inclusive and tax-exclusive prices using a fractional VAT rate, after
 * shared validation rejects negative prices and rates outside 0 to 1.
 */
using System;

namespace SelneVik.Contracts;

public static class PrecioProducto
{
    public static decimal SinIva(decimal precioFinal, decimal tasaIva)
    {
        Validar(precioFinal, tasaIva);

        // Rounding the final price to cents before dividing means 116.005 at rate 0.16 becomes
        // 116.01, and 116.01 / 1.16 then rounds to 100.0086.
        var precioFinalFiscal = decimal.Round(precioFinal, 2, MidpointRounding.AwayFromZero);
        return decimal.Round(precioFinalFiscal / (1 + tasaIva), 4, MidpointRounding.AwayFromZero);
    }

    public static decimal ConIva(decimal precioBase, decimal tasaIva)
    {
        Validar(precioBase, tasaIva);

        return decimal.Round(precioBase * (1 + tasaIva), 2, MidpointRounding.AwayFromZero);
    }

    private static void Validar(decimal precio, decimal tasa)
    {
        if (precio < 0)
            throw new ArgumentOutOfRangeException(nameof(precio));

        // A rate of 16 throws here, so 16% must be passed as 0.16.
        if (tasa < 0 || tasa > 1)
            throw new ArgumentOutOfRangeException(nameof(tasa));
    }
}
