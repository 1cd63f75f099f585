// Stand-in API server: Mercado Pago — the connection of the seller account (api/point/conexion,
// api/point/oauth/iniciar and the provider's authorisation page), the company's checkout settings
// (api/mercadopago/configuracion), terminals and their registers (api/point/terminales,
// api/point/asignaciones), sales waiting for a terminal and their charge attempts (api/point/ventas,
// api/point/intentos) and a sale's ticket (api/pos/{ventaId}/ticket).
using System.Security.Cryptography;
using SelneVik.Contracts;
using SelneVik.Shared.Dto;

namespace SelneVik.ApiServer;

public static class MercadoPagoRutas
{
    public static void MapMercadoPago(this IEndpointRouteBuilder app)
    {
        var mp = app.MapGroup("api/mercadopago").RequiereModulo("POS");
        mp.MapGet("conexion", Conexion);
        mp.MapGet("configuracion", (DatosApi datos) => { lock (datos) return datos.MercadoPago; });
        mp.MapPut("configuracion", (MercadoPagoEmpresaConfig config, DatosApi datos) =>
        {
            lock (datos) datos.MercadoPago = config;
            return Results.NoContent();
        });

        var point = app.MapGroup("api/point").RequiereModulo("POS");
        point.MapGet("conexion", Conexion);

        // The link leads to the provider's page, which connects the account once it is followed.
        point.MapPost("oauth/iniciar", (HttpContext contexto, DatosApi datos) =>
        {
            var estado = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            lock (datos) datos.AutorizacionesPoint.Add(estado);
            // The link points back at this server's own host, not at Mercado Pago's authorisation
            // site. Each state value works only once, because the page at mercadopago/autorizar
            // removes it from AutorizacionesPoint when it is followed.
            return new PointLink($"{contexto.Request.Scheme}://{contexto.Request.Host}/mercadopago/autorizar/{estado}");
        });

        point.MapGet("terminales", (DatosApi datos) =>
        {
            lock (datos) return datos.VendedorMercadoPago == null ? Sin("CUENTA_NO_CONECTADA", "Conecta la cuenta de Mercado Pago.") : Results.Json(datos.TerminalesPoint);
        });
        point.MapGet("asignaciones", (DatosApi datos) => { lock (datos) return datos.AsignacionesPoint.ToList(); });
        // A register has one terminal and a terminal serves one register.
        point.MapPost("asignaciones", (PointAssignment a, DatosApi datos) =>
        {
            lock (datos)
            {
                if (datos.VendedorMercadoPago == null || datos.TerminalesPoint.All(t => t.Id != a.TerminalId))
                    return Sin("TERMINAL_NO_ENCONTRADA", "La terminal no pertenece a la cuenta conectada.");
                if (datos.Cajas.All(c => c.Id != a.CajaId))
                    return Licencia.Error(StatusCodes.Status404NotFound, "CAJA_NO_ENCONTRADA", "La caja no existe.");
                datos.AsignacionesPoint.RemoveAll(x => x.CajaId == a.CajaId || x.TerminalId == a.TerminalId);
                datos.AsignacionesPoint.Add(a);
                return Results.NoContent();
            }
        });

        point.MapPost("ventas", (CobrarVentaRequest r, HttpContext contexto, DatosApi datos) =>
        {
            lock (datos)
            {
                var caja = datos.Cajas.FirstOrDefault(c => c.Id == r.CajaId && c.Activa);
                if (caja == null) return Licencia.Error(StatusCodes.Status404NotFound, "CAJA_NO_ENCONTRADA", "La caja no existe.");
                if (r.Items.Count == 0 || r.Items.Any(i => i.Cantidad <= 0 || datos.Productos.All(p => p.Id != i.ProductoId)))
                    return Licencia.Error(StatusCodes.Status400BadRequest, "VENTA_INVALIDA", "Revisa los productos de la venta.");
                return Results.Json(datos.RegistrarVentaPoint(r, caja, contexto.Usuario()).Ticket);
            }
        });
        point.MapGet("ventas", (DatosApi datos) =>
        {
            lock (datos)
                return datos.VentasPoint.Where(v => v.Estatus == "ACTIVA").OrderByDescending(v => v.Ticket.Fecha).Take(100).Select(v => v.Info()).ToList();
        });
        point.MapGet("ventas/{id:guid}", (Guid id, DatosApi datos) => ConVenta(datos, id, v => Results.Json(v.Info())));
        point.MapGet("ventas/{id:guid}/intentos", (Guid id, DatosApi datos) => ConVenta(datos, id, v =>
            Results.Json(datos.IntentosPoint.Where(i => i.VentaId == id).OrderByDescending(i => i.Creado).Select(i => i.Info()).ToList())));

        // The same operation id gives back the same attempt; a new one needs the last to be over.
        point.MapPost("ventas/{id:guid}/cobrar", (Guid id, PointOperation op, DatosApi datos) => ConVenta(datos, id, v =>
        {
            if (datos.IntentosPoint.FirstOrDefault(i => i.OperacionId == op.OperacionId && i.VentaId == id) is { } repetido)
                return Results.Json(repetido.Info());
            if (v.Estatus != "ACTIVA")
                return Sin("VENTA_SIN_SALDO", "La venta ya no tiene saldo por cobrar.");
            if (datos.IntentosPoint.Any(i => i.VentaId == id && i.Estado is "PENDIENTE" or "PROCESANDO" or "DESCONOCIDO"))
                return Sin("COBRO_EN_CURSO", "Hay un cobro en curso para esta venta. Consulta su estado antes de volver a cobrar.");
            if (datos.AsignacionesPoint.FirstOrDefault(a => a.CajaId == v.CajaId) is not { } asignacion)
                return Sin("TERMINAL_NO_ASIGNADA", "La caja de esta venta no tiene una terminal asignada.");
            var intento = new IntentoPointDatos
            {
                VentaId = id, OperacionId = op.OperacionId, Importe = v.Saldo, TerminalId = asignacion.TerminalId,
                Referencia = $"{v.Ticket.Folio}-{datos.IntentosPoint.Count(i => i.VentaId == id) + 1}"
            };
            intento.OrderId = intento.OrdenProveedor;
            datos.IntentosPoint.Add(intento);
            return Results.Json(intento.Info());
        }));
        point.MapPost("intentos/{id:guid}/consultar", (Guid id, DatosApi datos) => ConIntento(datos, id, i =>
        {
            datos.ConsultarIntentoPoint(i);
            return Results.Json(i.Info());
        }));
        // The provider cancels an order the terminal has not charged; the next query confirms it.
        point.MapPost("intentos/{id:guid}/cancelar", (Guid id, DatosApi datos) => ConIntento(datos, id, i =>
        {
            if (!i.Info().PuedeCancelar) return Sin("COBRO_NO_CANCELABLE", "Este cobro ya no se puede cancelar.");
            i.CancelacionSolicitada = true;
            if (i.EstadoProveedor == "PENDIENTE") i.EstadoProveedor = "CANCELADO";
            return Results.Json(i.Info());
        }));
        // Links an attempt whose reply was lost to the order the provider knows by that number.
        point.MapPost("intentos/{id:guid}/conciliar", (Guid id, PointRecovery r, DatosApi datos) => ConIntento(datos, id, i =>
        {
            var orden = datos.IntentosPoint.FirstOrDefault(x => x.OrdenProveedor == r.OrderId?.Trim());
            if (orden == null)
                return Licencia.Error(StatusCodes.Status404NotFound, "ORDER_NO_ENCONTRADA", "Mercado Pago no tiene una order con ese número.");
            if (orden != i) return Sin("ORDER_DE_OTRO_COBRO", "Esa order corresponde a otro cobro.");
            i.OrderId = orden.OrdenProveedor;
            datos.ConsultarIntentoPoint(i);
            return Results.Json(i.Info());
        }));
        point.MapPost("ventas/{id:guid}/descartar", (Guid id, DatosApi datos) => ConVenta(datos, id, v =>
        {
            if (v.Estatus != "ACTIVA" || v.Saldo != v.Ticket.Total || datos.IntentosPoint.Any(i => i.VentaId == id && i.Estado is "PENDIENTE" or "PROCESANDO" or "DESCONOCIDO"))
                return Sin("VENTA_NO_DESCARTABLE", "La venta tiene pagos o un cobro en curso: no se puede descartar.");
            datos.DescartarVentaPoint(v);
            return Results.NoContent();
        }));

        app.MapGet("api/pos/{id:guid}/ticket", (Guid id, DatosApi datos) => ConVenta(datos, id, v => Results.Json(v.Ticket))).RequiereModulo("POS");

        // The provider's authorisation page: following the link connects the seller account.
        app.MapGet("mercadopago/autorizar/{estado}", (string estado, DatosApi datos) =>
        {
            lock (datos)
            {
                var valido = datos.AutorizacionesPoint.Remove(estado);
                // Mercado Pago's own authorisation has the seller sign in and consent, then
                // redirects back with a code that is exchanged for a token. Here, merely following
                // a valid link connects the account. The seller id is a random number, and ??=
                // keeps an id that is already set on later connections.
                if (valido) datos.VendedorMercadoPago ??= RandomNumberGenerator.GetInt32(100_000_000, int.MaxValue).ToString();
                return Results.Content("<!doctype html><html lang=\"es\"><meta charset=\"utf-8\"><title>Mercado Pago</title><body><h1>" +
                    (valido ? "Cuenta conectada</h1><p>Vuelve a SELNEVIK y pulsa Actualizar." : "Enlace no válido</h1><p>Pide un enlace nuevo desde SELNEVIK.") +
                    "</p></body></html>", "text/html; charset=utf-8", statusCode: valido ? 200 : 400);
            }
        });
    }

    static PointConnectionInfo Conexion(DatosApi datos)
    {
        lock (datos) return new(true, "sandbox", datos.VendedorMercadoPago!, false, datos.MercadoPago.TerminalActiva, datos.MercadoPago.CheckoutActivo);
    }

    static IResult Sin(string error, string mensaje) => Licencia.Error(StatusCodes.Status409Conflict, error, mensaje);

    static IResult ConVenta(DatosApi datos, Guid id, Func<VentaPointDatos, IResult> accion)
    {
        lock (datos)
            return datos.VentasPoint.FirstOrDefault(v => v.Id == id) is { } venta ? accion(venta)
                : Licencia.Error(StatusCodes.Status404NotFound, "VENTA_NO_ENCONTRADA", "La venta no existe.");
    }

    static IResult ConIntento(DatosApi datos, Guid id, Func<IntentoPointDatos, IResult> accion)
    {
        lock (datos)
            return datos.IntentosPoint.FirstOrDefault(i => i.Id == id) is { } intento ? accion(intento)
                : Licencia.Error(StatusCodes.Status404NotFound, "COBRO_NO_ENCONTRADO", "El cobro no existe.");
    }
}
