// Stand-in for the API server's data: the in-memory store that the stand-in API server
// (stubs/ApiServer) works on, seeded at its start from datos.json. Not the real server's store.
using System.Security.Cryptography;
using System.Text.Json;
using SelneVik.Contracts.Facturacion;
using SelneVik.Shared.Dto;

namespace SelneVik.ApiServer;

/// <summary>
/// Everything the stand-in knows: one company with its branch, registers, warehouse, users,
/// catalogue, stock and restaurant set-up, plus sessions and the licence state. Handlers lock the
/// instance while they read or change it.
/// </summary>
public sealed partial class DatosApi
{
    public EmpresaDatos Empresa { get; set; } = new();
    public List<PlanComercial> Planes { get; set; } = [];
    public List<ModuloComercialInfo> Modulos { get; set; } = [];
    public List<Sucursal> Sucursales { get; set; } = [];
    public List<CajaInfo> Cajas { get; set; } = [];
    public List<AlmacenInfo> Almacenes { get; set; } = [];
    public List<UsuarioDatos> Usuarios { get; set; } = [];
    public List<SimpleCatalogo> Categorias { get; set; } = [];
    public List<SimpleCatalogo> Marcas { get; set; } = [];
    public List<SimpleCatalogo> Unidades { get; set; } = [];
    public List<Producto> Productos { get; set; } = [];
    /// <summary>Barcode → product id.</summary>
    public Dictionary<string, Guid> CodigosBarras { get; set; } = [];
    public List<ExistenciaDatos> Existencias { get; set; } = [];
    public List<AreaDatos> Areas { get; set; } = [];
    public List<MesaDatos> Mesas { get; set; } = [];
    public List<ZonaCocinaDatos> ZonasCocina { get; set; } = [];

    /// <summary>Bearer token → user id.</summary>
    readonly Dictionary<string, Guid> sesiones = [];

    // The licence state is private and has no setter, so no seed value can reach it: only the two
    // test methods below change it, and the program never calls them.
    DateTime? pagadaHasta;
    readonly HashSet<string> modulosContratados = new(StringComparer.OrdinalIgnoreCase);

    public static DatosApi Cargar(string archivo) =>
        JsonSerializer.Deserialize<DatosApi>(File.ReadAllText(archivo), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

    /// <summary>Test only: marks the company paid for a month from now, or for the time given.</summary>
    public void MarcarPagada(TimeSpan? vigencia = null)
    {
        lock (this) pagadaHasta = vigencia is { } v ? DateTime.UtcNow + v : DateTime.UtcNow.AddMonths(1);
    }

    /// <summary>Test only: contracts a module for the company as an add-on.</summary>
    public void ContratarModulo(string clave)
    {
        lock (this) modulosContratados.Add(clave);
    }

    public bool LicenciaVigente => pagadaHasta > DateTime.UtcNow;
    public DateTime? PagadaHasta => pagadaHasta;
    public IReadOnlyCollection<string> ModulosContratados => modulosContratados;

    public PlanComercial? PlanEmpresa => Planes.FirstOrDefault(p => p.Id == Empresa.PlanId);

    public bool IncluidoEnPlan(string clave) => PlanEmpresa?.ModulosIncluidos.Any(m => m.Clave == clave) == true;

    /// <summary>A module runs only while the licence is in force and the plan or an add-on has it.</summary>
    public bool ModuloDisponible(string clave) =>
        LicenciaVigente && (IncluidoEnPlan(clave) || modulosContratados.Contains(clave));

    public string NuevaSesion(Guid usuarioId)
    {
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        sesiones[token] = usuarioId;
        return token;
    }

    public UsuarioDatos? UsuarioDeToken(string token) =>
        sesiones.TryGetValue(token, out var id) ? Usuarios.Concat(AdministradoresPlataforma).FirstOrDefault(u => u.Id == id && u.Activo) : null;

    public void CerrarSesion(string token) => sesiones.Remove(token);

    public void CerrarSesiones(Guid usuarioId)
    {
        foreach (var token in sesiones.Where(s => s.Value == usuarioId).Select(s => s.Key).ToList())
            sesiones.Remove(token);
    }
}

public sealed class EmpresaDatos
{
    public Guid Id { get; set; }
    public string Nombre { get; set; } = "";
    public string Rfc { get; set; } = "";
    public bool ModoPrueba { get; set; }
    public Guid? PlanId { get; set; }
    public int SucursalesExtra { get; set; }
    public int UsuariosPorSucursal { get; set; } = 5;
    /// <summary>A card checkout started and never paid (the stand-in processor never pays).</summary>
    public Guid? CheckoutPendiente { get; set; }
    public AmpliacionInfo? Ampliacion { get; set; }
    public List<CargoMoraInfo> Cargos { get; set; } = [];
}

public sealed class UsuarioDatos
{
    public Guid Id { get; set; }
    public string Nombre { get; set; } = "";
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public bool Activo { get; set; } = true;
    public Guid? SucursalId { get; set; }
    public bool PuedeVerTodasSucursales { get; set; }
    public bool PuedeAutorizarDescuentos { get; set; }
    public bool PuedeModificarInventario { get; set; }
    public bool PuedeGestionarCaja { get; set; }
    public Dictionary<string, bool> Permisos { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public bool AccesoWeb { get; set; } = true;
    public bool AccesoPos { get; set; } = true;
    /// <summary>Deleted from the portal: it stays for its history but no longer signs in or counts.</summary>
    public bool Eliminado { get; set; }
}

public sealed class ExistenciaDatos
{
    public Guid AlmacenId { get; set; }
    public Guid ProductoId { get; set; }
    public decimal Cantidad { get; set; }
}

public sealed class AreaDatos
{
    public Guid Id { get; set; }
    public Guid SucursalId { get; set; }
    public string Nombre { get; set; } = "";
    public int Orden { get; set; }
}

public sealed class MesaDatos
{
    public Guid Id { get; set; }
    public Guid SucursalId { get; set; }
    public Guid AreaId { get; set; }
    public string Nombre { get; set; } = "";
    public int Capacidad { get; set; }
    public int Orden { get; set; }
}

public sealed class ZonaCocinaDatos
{
    public Guid Id { get; set; }
    public Guid SucursalId { get; set; }
    public string Nombre { get; set; } = "";
    public int Orden { get; set; }
    public List<Guid> Productos { get; set; } = [];
}
