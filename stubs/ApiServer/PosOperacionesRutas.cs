// Stand-in API server: the point of sale's other operations — the approval and courtesy policies
// and the courtesy pool (api/aprobaciones/...), discount and courtesy authorisations and their
// state (api/pos/autorizar-ajuste, solicitar-ajuste, solicitudes-ajuste), a sale charged online
// with an authorised adjustment (api/pos/cobrar), cancelling a sale (api/pos/{id}/cancelar), the
// customers with a credit line, the QR pick-up orders at a branch and the Mercado Pago checkout of
// a sale, whose page (the payment stand-in's) shows it pending: it is never paid.
using SelneVik.Contracts;
using SelneVik.Shared.Dto;

namespace SelneVik.ApiServer;

/// <summary>
/// Every route except the payment page sits behind the POS module gate, and each handler holds the
/// DatosApi lock for its whole check-and-write, so the duplicate checks by idempotency key or order
/// id see the same state as the write that follows. Rejections go through Licencia.Error with one
/// code per case: 403 for a bad shift code or supervisor, 404 for a missing till, order, request or
/// sale, 409 for a conflicting state, and 422 for a sale that cannot be recorded. Both adjustment
/// routes end in Autorizacion: an on-the-spot approval names who approved, while a request leaves
/// the approval pending.
/// </summary>
public static class PosOperacionesRutas
{
    public sealed record MotivoCancelacion(string? Motivo);

    public static void MapPosOperaciones(this IEndpointRouteBuilder app)
    {
        var aprobaciones = app.MapGroup("api/aprobaciones").RequiereModulo("POS");
        aprobaciones.MapGet("politica", (DatosApi datos) => { lock (datos) return datos.PoliticaAprobaciones; });
        aprobaciones.MapGet("cortesias/politica", (DatosApi datos) => { lock (datos) return datos.PoliticaCortesias; });
        aprobaciones.MapGet("cortesias", (DatosApi datos) => { lock (datos) return datos.SaldoCortesias(); });

        var pos = app.MapGroup("api/pos").RequiereModulo("POS");
        // On the spot: the register's shift code, or else a supervisor's e-mail and password.
        pos.MapPost("autorizar-ajuste", (AutorizarAjusteVentaRequest r, HttpContext contexto, DatosApi datos) =>
        {
            lock (datos)
            {
                if (datos.Cajas.All(c => c.Id != r.CajaId)) return CajaNoEncontrada();
                string supervisor;
                if (!string.IsNullOrWhiteSpace(r.CodigoTurno))
                {
                    if (datos.TurnoAbierto(r.CajaId)?.CodigoAutorizacion is not { Length: > 0 } codigo || codigo != r.CodigoTurno.Trim())
                        return Licencia.Error(StatusCodes.Status403Forbidden, "CODIGO_INVALIDO", "El código del turno no es válido.");
                    supervisor = "Código del turno";
                }
                else if (datos.Usuarios.FirstOrDefault(u => u.Activo && u.PuedeAutorizarDescuentos && u.Password == r.PasswordSupervisor
                    && u.Email.Equals(r.EmailSupervisor.Trim(), StringComparison.OrdinalIgnoreCase)) is { } usuario)
                    supervisor = usuario.Nombre;
                else
                    return Licencia.Error(StatusCodes.Status403Forbidden, "SUPERVISOR_INVALIDO", "El supervisor no existe, su contraseña no coincide o no puede autorizar descuentos.");
                return Autorizacion(datos, r, contexto.Usuario(), supervisor);
            }
        });
        pos.MapPost("solicitar-ajuste", (SolicitarAjusteVentaRequest r, HttpContext contexto, DatosApi datos) =>
        {
            lock (datos) return datos.Cajas.All(c => c.Id != r.CajaId) ? CajaNoEncontrada() : Autorizacion(datos, r, contexto.Usuario(), null);
        });
        pos.MapGet("solicitudes-ajuste/{id:guid}", (Guid id, DatosApi datos) =>
        {
            lock (datos)
                return datos.AutorizacionesAjuste.FirstOrDefault(a => a.Id == id) is { } a
                    ? Results.Json(new EstadoAprobacionDto(a.Id, a.EstadoActual(DateTime.UtcNow), a.Supervisor, a.Comentario))
                    : Licencia.Error(StatusCodes.Status404NotFound, "SOLICITUD_NO_ENCONTRADA", "La solicitud de ajuste no existe.");
        });
        // The adjustment still in force for a restaurant account, or nothing.
        pos.MapGet("solicitudes-ajuste/referencia/{referencia:guid}", (Guid referencia, DatosApi datos) =>
        {
            lock (datos)
                return datos.AutorizacionesAjuste.LastOrDefault(a => a.ReferenciaId == referencia && a.Vigente(DateTime.UtcNow)) is { } a
                    ? Results.Json(new AjusteActivoDto(a.Id, a.Importe, a.CortesiaTotal, a.Motivo, a.Estado, a.VenceEn, a.Supervisor, a.Comentario))
                    : Results.NoContent();
        });

        // A sale the till sends online (an authorised adjustment or a courtesy), priced on the
        // register's snapshot as its own sales are; the same key gives back the same ticket.
        pos.MapPost("cobrar", (CobrarVentaRequest r, DatosApi datos) =>
        {
            lock (datos)
            {
                if (!Guid.TryParse(r.ClaveIdempotencia, out var id)) return VentaInvalida("La venta no trae su clave de idempotencia.");
                if (datos.VentasPos.FirstOrDefault(v => v.Id == id) is { } previa) return Results.Json(previa.Ticket);
                if (datos.SnapshotCaja(r.CajaId) is not { } snapshot)
                    return Licencia.Error(StatusCodes.Status409Conflict, "CAJA_NO_PREPARADA", "Prepara la caja antes de cobrar.");
                var autorizacion = datos.AutorizacionVigente(r.AutorizacionAjusteId, r.CajaId);
                if (r.Items.Any(i => i.Descuento > 0 || i.Cortesia) && autorizacion == null && !datos.AjustesLibres)
                    return Licencia.Error(StatusCodes.Status409Conflict, "AUTORIZACION_REQUERIDA", "El ajuste de la venta no tiene una autorización vigente.");
                if (autorizacion != null && Math.Abs(r.Items.Sum(i => i.Descuento) - autorizacion.Importe) > 0.01m)
                    return Licencia.Error(StatusCodes.Status409Conflict, "AUTORIZACION_DISTINTA", "El ajuste de la venta no coincide con el autorizado.");
                try
                {
                    var ticket = datos.RegistrarVentaPos(snapshot, DatosApi.VentaDe(r, id, snapshot));
                    autorizacion?.VentaId = id;
                    return Results.Json(ticket);
                }
                catch (InvalidOperationException ex) { return VentaInvalida(ex.Message); }
            }
        });
        pos.MapPost("{ventaId:guid}/cancelar", (Guid ventaId, MotivoCancelacion m, DatosApi datos) =>
        {
            lock (datos)
            {
                var venta = datos.VentasPos.FirstOrDefault(v => v.Id == ventaId);
                if (venta == null) return Licencia.Error(StatusCodes.Status404NotFound, "VENTA_NO_ENCONTRADA", "La venta no existe o aún no se sincroniza.");
                if (venta.Cancelada) return Licencia.Error(StatusCodes.Status409Conflict, "VENTA_CANCELADA", "La venta ya fue cancelada.");
                return Results.Json(datos.CancelarVentaPos(venta, string.IsNullOrWhiteSpace(m.Motivo) ? "Cancelación" : m.Motivo.Trim()));
            }
        });

        app.MapGet("api/catalogos/clientes/credito", (DatosApi datos) =>
        {
            lock (datos) return datos.Contactos["clientes"].Where(c => c.Activo && c.LimiteCredito > 0).OrderBy(c => c.Nombre).ToList();
        }).RequiereModulo("POS");

        var pedidos = app.MapGroup("api/operacion/pedidos-recoger/{sucursalId:guid}").RequiereModulo("POS");
        pedidos.MapGet("", (Guid sucursalId, DatosApi datos) =>
        {
            lock (datos)
                return datos.PedidosRecoger.Where(p => p.SucursalId == sucursalId && p.Estado is "PENDIENTE_CONFIRMACION" or "CONFIRMADO").OrderBy(p => p.CreadoEn).ToList();
        });
        pedidos.MapPost("{id:guid}/confirmar-llegada", (Guid sucursalId, Guid id, DatosApi datos) => ConPedido(datos, sucursalId, id, pedido =>
        {
            if (pedido.Estado != "PENDIENTE_CONFIRMACION") return PedidoEnOtroEstado();
            var confirmado = pedido with { Estado = "CONFIRMADO", ConfirmadoEn = DateTime.UtcNow, EstadoOperativo = "Listo para cobrar" };
            datos.PedidosRecoger[datos.PedidosRecoger.IndexOf(pedido)] = confirmado;
            return Results.Json(confirmado);
        }));
        pedidos.MapPost("{id:guid}/cobrar", (Guid sucursalId, Guid id, CobrarPedidoQrRecogerRequest r, HttpContext contexto, DatosApi datos) => ConPedido(datos, sucursalId, id, pedido =>
        {
            if (datos.VentasPos.FirstOrDefault(v => v.PedidoId == id) is { } cobrada) return Results.Json(cobrada.Ticket);
            if (pedido.Estado != "CONFIRMADO") return PedidoEnOtroEstado();
            if (datos.Cajas.FirstOrDefault(c => c.Id == r.CajaId && c.Activa && c.SucursalId == sucursalId) is not { } caja) return CajaNoEncontrada();
            try { return Results.Json(datos.CobrarPedidoRecoger(pedido, caja, contexto.Usuario(), r.Pagos)); }
            catch (InvalidOperationException ex) { return VentaInvalida(ex.Message); }
        }));

        // The checkout address leads to the payment stand-in's page; no payment completes there.
        app.MapPost("api/mercadopago/ventas/checkout", (CobrarVentaRequest r, HttpContext contexto, DatosApi datos) =>
        {
            lock (datos)
            {
                if (datos.SnapshotCaja(r.CajaId) is not { } snapshot)
                    return Licencia.Error(StatusCodes.Status409Conflict, "CAJA_NO_PREPARADA", "Prepara la caja antes de cobrar.");
                decimal total;
                try { total = SelneVik.Contracts.Offline.CalculoLocal.Calcular(snapshot, DatosApi.VentaDe(r, Guid.NewGuid(), snapshot)).Total; }
                catch (InvalidOperationException ex) { return VentaInvalida(ex.Message); }
                var checkout = new CheckoutVentaDatos { CajaId = r.CajaId, Venta = r, Total = total };
                datos.CheckoutsVenta.Add(checkout);
                // The preference id and the payment address are built locally from the checkout
                // id; Mercado Pago's own service issues both when a preference is created.
                return Results.Json(new CheckoutLink(checkout.Id, $"PREF-{checkout.Id:N}", $"{contexto.Request.Scheme}://{contexto.Request.Host}/mercadopago/checkout/{checkout.Id}",
                    total, 0m, checkout.Estado));
            }
        }).RequiereModulo("POS");
        app.MapGet("mercadopago/checkout/{id:guid}", (Guid id, DatosApi datos) =>
        {
            lock (datos)
                return datos.CheckoutsVenta.FirstOrDefault(c => c.Id == id) is { } c
                    ? Results.Content("<!doctype html><html lang=\"es\"><meta charset=\"utf-8\"><title>Mercado Pago</title><body><h1>Pago pendiente</h1>" +
                        $"<p>Total ${c.Total:N2} MXN. Este servidor sustituto no procesa pagos: el pago sigue pendiente y la venta no se registra.</p></body></html>",
                        "text/html; charset=utf-8")
                    : Results.NotFound();
        });
    }

    static IResult Autorizacion(DatosApi datos, AutorizarAjusteVentaRequest r, UsuarioDatos usuario, string? supervisor)
    {
        try
        {
            var a = datos.NuevaAutorizacion(r, usuario, supervisor);
            return Results.Json(new AutorizarAjusteVentaResultado { AutorizacionId = a.Id, Supervisor = a.Supervisor ?? "Pendiente de aprobación" });
        }
        catch (InvalidOperationException ex) { return Licencia.Error(StatusCodes.Status409Conflict, "AJUSTE_INVALIDO", ex.Message); }
    }

    static IResult ConPedido(DatosApi datos, Guid sucursalId, Guid id, Func<PedidoQrRecogerDto, IResult> accion)
    {
        lock (datos)
            return datos.PedidosRecoger.FirstOrDefault(p => p.Id == id && p.SucursalId == sucursalId) is { } pedido ? accion(pedido)
                : Licencia.Error(StatusCodes.Status404NotFound, "PEDIDO_NO_ENCONTRADO", "El pedido no existe en esta sucursal.");
    }

    static IResult CajaNoEncontrada() => Licencia.Error(StatusCodes.Status404NotFound, "CAJA_NO_ENCONTRADA", "La caja no existe o no pertenece a la sucursal.");
    static IResult PedidoEnOtroEstado() => Licencia.Error(StatusCodes.Status409Conflict, "PEDIDO_EN_OTRO_ESTADO", "El pedido ya no está en espera de este paso.");
    static IResult VentaInvalida(string mensaje) => Licencia.Error(StatusCodes.Status422UnprocessableEntity, "VENTA_INVALIDA", mensaje);
}
