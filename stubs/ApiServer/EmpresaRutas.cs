// Stand-in API server: the company profile that its portal edits (api/perfil-empresa): what PUT
// saved, GET returns; its name and RFC become the company's own, which sessions and tickets show.
using System.ComponentModel.DataAnnotations;
using System.Net.Mail;
using System.Text.RegularExpressions;
using SelneVik.Contracts;

namespace SelneVik.ApiServer;

public static class EmpresaRutas
{
    public static void MapEmpresa(this IEndpointRouteBuilder app)
    {
        var perfil = app.MapGroup("api/perfil-empresa").RequiereModulo(null);

        perfil.MapGet("", (string? empresaId, DatosApi datos) =>
        {
            lock (datos) return UsuariosRutas.OtraEmpresa(datos, empresaId) ?? Results.Json(datos.PerfilActual);
        });

        perfil.MapPut("", (string? empresaId, PerfilEmpresa p, HttpContext h, DatosApi datos) =>
        {
            lock (datos)
            {
                if (UsuariosRutas.OtraEmpresa(datos, empresaId) is { } otra) return otra;
                if (!h.Usuario().Permisos.GetValueOrDefault("empresa.configuracion"))
                    return Licencia.Error(StatusCodes.Status403Forbidden, "SIN_PERMISO", "Tu usuario no puede cambiar la configuración de la empresa.");
                (p.Nombre, p.Rfc) = (p.Nombre?.Trim() ?? "", p.Rfc?.Trim().ToUpperInvariant() ?? "");
                if (Revisar(p) is { } mensaje) return Licencia.Error(StatusCodes.Status400BadRequest, "PERFIL_INVALIDO", mensaje);
                datos.Perfil = p;
                (datos.Empresa.Nombre, datos.Empresa.Rfc) = (p.Nombre, p.Rfc);
                return Results.Json(p);
            }
        });
    }

    /// <summary>The fields' limits, a Mexican RFC (12 characters for a company, 13 for a person), a valid e-mail and logo.</summary>
    static string? Revisar(PerfilEmpresa p)
    {
        var errores = new List<ValidationResult>();
        if (!Validator.TryValidateObject(p, new ValidationContext(p), errores, true)) return $"El campo {errores[0].MemberNames.FirstOrDefault()} excede su longitud máxima.";
        if (p.Nombre.Length == 0) return "Escribe el nombre comercial.";
        if (!Regex.IsMatch(p.Rfc, @"^[A-ZÑ&]{3,4}\d{6}[A-Z\d]{3}$")) return "El RFC no es válido: 12 caracteres para persona moral o 13 para persona física.";
        if (!string.IsNullOrWhiteSpace(p.Email) && !MailAddress.TryCreate(p.Email.Trim(), out _)) return "El correo de contacto no es válido.";
        return PerfilEmpresa.LogoValido(p.LogotipoUrl) ? null : "El logotipo debe ser un PNG o JPG de hasta 256 KB.";
    }
}
