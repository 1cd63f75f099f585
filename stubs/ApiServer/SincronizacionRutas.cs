// Stand-in API server: checking a restaurant account that a till kept on its own against the
// server's records (api/restaurante/local/cotejar), before the device uploads, settles or discards it.
using SelneVik.Contracts.Offline;

namespace SelneVik.ApiServer;

public static class SincronizacionRutas
{
    public static void MapSincronizacion(this IEndpointRouteBuilder app) =>
        app.MapPost("api/restaurante/local/cotejar", (CotejoRestauranteRequest q, DatosApi datos) =>
        {
            lock (datos) return Results.Json(Cotejar(datos, q));
        }).RequiereModulo("RESTAURANTE");

    /// <summary>
    /// The central record of a local account: the sale with the folio given, else the account itself
    /// by id and its sale. A central account that is closed settles the local one: the reply carries
    /// it and its ticket, which the device checks against its own before it confirms.
    /// </summary>
    static object Cotejar(DatosApi datos, CotejoRestauranteRequest q)
    {
        var venta = string.IsNullOrWhiteSpace(q.Folio)
            ? datos.VentasPos.FirstOrDefault(v => v.Venta.ComandaId == q.Local.Cuenta.Id)
            : datos.VentasPos.FirstOrDefault(v => string.Equals(v.Ticket.Folio, q.Folio.Trim(), StringComparison.OrdinalIgnoreCase));
        var comanda = datos.Comandas.FirstOrDefault(c => c.Cuenta.Id == (venta?.Venta.ComandaId ?? q.Local.Cuenta.Id));
        if (comanda is null)
            return new { puedeConfirmar = false, mensaje = venta is null ? "No hay en línea una cuenta ni un ticket que le correspondan." : "Ese ticket no es de una cuenta de Restaurante." };
        var cerrada = !DatosApi.Abierta(comanda.Cuenta);
        return new
        {
            estadoCentral = comanda.Cuenta.Estado, folio = venta?.Ticket.Folio, total = venta?.Ticket.Total, fecha = venta?.Ticket.Fecha,
            cajero = venta?.Ticket.Cajero, formaPago = venta?.Ticket.FormaPago, puedeConfirmar = cerrada,
            mensaje = cerrada ? "La cuenta ya está cerrada en línea." : "La cuenta sigue abierta en línea: súbela desde este equipo.",
            cuenta = comanda.Cuenta, ticket = venta?.Ticket
        };
    }
}
