/*
 * Lays out a sale ticket as a list of fixed-width print lines: a header with company data, then
 * folio and date, item rows, totals and taxes, payments, an optional invoicing block, and a footer
 * with message, image and QR. Amounts are right-aligned by padding to the given character width,
 * which suits a monospace printer or the HTML renderer.
 */
using System.Globalization;
using SelneVik.Shared.Dto;

namespace SelneVik.Shared.Printing;

/// <summary>Convierte el DTO persistido del ticket en líneas imprimibles por independencia entre UI y hardware.</summary>
public static class FormateadorTicket
{
    public static IReadOnlyList<LineaImpresionPos> FormatearTicket(Ticket t, int width)
    {
        // The first entry carries the logo with empty text. The test banner is inserted at index 0
        // afterwards, so it ends up above the logo.
        var lineas = new List<LineaImpresionPos>
        {
            new("", false, false, ImagenDataUri: t.LogotipoUrl),
            new(t.Empresa, true, true), new("RFC " + t.RfcEmpresa, Centrada: true), new(t.Sucursal, Centrada: true)
        };
        if (t.ModoPrueba) lineas.Insert(0, new("PRUEBA · Sin valor fiscal", true, true));
        if (!string.IsNullOrWhiteSpace(t.DireccionEmpresa)) lineas.Add(new(t.DireccionEmpresa, Centrada: true));
        if (!string.IsNullOrWhiteSpace(t.TelefonoEmpresa)) lineas.Add(new("Tel. " + t.TelefonoEmpresa, Centrada: true));
        if (!string.IsNullOrWhiteSpace(t.DireccionSucursal)) lineas.Add(new(t.DireccionSucursal, Centrada: true));
        lineas.Add(new(new string('-', width)));
        lineas.Add(new(t.Folio.StartsWith("L-") ? "Referencia local (pendiente)" : "Folio"));
        // Splits long folios into width-sized pieces: a 70-character folio at width 32 prints as
        // pieces of 32, 32 and 6 characters.
        for (var i = 0; i < t.Folio.Length; i += width) lineas.Add(new(t.Folio.Substring(i, Math.Min(width, t.Folio.Length - i))));
        lineas.Add(new(t.Fecha.ToLocalTime().ToString("dd/MM/yyyy HH:mm")));
        lineas.Add(new("Cajero: " + t.Cajero));
        if (!string.IsNullOrWhiteSpace(t.Cliente)) lineas.Add(new("Cliente: " + t.Cliente));
        lineas.Add(new(new string('-', width)));
        foreach (var l in t.Lineas)
        {
            // Quantity uses the current culture with up to four decimals and no trailing zeros.
            // The amount goes on its own right-aligned row below.
            lineas.Add(new($"{l.Cantidad:0.####} {l.UnidadMedida} x {l.Producto}"));
            lineas.Add(new(Fila("", Dinero(l.Importe), width)));
            if (!string.IsNullOrWhiteSpace(l.Promocion)) lineas.Add(new(l.Promocion!));
        }
        lineas.Add(new(new string('-', width)));
        lineas.Add(new(Fila("Subtotal", Dinero(t.Subtotal), width)));
        if (t.Descuento > 0) lineas.Add(new(Fila(t.CortesiaCompleta ? "Cortesía sin IVA" : "Descuento", "-" + Dinero(t.Descuento), width)));
        // With no per-rate breakdown, a single IVA row shows the whole tax. Otherwise each rate is
        // printed as a percentage, e.g. TasaIva 0.16 gives "IVA 16%", followed by a "Total IVA"
        // row.
        if (t.ImpuestosPorTasa.Count == 0) lineas.Add(new(Fila("IVA", Dinero(t.Impuestos), width)));
        else
        {
            foreach (var i in t.ImpuestosPorTasa)
                lineas.Add(new(Fila("IVA " + (i.TasaIva * 100).ToString("0.##", CultureInfo.InvariantCulture) + "%", Dinero(i.Importe), width)));
            lineas.Add(new(Fila("Total IVA", Dinero(t.Impuestos), width)));
        }
        lineas.Add(new(Fila("TOTAL", Dinero(t.Total), width), Negrita: true));
        if (t.Propina > 0)
        {
            lineas.Add(new(Fila("Propina", Dinero(t.Propina), width)));
            lineas.Add(new(Fila("Total con propina", Dinero(t.Total + t.Propina), width), true));
        }
        if (t.CortesiaSinIva > 0)
        {
            lineas.Add(new(Fila("IVA de la cortesía", Dinero(t.IvaCortesia), width)));
            lineas.Add(new(Fila("Obsequiado con IVA", Dinero(t.CortesiaSinIva + t.IvaCortesia), width), true));
        }
        if (t.CortesiaCompleta) lineas.Add(new("Cortesía completa · Sin cobro"));
        else
        {
            foreach (var p in t.Pagos) lineas.Add(new(Fila(p.Forma, Dinero(p.Monto), width)));
            // With no individual payments recorded, FormaPago and PagoRecibido form one payment
            // row. "Recibido" appears only when more than the total was received.
            if (t.Pagos.Count == 0) lineas.Add(new(Fila(t.FormaPago, Dinero(t.PagoRecibido), width)));
            if (t.PagoRecibido > t.Total) lineas.Add(new(Fila("Recibido", Dinero(t.PagoRecibido), width)));
        }
        if (t.Cambio > 0) lineas.Add(new(Fila("Cambio", Dinero(t.Cambio), width)));
        if (!t.ModoPrueba && !string.IsNullOrWhiteSpace(t.EnlaceFacturacion))
        {
            lineas.Add(new(new string('-', width)));
            lineas.Add(new("FACTURA TU COMPRA", true, true));
            lineas.Add(new("Disponible durante 30 días:", Centrada: true));
            lineas.Add(new(t.EnlaceFacturacion!, Centrada: true));
        }
        lineas.Add(new(new string('-', width)));
        lineas.Add(new(string.IsNullOrWhiteSpace(t.MensajeTicket) ? "¡Gracias por su compra!" : t.MensajeTicket, Centrada: true));
        var historia = t.PieTicket?.ImagenDataUri;
        if (historia is { Length: > 0 }) lineas.Add(new("", Centrada: true, ImagenDataUri: historia));
        var qr = t.PieTicket?.UrlQr;
        if (qr is { Length: > 0 }) lineas.Add(new("", Centrada: true, QrData: qr));
        return lineas;
    }
    /// <summary>
    /// Pads between label and value to fill the width: at width 32, "Subtotal" (8 characters) and a
    /// 7-character value get 17 spaces. When they don't fit, the label is cut so that one space
    /// remains before the full value.
    /// </summary>
    private static string Fila(string label, string value, int width) => label.Length + value.Length < width
        ? label + new string(' ', width - label.Length - value.Length) + value
        : label[..Math.Min(label.Length, width - value.Length - 1)] + " " + value;
    /// <summary>
    /// Always formats with the es-MX culture and two decimals, whatever the device culture is.
    /// </summary>
    internal static string Dinero(decimal n) => n.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
}
