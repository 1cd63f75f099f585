// Stand-in API server: the company's modules and plan limits (api/capacidades,
// api/estructura/capacidad) and its branches, registers and warehouses (api/estructura/*).
using SelneVik.Contracts;
using SelneVik.Shared.Dto;

namespace SelneVik.ApiServer;

public static class EstructuraRutas
{
    public static void MapEstructura(this IEndpointRouteBuilder app)
    {
        // Each module of the catalogue, and whether the company may use it now.
        app.MapGet("api/capacidades", (Guid? sucursalId, DatosApi datos) =>
        {
            lock (datos)
                return datos.Modulos.Where(m => m.Activo).Select(m => new CapacidadModulo(m.Clave, m.Nombre, m.Descripcion,
                    datos.IncluidoEnPlan(m.Clave), datos.ModulosContratados.Contains(m.Clave), true, datos.ModuloDisponible(m.Clave))).ToList();
        });

        app.MapGet("api/estructura/capacidad", (DatosApi datos) => { lock (datos) return Capacidad(datos); });

        var estructura = app.MapGroup("api/estructura").RequiereModulo(null);
        estructura.MapGet("sucursales", (DatosApi datos) => { lock (datos) return datos.Sucursales.ToList(); });
        estructura.MapGet("cajas", (Guid? sucursalId, DatosApi datos) =>
        {
            lock (datos) return datos.Cajas.Where(c => sucursalId == null || c.SucursalId == sucursalId).ToList();
        });
        estructura.MapGet("almacenes", (DatosApi datos) => { lock (datos) return datos.Almacenes.ToList(); });
    }

    /// <summary>
    /// Branches, registers and users the plan covers against those registered; an inactive user
    /// still takes a place, a deleted one does not.
    /// </summary>
    public static CapacidadEmpresa Capacidad(DatosApi datos)
    {
        var plan = datos.PlanEmpresa;
        var vigente = datos.LicenciaVigente;
        var sucursalesContratadas = (plan?.MaxSucursales ?? 0) + datos.Empresa.SucursalesExtra;
        var cajasPorSucursal = plan?.MaxCajas ?? 0;
        var sucursales = datos.Sucursales.Where(s => s.Activa).ToList();
        var capacidad = new CapacidadEmpresa
        {
            LicenciaVigente = vigente,
            SucursalesContratadas = sucursalesContratadas,
            SucursalesRegistradas = sucursales.Count,
            CajasPorSucursal = cajasPorSucursal,
            UsuariosContratados = sucursalesContratadas * datos.Empresa.UsuariosPorSucursal,
            UsuariosRegistrados = datos.Usuarios.Count(u => !u.Eliminado),
            Sucursales = sucursales.Select(s =>
            {
                var cajas = datos.Cajas.Count(c => c.SucursalId == s.Id && c.Activa);
                return new CapacidadCajasSucursal(s.Id, s.Nombre, cajas, cajasPorSucursal, vigente && cajas < cajasPorSucursal);
            }).ToList()
        };
        capacidad.PuedeCrearSucursales = vigente && capacidad.SucursalesRegistradas < sucursalesContratadas;
        capacidad.PuedeCrearUsuarios = vigente && capacidad.UsuariosRegistrados < capacidad.UsuariosContratados;
        if (!vigente) capacidad.Avisos.Add("La licencia no está vigente: contrata o renueva tu plan para operar.");
        if (capacidad.SucursalesRegistradas > sucursalesContratadas)
            capacidad.Avisos.Add($"Tienes {capacidad.SucursalesRegistradas} sucursales activas y tu plan cubre {sucursalesContratadas}.");
        foreach (var s in capacidad.Sucursales.Where(s => s.CajasRegistradas > s.CajasContratadas))
            capacidad.Avisos.Add($"{s.Nombre} tiene {s.CajasRegistradas} cajas activas y tu plan cubre {s.CajasContratadas}.");
        if (capacidad.UsuariosRegistrados > capacidad.UsuariosContratados)
            capacidad.Avisos.Add($"Tienes {capacidad.UsuariosRegistrados} usuarios registrados y tu plan cubre {capacidad.UsuariosContratados}.");
        return capacidad;
    }
}
