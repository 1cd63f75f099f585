// Stand-in API server: the point of sale — preparing a till for local sales, the upload of the sales
// it made (api/pos/local/*), the credit setting the POS reads and sending a ticket by e-mail.
using SelneVik.Contracts.Offline;
using SelneVik.Shared.Dto;

namespace SelneVik.ApiServer;

public static class PosRutas
{
    public sealed record CorreoTicket(string? Email, Ticket? Ticket);

    public static void MapPos(this IEndpointRouteBuilder app)
    {
        app.MapGet("api/inventario/configuracion-credito", (DatosApi datos) => { lock (datos) return datos.ConfiguracionCredito; })
            .RequiereModulo("POS");

        app.MapPost("api/pos/local/preparar/{caja:guid}", (Guid caja, HttpContext contexto, DatosApi datos) =>
        {
            var usuario = contexto.Usuario();
            lock (datos)
            {
                var registro = datos.Cajas.FirstOrDefault(c => c.Id == caja && c.Activa);
                if (registro == null || !usuario.PuedeVerTodasSucursales && usuario.SucursalId != registro.SucursalId)
                    return Licencia.Error(StatusCodes.Status404NotFound, "CAJA_NO_ENCONTRADA", "La caja no existe o no pertenece a tu sucursal.");
                return Results.Json(datos.PrepararPos(registro, usuario));
            }
        }).RequiereModulo("POS");

        // No licence gate: sales made within an earlier local permit may still be sent once the
        // licence has lapsed. Each sale is answered on its own; a repeated upload gets its ticket.
        app.MapPost("api/pos/local/sincronizar", (VentaLocal venta, HttpContext contexto, DatosApi datos) =>
        {
            var usuario = contexto.Usuario();
            lock (datos)
            {
                if (datos.VentasPos.FirstOrDefault(v => v.Id == venta.Id) is { } previa)
                    return Results.Json(previa.Ticket);
                if (datos.SnapshotPos(venta.SnapshotId) is not { } snapshot || snapshot.UsuarioId != usuario.Id)
                    return Licencia.Error(StatusCodes.Status409Conflict, "PREPARACION_DESCONOCIDA", "El servidor no reconoce la preparación de caja de esta venta.");
                if (venta.Fecha < snapshot.Desde || venta.Fecha >= PermisoSinConexion.Hasta(snapshot.Desde, snapshot.Hasta))
                    return Licencia.Error(StatusCodes.Status409Conflict, "FUERA_DE_PERMISO", "La venta se hizo fuera del permiso local de su turno.");
                try { return Results.Json(datos.RegistrarVentaPos(snapshot, venta)); }
                catch (InvalidOperationException ex) { return Licencia.Error(StatusCodes.Status422UnprocessableEntity, "VENTA_INVALIDA", ex.Message); }
            }
        });

        app.MapPost("api/pos/ticket/enviar-correo", (CorreoTicket correo, DatosApi datos) =>
        {
            if (correo.Ticket == null || !System.Net.Mail.MailAddress.TryCreate(correo.Email?.Trim(), out var direccion))
                return Licencia.Error(StatusCodes.Status400BadRequest, "CORREO_INVALIDO", "Escribe un correo válido.");
            lock (datos) datos.CorreosTicket.Add((direccion.Address, correo.Ticket));
            return Results.Json(new { enviado = true });
        }).RequiereModulo("POS");
    }
}
