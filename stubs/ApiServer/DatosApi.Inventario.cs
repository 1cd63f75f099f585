// Stand-in for the API server's data: the kardex (every stock movement with the balance after it),
// the inventory counts, the direct purchases with their receipt photos, and the expense
// categories. Stock itself stays in DatosApi.Existencias, which the sales lower too.
using SelneVik.Contracts;
using SelneVik.Shared.Dto;

namespace SelneVik.ApiServer;

public sealed partial class DatosApi
{
    public List<KardexDatos> Kardex { get; set; } = [];
    public List<CorteInventarioDto> CortesInventario { get; set; } = [];
    public List<CompraDirectaDatos> ComprasDirectas { get; set; } = [];
    public List<CategoriaGastoDto> CategoriasGasto { get; set; } = [];

    public decimal Existencia(Guid productoId, Guid almacenId) =>
        Existencias.FirstOrDefault(e => e.ProductoId == productoId && e.AlmacenId == almacenId)?.Cantidad ?? 0;

    /// <summary>
    /// Moves a product's stock in a warehouse by a signed quantity and writes the kardex row with
    /// the balance after it.
    /// </summary>
    public void MoverExistencia(Guid productoId, Guid almacenId, decimal cantidad, string tipo, string? nota, string? referencia = null, decimal? costo = null)
    {
        var existencia = Existencias.FirstOrDefault(e => e.ProductoId == productoId && e.AlmacenId == almacenId);
        if (existencia == null) Existencias.Add(existencia = new ExistenciaDatos { ProductoId = productoId, AlmacenId = almacenId });
        existencia.Cantidad += cantidad;
        Kardex.Add(new KardexDatos
        {
            ProductoId = productoId, AlmacenId = almacenId,
            Movimiento = new MovimientoInventario
            {
                Id = Guid.NewGuid(), Fecha = DateTime.UtcNow, TipoMovimiento = tipo, Cantidad = cantidad, SaldoExistencia = existencia.Cantidad,
                CostoUnitario = costo ?? Productos.FirstOrDefault(p => p.Id == productoId)?.Costo ?? 0, Nota = nota, Referencia = referencia
            }
        });
    }

    /// <summary>A count of every product the warehouse holds, with the stock it has now.</summary>
    public CorteInventarioDto NuevoCorte(Guid almacenId, string? nota)
    {
        var corte = new CorteInventarioDto
        {
            Id = Guid.NewGuid(), AlmacenId = almacenId, Estado = "ABIERTO", IniciadoEn = DateTime.UtcNow, Nota = nota,
            Lineas = Existencias.Where(e => e.AlmacenId == almacenId).Join(Productos, e => e.ProductoId, p => p.Id, (e, p) => new CorteInventarioLineaDto
            {
                ProductoId = p.Id, Producto = p.Nombre, Codigo = p.CodigoInterno, ExistenciaInicial = e.Cantidad, CostoUnitario = p.Costo,
                UnidadMedida = Unidades.FirstOrDefault(u => u.Id == p.UnidadMedidaId)?.Nombre ?? "Sin unidad"
            }).OrderBy(l => l.Producto).ToList()
        };
        CortesInventario.Add(corte);
        return corte;
    }

    /// <summary>Closes a count: each difference between counted and initial stock becomes an adjustment.</summary>
    public void CerrarCorte(CorteInventarioDto corte)
    {
        foreach (var l in corte.Lineas.Where(l => l.Diferencia != 0))
            MoverExistencia(l.ProductoId, corte.AlmacenId, l.Diferencia, "CONTEO", corte.Nota, "Corte de inventario");
        corte.Estado = "CERRADO";
        corte.CerradoEn = DateTime.UtcNow;
    }
}

public sealed class KardexDatos
{
    public Guid ProductoId { get; set; }
    public Guid AlmacenId { get; set; }
    public MovimientoInventario Movimiento { get; set; } = new();
}

public sealed class CompraDirectaDatos
{
    public CompraDirectaRegistrada Compra { get; set; } = null!;
    public string? Foto { get; set; }
    public string? CategoriaGasto { get; set; }
}
