// Stand-in API server: sign-in, sign-out and password change (api/acceso/*).
using SelneVik.Shared.Dto;

namespace SelneVik.ApiServer;

public static class AccesoRutas
{
    public sealed record Credenciales(string? Email, string? Password);
    public sealed record CambioPassword(string? Actual, string? Nueva);

    public static void MapAcceso(this IEndpointRouteBuilder app)
    {
        app.MapPost("api/acceso/entrar", (Credenciales c, DatosApi datos) =>
        {
            lock (datos)
            {
                var usuario = datos.Usuarios.Concat(datos.AdministradoresPlataforma).FirstOrDefault(u => !u.Eliminado && string.Equals(u.Email, c.Email?.Trim(), StringComparison.OrdinalIgnoreCase));
                if (usuario == null || usuario.Password != c.Password)
                    return Licencia.Error(StatusCodes.Status401Unauthorized, "CREDENCIALES_INVALIDAS", "Correo o contraseña incorrectos.");
                if (!usuario.Activo)
                    return Licencia.Error(StatusCodes.Status403Forbidden, "USUARIO_INACTIVO", "Tu usuario está desactivado. Consulta al administrador de tu empresa.");
                var token = datos.NuevaSesion(usuario.Id);
                return Results.Json(datos.EsAdminPlataforma(usuario) ? PlataformaRutas.Sesion(usuario, token) : Sesion(datos, usuario, token));
            }
        });

        app.MapPost("api/acceso/salir", (HttpContext contexto, DatosApi datos) =>
        {
            lock (datos) datos.CerrarSesion(contexto.Token());
            return Results.NoContent();
        });

        // A changed password ends every session of the user, this one included.
        app.MapPost("api/acceso/password", (CambioPassword c, HttpContext contexto, DatosApi datos) =>
        {
            var usuario = contexto.Usuario();
            lock (datos)
            {
                if (usuario.Password != c.Actual)
                    return Licencia.Error(StatusCodes.Status400BadRequest, "PASSWORD_INCORRECTA", "La contraseña actual no es correcta.");
                if (c.Nueva is not { Length: >= 12 and <= 128 })
                    return Licencia.Error(StatusCodes.Status400BadRequest, "PASSWORD_INVALIDA", "La nueva contraseña debe tener entre 12 y 128 caracteres.");
                usuario.Password = c.Nueva;
                datos.CerrarSesiones(usuario.Id);
                return Results.NoContent();
            }
        });
    }

    /// <summary>The session reply; a company whose licence is not in force may only use billing.</summary>
    static SesionAcceso Sesion(DatosApi datos, UsuarioDatos u, string token) => new()
    {
        Token = token,
        UsuarioId = u.Id,
        Nombre = u.Nombre,
        EmpresaId = datos.Empresa.Id,
        Empresa = datos.Empresa.Nombre,
        ModoPrueba = datos.Empresa.ModoPrueba,
        SoloFacturacion = !datos.LicenciaVigente,
        SucursalId = u.SucursalId,
        Permisos = new(u.Permisos, StringComparer.OrdinalIgnoreCase),
        PuedeVerTodasSucursales = u.PuedeVerTodasSucursales,
        PuedeAutorizarDescuentos = u.PuedeAutorizarDescuentos,
        PuedeModificarInventario = u.PuedeModificarInventario,
        PuedeGestionarCaja = u.PuedeGestionarCaja
    };
}
