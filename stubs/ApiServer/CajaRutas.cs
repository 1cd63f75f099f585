// Stand-in API server: the cash register (api/caja/*): opening with a float, cash in and out, the
// summary and the cut of the open shift, closing with the counted cash, the cash-closing settings,
// and the upload of the operations a till made on its own.
using SelneVik.Contracts;
using SelneVik.Contracts.Offline;

namespace SelneVik.ApiServer;

public static class CajaRutas
{
    public sealed record Apertura(Guid CajaId, decimal FondoInicial, string? Notas);
    public sealed record Movimiento(Guid CajaId, string? Tipo, decimal Monto, string? Nota);
    public sealed record Cierre(Guid CajaId, decimal EfectivoContado, string? Notas);

    public static void MapCaja(this IEndpointRouteBuilder app)
    {
        var caja = app.MapGroup("api/caja").RequiereModulo("POS");

        caja.MapPost("abrir", (Apertura a, HttpContext contexto, DatosApi datos) =>
        {
            lock (datos)
            {
                if (Revisar(contexto, datos, a.CajaId) is { } error) return error;
                if (datos.TurnoAbierto(a.CajaId) != null)
                    return Licencia.Error(StatusCodes.Status409Conflict, "CAJA_ABIERTA", "La caja ya tiene un turno abierto.");
                if (a.FondoInicial < 0)
                    return Licencia.Error(StatusCodes.Status400BadRequest, "FONDO_INVALIDO", "El fondo inicial no puede ser negativo.");
                var turno = datos.AbrirTurno(datos.Cajas.First(c => c.Id == a.CajaId), a.FondoInicial, a.Notas, DateTime.UtcNow, usuarioId: contexto.Usuario().Id);
                return Results.Json(datos.ResumenTurno(turno));
            }
        });

        caja.MapGet("resumen/{cajaId:guid}", (Guid cajaId, DatosApi datos) =>
        {
            lock (datos) return Turno(datos, cajaId) ?? Results.Json(datos.ResumenTurno(datos.TurnoAbierto(cajaId)!));
        });

        caja.MapPost("movimiento", (Movimiento m, HttpContext contexto, DatosApi datos) =>
        {
            lock (datos)
            {
                if ((Revisar(contexto, datos, m.CajaId) ?? Turno(datos, m.CajaId)) is { } error) return error;
                var turno = datos.TurnoAbierto(m.CajaId)!;
                var tipo = m.Tipo?.ToUpperInvariant();
                if (m.Monto <= 0)
                    return Licencia.Error(StatusCodes.Status400BadRequest, "MONTO_INVALIDO", "Indica un monto mayor a cero.");
                if (tipo is not ("ENTRADA" or "RETIRO"))
                    return Licencia.Error(StatusCodes.Status400BadRequest, "TIPO_INVALIDO", "El movimiento debe ser una entrada o un retiro.");
                if (tipo == "RETIRO" && m.Monto > datos.ResumenTurno(turno).EfectivoEsperado)
                    return Licencia.Error(StatusCodes.Status409Conflict, "EFECTIVO_INSUFICIENTE", "El retiro excede el efectivo disponible.");
                turno.Movimientos.Add(new MovimientoCajaDatos { Tipo = tipo, Monto = m.Monto, Nota = m.Nota, Fecha = DateTime.UtcNow });
                return Results.Json(datos.ResumenTurno(turno));
            }
        });

        // A cut records the moment and answers the summary at that moment; the shift stays open.
        caja.MapPost("corte/{cajaId:guid}", (Guid cajaId, HttpContext contexto, DatosApi datos) =>
        {
            lock (datos)
            {
                if ((Revisar(contexto, datos, cajaId) ?? Turno(datos, cajaId)) is { } error) return error;
                var turno = datos.TurnoAbierto(cajaId)!;
                turno.Cortes.Add(DateTime.UtcNow);
                return Results.Json(datos.ResumenTurno(turno));
            }
        });

        caja.MapPost("cerrar", (Cierre c, HttpContext contexto, DatosApi datos) =>
        {
            lock (datos)
            {
                if ((Revisar(contexto, datos, c.CajaId) ?? Turno(datos, c.CajaId)) is { } error) return error;
                var turno = datos.TurnoAbierto(c.CajaId)!;
                if (c.EfectivoContado < 0)
                    return Licencia.Error(StatusCodes.Status400BadRequest, "CONTADO_INVALIDO", "El efectivo contado no puede ser negativo.");
                return Results.Json(datos.CerrarTurno(turno, c.EfectivoContado, c.Notas, DateTime.UtcNow));
            }
        });

        caja.MapGet("configuracion-cierre", (DatosApi datos) => { lock (datos) return datos.ConfiguracionCierre; });
        caja.MapPut("configuracion-cierre", (ConfiguracionCierreCaja c, DatosApi datos) =>
        {
            lock (datos) return datos.ConfiguracionCierre = c;
        });

        // Like the sales' upload, no licence gate: what a till did within its local permit, while the
        // licence was in force, may still be sent once it has lapsed.
        app.MapPost("api/caja/local/sincronizar", (CajaLocalOperacion op, HttpContext contexto, DatosApi datos) =>
        {
            lock (datos)
            {
                if (Revisar(contexto, datos, op.CajaId) is { } error) return error;
                if (!(op.Fecha < datos.PagadaHasta))
                    return Licencia.Error(StatusCodes.Status409Conflict, "FUERA_DE_PERMISO", "La operación de caja se hizo fuera del permiso local.");
                return datos.AplicarOperacionCaja(op) is { } conflicto
                    ? Licencia.Error(StatusCodes.Status409Conflict, "CONFLICTO_CAJA", conflicto)
                    : Results.Json(new { op.Id, op.Tipo, aplicada = true });
            }
        });
    }

    /// <summary>Handling cash needs the register rights and an active register.</summary>
    static IResult? Revisar(HttpContext contexto, DatosApi datos, Guid cajaId)
    {
        var u = contexto.Usuario();
        if (!u.PuedeGestionarCaja && !(u.Permisos.TryGetValue("caja.editar", out var p) && p))
            return Licencia.Error(StatusCodes.Status403Forbidden, "SIN_PERMISO", "Tu usuario no tiene permiso para gestionar la caja.");
        return datos.Cajas.Any(c => c.Id == cajaId && c.Activa) ? null
            : Licencia.Error(StatusCodes.Status404NotFound, "CAJA_NO_ENCONTRADA", "La caja no existe o está inactiva.");
    }

    static IResult? Turno(DatosApi datos, Guid cajaId) =>
        datos.TurnoAbierto(cajaId) == null
            ? Licencia.Error(StatusCodes.Status409Conflict, "CAJA_CERRADA", "La caja no tiene un turno abierto.")
            : null;
}
