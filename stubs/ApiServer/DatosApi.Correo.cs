// Stand-in for the API server's data: the company's daily e-mail summary settings and the summary of
// a day, worked out from the sales and register closings it holds, in the saved time zone. No mail
// provider stands in here: nothing is sent.
using System.Globalization;
using System.Net;
using System.Text;
using SelneVik.Contracts.Correo;

namespace SelneVik.ApiServer;

public sealed partial class DatosApi
{
    public PreferenciasCorreo PreferenciasCorreo { get; set; } = new();

    /// <summary>
    /// The summary of a day in the saved zone: each branch's sales (cancelled ones left out), their
    /// payments by form and the registers closed that day.
    /// </summary>
    public VistaCorreo ResumenDiario(DateOnly dia)
    {
        var zona = TimeZoneInfo.FindSystemTimeZoneById(PreferenciasCorreo.ZonaHoraria);
        bool DelDia(DateTime fecha) => DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(
            fecha.Kind == DateTimeKind.Local ? fecha.ToUniversalTime() : DateTime.SpecifyKind(fecha, DateTimeKind.Utc), zona)) == dia;
        static string Dinero(decimal monto) => "$" + monto.ToString("N2", CultureInfo.InvariantCulture);
        static string Texto(string? texto) => WebUtility.HtmlEncode(texto ?? "");
        var ventas = VentasPos.Where(v => !v.Cancelada && DelDia(v.Ticket.Fecha)).ToList();
        var html = new StringBuilder($"<html><body style=\"font-family:sans-serif;color:#17324d\"><h1>{Texto(Empresa.Nombre)}</h1>")
            .Append($"<p>Resumen del {dia:dd/MM/yyyy} ({Texto(PreferenciasCorreo.ZonaHoraria)}) para {Texto(PreferenciasCorreo.Destinatarios)}</p>")
            .Append($"<h2>Ventas del día: {Dinero(ventas.Sum(v => v.Ticket.Total))} · {ventas.Count} tickets</h2>");
        foreach (var sucursal in Sucursales)
        {
            var propias = ventas.Where(v => v.SucursalId == sucursal.Id).ToList();
            var cajas = Cajas.Where(c => c.SucursalId == sucursal.Id).Select(c => c.Id).ToHashSet();
            var cierres = TurnosCaja.Where(t => cajas.Contains(t.CajaId) && t.Cierre != null && DelDia(t.Cierre.FechaCierre)).Select(t => t.Cierre!).ToList();
            html.Append($"<h3>{Texto(sucursal.Nombre)}</h3><table><tr><th>Ticket</th><th>Caja</th><th>Forma de pago</th><th>Total</th></tr>");
            foreach (var v in propias)
                html.Append($"<tr><td>{Texto(v.Ticket.Folio)}</td><td>{Texto(Cajas.FirstOrDefault(c => c.Id == v.CajaId)?.Nombre)}</td><td>{Texto(v.Ticket.FormaPago)}</td><td>{Dinero(v.Ticket.Total)}</td></tr>");
            if (propias.Count == 0) html.Append("<tr><td colspan=\"4\">Sin ventas este día.</td></tr>");
            html.Append("</table><p>Cobros por forma de pago: ")
                .Append(string.Join(" · ", propias.SelectMany(v => v.Ticket.Pagos).GroupBy(p => p.Forma).Select(g => $"{Texto(g.Key)} {Dinero(g.Sum(p => p.Monto))}")))
                .Append("</p><p>Cierres: ")
                .Append(cierres.Count == 0 ? "ninguno" : string.Join(" · ", cierres.Select(c =>
                    $"{Texto(c.Caja)}: esperado {Dinero(c.EfectivoEsperado)}, contado {Dinero(c.EfectivoContado)}, diferencia {Dinero(c.Diferencia)}")))
                .Append("</p>");
        }
        return new VistaCorreo($"Resumen del {dia:dd/MM/yyyy} · {Empresa.Nombre}", html.Append("</body></html>").ToString());
    }
}
