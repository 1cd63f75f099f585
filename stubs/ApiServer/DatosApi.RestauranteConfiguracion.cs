// Stand-in for the API server's data: the restaurant's set-up (areas, tables, kitchen zones and the
// products each one prepares) on the same lists the restaurant screen reads, and the products a
// branch paused for the restaurant.
using SelneVik.Contracts;

namespace SelneVik.ApiServer;

public sealed partial class DatosApi
{
    public List<PausaDatos> Pausas { get; set; } = [];

    /// <summary>A pause lasts until it is lifted, or to the end of the day it was made on.</summary>
    public bool Pausado(Guid sucursal, Guid producto) =>
        Pausas.Any(p => p.SucursalId == sucursal && p.ProductoId == producto && (p.Hasta is null || p.Hasta > DateTime.Now));

    public void Pausar(Guid sucursal, Guid producto, PausarProductoRestauranteRequest q)
    {
        var p = Productos.FirstOrDefault(x => x.Id == producto && x.Activo) ?? throw new KeyNotFoundException("El producto no está en el catálogo.");
        Pausas.RemoveAll(x => x.SucursalId == sucursal && x.ProductoId == producto);
        if (!q.Pausar) return;
        if (string.IsNullOrWhiteSpace(q.Motivo)) throw new InvalidOperationException($"Indica por qué se pausa {p.Nombre}.");
        Pausas.Add(new PausaDatos { SucursalId = sucursal, ProductoId = producto, Motivo = q.Motivo.Trim(), Hasta = q.HastaFinDelDia ? DateTime.Today.AddDays(1) : null });
    }

    public AreaRestauranteDto CrearArea(Guid sucursal, CrearAreaRestauranteRequest q)
    {
        var (nombre, orden) = Nuevo(Areas.Where(a => a.SucursalId == sucursal).Select(a => (a.Nombre, a.Orden)), q.Nombre, q.Orden);
        var area = new AreaDatos { Id = Guid.NewGuid(), SucursalId = sucursal, Nombre = nombre, Orden = orden };
        Areas.Add(area);
        return new AreaRestauranteDto(area.Id, area.Nombre, area.Orden, 0);
    }

    /// <summary>An area goes with its tables, unless one of them still has an open account.</summary>
    public void EliminarArea(Guid sucursal, Guid area)
    {
        var a = Areas.FirstOrDefault(x => x.Id == area && x.SucursalId == sucursal) ?? throw new KeyNotFoundException("El área no existe en esta sucursal.");
        var mesas = Mesas.Where(m => m.AreaId == a.Id).ToList();
        if (mesas.Any(m => Mesa(m).Estado != "LIBRE")) throw new InvalidOperationException($"{a.Nombre} tiene mesas con cuentas abiertas; se conserva hasta terminar el servicio.");
        mesas.ForEach(m => EliminarMesa(sucursal, m.Id));
        Areas.Remove(a);
    }

    /// <summary>A new table goes last in its area.</summary>
    public MesaRestauranteDto CrearMesa(Guid sucursal, Guid area, CrearMesaRestauranteRequest q)
    {
        var a = Areas.FirstOrDefault(x => x.Id == area && x.SucursalId == sucursal) ?? throw new KeyNotFoundException("El área no existe en esta sucursal.");
        var (nombre, _) = Nuevo(Mesas.Where(m => m.SucursalId == sucursal).Select(m => (m.Nombre, m.Orden)), q.Nombre, 0);
        var mesa = new MesaDatos
        {
            Id = Guid.NewGuid(), SucursalId = sucursal, AreaId = a.Id, Nombre = nombre, Capacidad = Capacidad(q.Capacidad),
            Orden = Mesas.Where(m => m.AreaId == a.Id).Select(m => m.Orden).DefaultIfEmpty().Max() + 1
        };
        Mesas.Add(mesa);
        return Mesa(mesa);
    }

    /// <summary>An order of 0 keeps the table where it is.</summary>
    public MesaRestauranteDto ActualizarMesa(Guid sucursal, Guid mesa, ActualizarMesaRestauranteRequest q)
    {
        var m = MesaDe(sucursal, mesa);
        m.Capacidad = Capacidad(q.Capacidad);
        if (q.Orden > 0) m.Orden = q.Orden;
        return Mesa(m);
    }

    public void EliminarMesa(Guid sucursal, Guid mesa)
    {
        var m = MesaDe(sucursal, mesa);
        if (Mesa(m).Estado != "LIBRE") throw new InvalidOperationException($"{m.Nombre} tiene una cuenta abierta.");
        Mesas.Remove(m);
        QrMesas.Remove(m.Id);
    }

    public ZonaCocinaDto CrearZona(Guid sucursal, CrearZonaCocinaRequest q)
    {
        var (nombre, orden) = Nuevo(ZonasCocina.Where(z => z.SucursalId == sucursal).Select(z => (z.Nombre, z.Orden)), q.Nombre, q.Orden);
        var zona = new ZonaCocinaDatos { Id = Guid.NewGuid(), SucursalId = sucursal, Nombre = nombre, Orden = orden };
        ZonasCocina.Add(zona);
        return new ZonaCocinaDto(zona.Id, zona.Nombre, zona.Orden, 0);
    }

    /// <summary>Lines already sent keep their zone; the zone's products go back to the general kitchen.</summary>
    public void EliminarZona(Guid sucursal, Guid zona) =>
        ZonasCocina.Remove(ZonasCocina.FirstOrDefault(z => z.Id == zona && z.SucursalId == sucursal) ?? throw new KeyNotFoundException("La zona no existe en esta sucursal."));

    public List<ProductoZonaCocinaDto> ProductosZonas(Guid sucursal) =>
        ZonasCocina.Where(z => z.SucursalId == sucursal).OrderBy(z => z.Orden)
            .SelectMany(z => z.Productos.Select(p => new ProductoZonaCocinaDto(p, Productos.FirstOrDefault(x => x.Id == p)?.Nombre ?? "", z.Id, z.Nombre))).ToList();

    /// <summary>Each product is prepared in one zone of the branch: assigning it moves it there.</summary>
    public void AsignarZona(Guid sucursal, AsignarProductosZonaCocinaRequest q)
    {
        var zona = ZonasCocina.FirstOrDefault(z => z.Id == q.ZonaCocinaId && z.SucursalId == sucursal) ?? throw new KeyNotFoundException("La zona no existe en esta sucursal.");
        var ids = q.ProductoIds.Distinct().ToList();
        if (ids.Count is 0 or > 500) throw new InvalidOperationException("Puedes asignar hasta 500 productos por operación.");
        if (ids.Any(id => Productos.All(p => p.Id != id))) throw new KeyNotFoundException("Un producto seleccionado no está en el catálogo.");
        ids.ForEach(id => QuitarZona(sucursal, id));
        zona.Productos.AddRange(ids);
    }

    public void QuitarZona(Guid sucursal, Guid producto)
    {
        foreach (var z in ZonasCocina.Where(z => z.SucursalId == sucursal)) z.Productos.Remove(producto);
    }

    MesaDatos MesaDe(Guid sucursal, Guid mesa) =>
        Mesas.FirstOrDefault(m => m.Id == mesa && m.SucursalId == sucursal) ?? throw new KeyNotFoundException("La mesa no existe en esta sucursal.");

    /// <summary>A name new among the branch's own (areas, tables or zones), and its place: the one given, else last.</summary>
    static (string Nombre, int Orden) Nuevo(IEnumerable<(string Nombre, int Orden)> propias, string? nombre, int orden)
    {
        var n = nombre?.Trim() is { Length: > 0 and <= 100 } texto ? texto : throw new InvalidOperationException("Escribe un nombre de hasta 100 caracteres.");
        var lista = propias.ToList();
        if (lista.Any(x => x.Nombre.Equals(n, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException($"Ya existe {n} en esta sucursal.");
        return (n, orden > 0 ? orden : lista.Select(x => x.Orden).DefaultIfEmpty().Max() + 1);
    }

    static int Capacidad(int capacidad) =>
        capacidad is >= 1 and <= 100 ? capacidad : throw new InvalidOperationException("La capacidad va de 1 a 100 lugares.");
}

public sealed class PausaDatos
{
    public Guid SucursalId { get; set; }
    public Guid ProductoId { get; set; }
    public string Motivo { get; set; } = "";
    /// <summary>Null: until it is lifted.</summary>
    public DateTime? Hasta { get; set; }
}
