// Stand-in API server: the daily e-mail summary (api/correo-diario): the company's settings (what
// PUT saved, GET returns) and the preview of a day's summary from the sales it holds. No mail
// provider stands in: the reply says none is available and lists no sends.
using System.Net.Mail;
using SelneVik.Contracts.Correo;

namespace SelneVik.ApiServer;

public static class CorreoRutas
{
    public static void MapCorreo(this IEndpointRouteBuilder app)
    {
        var correo = app.MapGroup("api/correo-diario").RequiereModulo(null);

        correo.MapGet("", (string? empresaId, HttpContext contexto, DatosApi datos) =>
        {
            lock (datos) return Revisar(contexto, datos, empresaId) ?? Results.Json(new EstadoCorreo { Preferencias = datos.PreferenciasCorreo });
        });

        // Up to five valid addresses, a time of the day and a known zone; sending needs an address.
        correo.MapPut("", (string? empresaId, PreferenciasCorreo p, HttpContext contexto, DatosApi datos) =>
        {
            var correos = p.Destinatarios.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (correos.FirstOrDefault(c => !MailAddress.TryCreate(c, out var d) || d.Address != c) is { } malo)
                return Licencia.Error(StatusCodes.Status400BadRequest, "CORREO_INVALIDO", $"«{malo}» no es un correo válido.");
            if (correos.Length > 5)
                return Licencia.Error(StatusCodes.Status400BadRequest, "DEMASIADOS_CORREOS", "Indica hasta cinco correos.");
            if (p.Activo && correos.Length == 0)
                return Licencia.Error(StatusCodes.Status400BadRequest, "SIN_DESTINATARIOS", "Indica al menos un correo para enviar el resumen.");
            if (p.MinutoDelDia is < 0 or >= 24 * 60)
                return Licencia.Error(StatusCodes.Status400BadRequest, "HORA_INVALIDA", "Indica una hora del día.");
            if (!TimeZoneInfo.TryFindSystemTimeZoneById(p.ZonaHoraria, out _))
                return Licencia.Error(StatusCodes.Status400BadRequest, "ZONA_INVALIDA", "La zona horaria no existe.");
            lock (datos)
            {
                if (Revisar(contexto, datos, empresaId) is { } error) return error;
                datos.PreferenciasCorreo = new() { Activo = p.Activo, Destinatarios = string.Join(", ", correos), ZonaHoraria = p.ZonaHoraria, MinutoDelDia = p.MinutoDelDia };
                return Results.Json(datos.PreferenciasCorreo);
            }
        });

        correo.MapGet("vista", (string? empresaId, DateOnly fecha, HttpContext contexto, DatosApi datos) =>
        {
            lock (datos) return Revisar(contexto, datos, empresaId) ?? Results.Json(datos.ResumenDiario(fecha));
        });
    }

    /// <summary>The company's own settings (the client sends its id, or none), for a user who configures the company.</summary>
    static IResult? Revisar(HttpContext contexto, DatosApi datos, string? empresaId)
    {
        return UsuariosRutas.OtraEmpresa(datos, empresaId) ?? (contexto.Usuario().Permisos.GetValueOrDefault("empresa.configuracion") ? null
            : Licencia.Error(StatusCodes.Status403Forbidden, "SIN_PERMISO", "Tu usuario no tiene permiso para configurar la empresa."));
    }
}
