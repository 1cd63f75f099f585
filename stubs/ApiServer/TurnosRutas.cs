// Stand-in API server: the staff's work shifts (api/turnos/laborales: the week's agenda, plan,
// cancel and publish) and the history of the registers' shifts (api/turnos/caja), read from the
// shifts the register routes keep.
using SelneVik.Shared.Dto;

namespace SelneVik.ApiServer;

/// <summary>
/// Maps the shift routes onto the shared in-memory DatosApi and locks it in every handler. Register
/// shifts page newest first, 25 at a time, and a missing or sub-1 page reads as 1. Work shifts are
/// kept in UTC. Creating, deleting and publishing one first need a user who sees every branch, and
/// a new shift must not overlap another of the same person.
/// </summary>
public static class TurnosRutas
{
    public sealed record NuevoHorario(Guid UsuarioId, Guid SucursalId, DateTime Inicio, DateTime Fin, string? Nota);
    public sealed record Publicacion(DateTime Desde, DateTime Hasta, Guid? SucursalId);

    const string SinPermiso = "Programar los turnos del personal requiere acceso a toda la empresa.";

    public static void MapTurnos(this IEndpointRouteBuilder app)
    {
        // Newest first, 25 a page.
        app.MapGet("api/turnos/caja", (int? page, DatosApi datos) =>
        {
            var pagina = Math.Max(1, page ?? 1);
            lock (datos)
                return new PagedResult<TurnoCajaInfo>
                {
                    Items = datos.TurnosCaja.OrderByDescending(t => t.FechaApertura).Skip((pagina - 1) * 25).Take(25).Select(datos.InfoTurnoCaja).ToList(),
                    Total = datos.TurnosCaja.Count, Page = pagina, PageSize = 25
                };
        }).RequiereModulo("POS");

        var laborales = app.MapGroup("api/turnos/laborales").RequiereModulo("TURNOS");

        // The shifts that overlap the period.
        laborales.MapGet("", (DateTimeOffset desde, DateTimeOffset hasta, DatosApi datos) =>
        {
            lock (datos)
                return datos.Horarios.Where(h => h.Inicio < hasta.UtcDateTime && h.Fin > desde.UtcDateTime).OrderBy(h => h.Inicio).Select(datos.InfoHorario).ToList();
        });

        laborales.MapPost("", (NuevoHorario r, HttpContext h, DatosApi datos) =>
        {
            lock (datos)
            {
                if (UsuariosRutas.Administrador(h, SinPermiso) is { } error) return error;
                var (inicio, fin) = (r.Inicio.ToUniversalTime(), r.Fin.ToUniversalTime());
                string? mensaje =
                    !datos.UsuariosVigentes.Any(u => u.Id == r.UsuarioId && u.Activo) ? "Selecciona una persona activa."
                    : !datos.Sucursales.Any(s => s.Id == r.SucursalId && s.Activa) ? "Selecciona una sucursal activa."
                    : fin <= inicio ? "La salida debe ser posterior a la entrada."
                    : fin - inicio > TimeSpan.FromHours(24) ? "El turno no puede durar más de 24 horas."
                    : r.Nota?.Length > 500 ? "La nota admite hasta 500 caracteres."
                    : datos.Horarios.Any(x => x.UsuarioId == r.UsuarioId && x.Inicio < fin && x.Fin > inicio) ? "La persona ya tiene un turno que se cruza con ese horario."
                    : null;
                if (mensaje != null) return Licencia.Error(StatusCodes.Status400BadRequest, "TURNO_INVALIDO", mensaje);
                var horario = new HorarioDatos { Id = Guid.NewGuid(), UsuarioId = r.UsuarioId, SucursalId = r.SucursalId, Inicio = inicio, Fin = fin, Nota = string.IsNullOrWhiteSpace(r.Nota) ? null : r.Nota.Trim() };
                datos.Horarios.Add(horario);
                return Results.Json(datos.InfoHorario(horario));
            }
        });

        laborales.MapDelete("{id:guid}", (Guid id, HttpContext h, DatosApi datos) =>
        {
            lock (datos)
            {
                if (UsuariosRutas.Administrador(h, SinPermiso) is { } error) return error;
                return datos.Horarios.RemoveAll(x => x.Id == id) > 0 ? Results.Json(true)
                    : Licencia.Error(StatusCodes.Status404NotFound, "TURNO_NO_ENCONTRADO", "El turno no existe.");
            }
        });

        // Publishes the drafts that start in the period, at one branch or at all.
        laborales.MapPost("publicar", (Publicacion r, HttpContext h, DatosApi datos) =>
        {
            lock (datos)
            {
                if (UsuariosRutas.Administrador(h, SinPermiso) is { } error) return error;
                var (desde, hasta, ahora) = (r.Desde.ToUniversalTime(), r.Hasta.ToUniversalTime(), DateTime.UtcNow);
                var borradores = datos.Horarios.Where(x => x.PublicadoEn == null && x.Inicio >= desde && x.Inicio < hasta && (r.SucursalId == null || x.SucursalId == r.SucursalId)).ToList();
                foreach (var x in borradores) x.PublicadoEn = ahora;
                return Results.Json(new { Publicados = borradores.Count });
            }
        });
    }
}
