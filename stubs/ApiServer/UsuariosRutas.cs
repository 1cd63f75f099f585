// Stand-in API server: the company's users as its portal administers them (api/acceso/usuarios*):
// the list, the capacity the plan leaves, create, edit, delete (its operations may pass to another
// user), active state and a new password. Only a user who sees every branch administers them; the
// optional empresaId must name the stand-in's company.
using System.Net.Mail;

namespace SelneVik.ApiServer;

/// <summary>
/// Maps user administration onto the shared in-memory DatosApi and locks it in each handler. Every
/// write first runs checks joined with ??, each giving an error IResult or null, so the first
/// failure is the reply and later checks don't run. Edits keep any access flag left out and replace
/// permissions only when sent. They end the edited user's sessions unless that user made the
/// change; deleting, deactivating and setting a password always end them. Deletion can first move
/// the user's operations to another active user, and then marks the user deleted and inactive.
/// Nobody may delete or deactivate their own account.
/// </summary>
public static class UsuariosRutas
{
    public sealed record NuevoUsuario(Guid? EmpresaId, string? Nombre, string? Email, string? Password, Guid? SucursalId, bool PuedeVerTodasSucursales,
        bool AccesoWeb, bool AccesoPos, bool PuedeAutorizarDescuentos, bool PuedeModificarInventario, bool PuedeGestionarCaja, Dictionary<string, bool>? Permisos);
    public sealed record CambioUsuario(string? Nombre, string? Email, Guid? SucursalId, bool PuedeVerTodasSucursales, bool? AccesoWeb, bool? AccesoPos,
        bool? PuedeAutorizarDescuentos, bool? PuedeModificarInventario, bool? PuedeGestionarCaja, Dictionary<string, bool>? Permisos);
    public sealed record Eliminacion(Guid? ReasignarAUsuarioId);
    public sealed record NuevaPassword(string? Nueva);

    public static void MapUsuarios(this IEndpointRouteBuilder app)
    {
        var usuarios = app.MapGroup("api/acceso/usuarios").RequiereModulo(null);

        usuarios.MapGet("", (string? empresaId, DatosApi datos) =>
        {
            lock (datos) return OtraEmpresa(datos, empresaId) ?? Results.Json(datos.UsuariosVigentes.OrderBy(u => u.Nombre).Select(datos.InfoUsuario).ToList());
        });

        usuarios.MapGet("capacidad", (string? empresaId, DatosApi datos) =>
        {
            lock (datos) return OtraEmpresa(datos, empresaId) ?? Results.Json(EstructuraRutas.Capacidad(datos));
        });

        usuarios.MapPost("", (NuevoUsuario r, HttpContext h, DatosApi datos) =>
        {
            lock (datos)
            {
                if ((Administrador(h) ?? OtraEmpresa(datos, r.EmpresaId?.ToString()) ?? Revisar(datos, null, r.Nombre, r.Email, r.SucursalId, r.PuedeVerTodasSucursales, r.AccesoWeb, r.AccesoPos)
                    ?? Password(r.Password)) is { } error) return error;
                if (!EstructuraRutas.Capacidad(datos).PuedeCrearUsuarios)
                    return Licencia.Error(StatusCodes.Status409Conflict, "CAPACIDAD_USUARIOS", "No hay capacidad disponible para otro usuario en tu plan.");
                var u = new UsuarioDatos { Id = Guid.NewGuid(), Password = r.Password!, Permisos = new(r.Permisos ?? [], StringComparer.OrdinalIgnoreCase) };
                Asignar(u, r.Nombre!, r.Email!, r.SucursalId, r.PuedeVerTodasSucursales, r.AccesoWeb, r.AccesoPos, r.PuedeAutorizarDescuentos, r.PuedeModificarInventario, r.PuedeGestionarCaja);
                datos.Usuarios.Add(u);
                return Results.Json(datos.InfoUsuario(u));
            }
        });

        // A change of access ends the user's other sessions.
        usuarios.MapPut("{id:guid}", (Guid id, CambioUsuario r, HttpContext h, DatosApi datos) =>
        {
            lock (datos)
            {
                if ((Administrador(h) ?? Existe(datos, id)) is { } error) return error;
                var u = datos.UsuariosVigentes.First(x => x.Id == id);
                if (Revisar(datos, id, r.Nombre, r.Email, r.SucursalId, r.PuedeVerTodasSucursales, r.AccesoWeb ?? u.AccesoWeb, r.AccesoPos ?? u.AccesoPos) is { } invalido) return invalido;
                Asignar(u, r.Nombre!, r.Email!, r.SucursalId, r.PuedeVerTodasSucursales, r.AccesoWeb ?? u.AccesoWeb, r.AccesoPos ?? u.AccesoPos,
                    r.PuedeAutorizarDescuentos ?? u.PuedeAutorizarDescuentos, r.PuedeModificarInventario ?? u.PuedeModificarInventario, r.PuedeGestionarCaja ?? u.PuedeGestionarCaja);
                if (r.Permisos != null) u.Permisos = new(r.Permisos, StringComparer.OrdinalIgnoreCase);
                if (u.Id != h.Usuario().Id) datos.CerrarSesiones(u.Id);
                return Results.Json(datos.InfoUsuario(u));
            }
        });

        usuarios.MapPost("{id:guid}/eliminar", (Guid id, Eliminacion r, HttpContext h, DatosApi datos) =>
        {
            lock (datos)
            {
                if ((Administrador(h) ?? Existe(datos, id) ?? Propia(h, id, "eliminar")) is { } error) return error;
                if (r.ReasignarAUsuarioId is { } destino)
                {
                    if (destino == id || !datos.UsuariosVigentes.Any(u => u.Id == destino && u.Activo))
                        return Licencia.Error(StatusCodes.Status400BadRequest, "REASIGNACION_INVALIDA", "Elige un usuario activo para reasignar las operaciones.");
                    datos.ReasignarOperaciones(id, destino);
                }
                var u = datos.UsuariosVigentes.First(x => x.Id == id);
                u.Eliminado = true;
                u.Activo = false;
                datos.CerrarSesiones(id);
                return Results.Json(true);
            }
        });

        usuarios.MapPost("{id:guid}/estado", (Guid id, bool activo, HttpContext h, DatosApi datos) =>
        {
            lock (datos)
            {
                if ((Administrador(h) ?? Existe(datos, id) ?? (activo ? null : Propia(h, id, "desactivar"))) is { } error) return error;
                datos.UsuariosVigentes.First(u => u.Id == id).Activo = activo;
                if (!activo) datos.CerrarSesiones(id);
                return Results.Json(true);
            }
        });

        // The administrator sets it without the old one; the user's sessions end.
        usuarios.MapPost("{id:guid}/password", (Guid id, NuevaPassword r, HttpContext h, DatosApi datos) =>
        {
            lock (datos)
            {
                if ((Administrador(h) ?? Existe(datos, id) ?? Password(r.Nueva)) is { } error) return error;
                datos.UsuariosVigentes.First(u => u.Id == id).Password = r.Nueva!;
                datos.CerrarSesiones(id);
                return Results.Json(true);
            }
        });
    }

    /// <summary>
    /// The portal names a company only for a platform session; here it must be the stand-in's one.
    /// The client sends "empresaId=" empty for none, which a Guid? parameter would refuse.
    /// </summary>
    public static IResult? OtraEmpresa(DatosApi datos, string? empresaId) =>
        !string.IsNullOrEmpty(empresaId) && !(Guid.TryParse(empresaId, out var id) && id == datos.Empresa.Id)
            ? Licencia.Error(StatusCodes.Status404NotFound, "EMPRESA_NO_ENCONTRADA", "La empresa no existe.")
            : null;

    internal static IResult? Administrador(HttpContext h, string mensaje = "La administración de usuarios requiere acceso a toda la empresa.") =>
        h.Usuario().PuedeVerTodasSucursales ? null : Licencia.Error(StatusCodes.Status403Forbidden, "SIN_PERMISO", mensaje);

    static IResult? Existe(DatosApi datos, Guid id) =>
        datos.UsuariosVigentes.Any(u => u.Id == id) ? null
            : Licencia.Error(StatusCodes.Status404NotFound, "USUARIO_NO_ENCONTRADO", "El usuario no existe.");

    static IResult? Propia(HttpContext h, Guid id, string accion) =>
        h.Usuario().Id == id ? Licencia.Error(StatusCodes.Status409Conflict, "CUENTA_PROPIA", $"No puedes {accion} tu propia cuenta.") : null;

    static IResult? Password(string? password) =>
        password is { Length: >= 12 and <= 128 } ? null
            : Licencia.Error(StatusCodes.Status400BadRequest, "PASSWORD_INVALIDA", "La contraseña debe tener entre 12 y 128 caracteres.");

    static IResult? Revisar(DatosApi datos, Guid? id, string? nombre, string? email, Guid? sucursalId, bool todas, bool web, bool pos)
    {
        if (string.IsNullOrWhiteSpace(nombre) || nombre.Trim().Length > 150)
            return Licencia.Error(StatusCodes.Status400BadRequest, "NOMBRE_INVALIDO", "Escribe el nombre del usuario (hasta 150 caracteres).");
        if (string.IsNullOrWhiteSpace(email))
            return Licencia.Error(StatusCodes.Status400BadRequest, "CORREO_REQUERIDO", "Escribe el correo del usuario.");
        if (email.Trim().Length > 254 || !MailAddress.TryCreate(email.Trim(), out var correo) || correo.Address != email.Trim())
            return Licencia.Error(StatusCodes.Status400BadRequest, "CORREO_INVALIDO", "El correo del usuario no es válido.");
        if (datos.UsuariosVigentes.Any(u => u.Id != id && string.Equals(u.Email, email.Trim(), StringComparison.OrdinalIgnoreCase)))
            return Licencia.Error(StatusCodes.Status409Conflict, "CORREO_DUPLICADO", "Ya existe un usuario con ese correo.");
        if (!todas && !datos.Sucursales.Any(s => s.Id == sucursalId && s.Activa))
            return Licencia.Error(StatusCodes.Status400BadRequest, "SUCURSAL_INVALIDA", "Selecciona una sucursal activa o da acceso a todas.");
        return web || pos ? null : Licencia.Error(StatusCodes.Status400BadRequest, "SIN_ACCESO", "Habilita al menos un acceso.");
    }

    /// <summary>With access to every branch the user keeps the home branch it had, if any.</summary>
    static void Asignar(UsuarioDatos u, string nombre, string email, Guid? sucursalId, bool todas, bool web, bool pos, bool descuentos, bool inventario, bool caja)
    {
        (u.Nombre, u.Email, u.SucursalId, u.PuedeVerTodasSucursales, u.AccesoWeb, u.AccesoPos) = (nombre.Trim(), email.Trim(), todas ? sucursalId ?? u.SucursalId : sucursalId, todas, web, pos);
        (u.PuedeAutorizarDescuentos, u.PuedeModificarInventario, u.PuedeGestionarCaja) = (descuentos, inventario, caja);
    }
}
