// Stand-in for the API server's data: the company's users as its portal administers them (a
// deleted user keeps its history but leaves the list, and its operations may pass to another
// user), the staff's work shifts and the company profile that the portal edits.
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

    public List<HorarioDatos> Horarios { get; set; } = [];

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

    public HorarioInfo InfoHorario(HorarioDatos h) => new()
    {
        Id = h.Id, Usuario = Usuarios.FirstOrDefault(u => u.Id == h.UsuarioId)?.Nombre ?? "", Sucursal = Sucursales.FirstOrDefault(s => s.Id == h.SucursalId)?.Nombre ?? "",
        Inicio = h.Inicio, Fin = h.Fin, Nota = h.Nota, Publicado = h.PublicadoEn != null, PublicadoEn = h.PublicadoEn
    };

    /// <summary>A register shift as the history lists it: who opened it, and its difference once closed.</summary>
    public TurnoCajaInfo InfoTurnoCaja(TurnoCajaDatos t)
    {
        var caja = Cajas.FirstOrDefault(c => c.Id == t.CajaId);
        return new TurnoCajaInfo
        {
            Id = t.Id, Caja = caja?.Nombre ?? "", Sucursal = Sucursales.FirstOrDefault(s => s.Id == caja?.SucursalId)?.Nombre ?? "",
            Usuario = Usuarios.FirstOrDefault(u => u.Id == t.UsuarioId)?.Nombre ?? "", FechaApertura = t.FechaApertura, FondoInicial = t.FondoInicial,
            FechaCierre = t.Cierre?.FechaCierre, Diferencia = t.Cierre?.Diferencia, Estatus = t.Cierre == null ? "ABIERTO" : "CERRADO"
        };
    }
}

/// <summary>A work shift planned for a user at a branch; a draft until published.</summary>
public sealed class HorarioDatos
{
    public Guid Id { get; set; }
    public Guid UsuarioId { get; set; }
    public Guid SucursalId { get; set; }
    public DateTime Inicio { get; set; }
    public DateTime Fin { get; set; }
    public string? Nota { get; set; }
    public DateTime? PublicadoEn { get; set; }
}
