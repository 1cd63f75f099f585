// Stand-in for the API server's data: the company's users as its portal administers them (a
// deleted user keeps its history but leaves the list, and its operations may pass to another
// user) and the company profile that the portal edits.
using SelneVik.Contracts;
using SelneVik.Shared.Dto;

namespace SelneVik.ApiServer;

public sealed partial class DatosApi
{
    /// <summary>The profile as last saved; until then, the company's name and RFC and its main branch's address and telephone.</summary>
    public PerfilEmpresa? Perfil { get; set; }

    public PerfilEmpresa PerfilActual => Perfil ?? new PerfilEmpresa
    {
        Nombre = Empresa.Nombre, Rfc = Empresa.Rfc,
        Direccion = Sucursales.FirstOrDefault(s => s.EsPrincipal)?.Direccion, Telefono = Sucursales.FirstOrDefault(s => s.EsPrincipal)?.Telefono
    };

    public IEnumerable<UsuarioDatos> UsuariosVigentes => Usuarios.Where(u => !u.Eliminado);

    public UsuarioInfo InfoUsuario(UsuarioDatos u) => new()
    {
        Id = u.Id, Nombre = u.Nombre, Email = u.Email, Activo = u.Activo, SucursalId = u.SucursalId,
        Sucursal = Sucursales.FirstOrDefault(s => s.Id == u.SucursalId)?.Nombre, AccesoWeb = u.AccesoWeb, AccesoPos = u.AccesoPos,
        PuedeVerTodasSucursales = u.PuedeVerTodasSucursales, PuedeAutorizarDescuentos = u.PuedeAutorizarDescuentos,
        PuedeModificarInventario = u.PuedeModificarInventario, PuedeGestionarCaja = u.PuedeGestionarCaja,
        Permisos = new(u.Permisos, StringComparer.OrdinalIgnoreCase)
    };

    /// <summary>Passes a user's sales and the register shifts it opened to another user.</summary>
    public void ReasignarOperaciones(Guid de, Guid a)
    {
        foreach (var venta in VentasPos.Where(v => v.UsuarioId == de)) venta.UsuarioId = a;
        foreach (var turno in TurnosCaja.Where(t => t.UsuarioId == de)) turno.UsuarioId = a;
    }
}
