using SelneVik.Contracts;
using SelneVik.Contracts.Offline;

namespace SelneVik.Tests;

public class PromocionesTests
{
    [Fact]
    public void Repartir_da_el_resto_a_la_ultima_linea_del_producto()
    {
        var p = Guid.NewGuid();
        var filas = new List<(Guid, decimal)> { (p, 10m), (p, 10m), (p, 10m) };
        var cuotas = CalculadoraPromociones.Repartir(filas, new Dictionary<Guid, DescuentoPromocion> { [p] = new(10m, "Promo") });
        Assert.Equal(new[] { 3.33m, 3.33m, 3.34m }, cuotas);
    }

    /// <summary>
    /// A combo of the product and Q (10%) takes one unit, then a 20% range takes the other two: the
    /// product's discount is 10 + 40, under both names.
    /// </summary>
    [Fact]
    public void Un_rango_despues_de_un_combo_suma_su_descuento()
    {
        Guid p = Guid.NewGuid(), q = Guid.NewGuid();
        var combo = Promocion("Combo", 2, "COMBO", (p, 1), (q, 1));
        combo.Valor = 10;
        var rango = Promocion("Rango", 1, "RANGO", (p, 1));
        rango.Valor = 20;
        var descuentos = CalculadoraPromociones.Calcular([new(p, 3, 100), new(q, 1, 50)], [combo, rango], DateTime.Now, Guid.NewGuid());
        Assert.Equal(new DescuentoPromocion(50m, "Combo, Rango"), descuentos[p]);
    }

    /// <summary>
    /// An account's product on two lines, at 100 and at 50, under a 10% promotion: the 15 of
    /// discount is shared between the lines, so the sale totals 135.
    /// </summary>
    [Fact]
    public void Un_producto_en_dos_renglones_de_una_cuenta_recibe_su_promocion_una_vez()
    {
        var p = Guid.NewGuid();
        var promocion = Promocion("Diez", 1, "VOLUMEN", (p, 1));
        promocion.Valor = 10;
        var snapshot = new PosSnapshot { Productos = [new() { Id = p, Precio = 100 }], Promociones = [promocion] };
        var venta = new VentaLocal
        {
            SnapshotId = snapshot.Id, ComandaId = Guid.NewGuid(), Fecha = DateTime.UtcNow,
            Items = [new() { ProductoId = p, Cantidad = 1, PrecioUnitario = 100 }, new() { ProductoId = p, Cantidad = 1, PrecioUnitario = 50 }],
            Pagos = [new() { Monto = 135, MontoRecibido = 135 }]
        };
        Assert.Equal(135m, CalculoLocal.Calcular(snapshot, venta).Total);
    }

    static PromocionDto Promocion(string nombre, int prioridad, string tipo, params (Guid Producto, decimal Cantidad)[] productos) => new()
    {
        Id = Guid.NewGuid(), Nombre = nombre, Prioridad = prioridad, Tipo = tipo,
        Desde = DateOnly.MinValue, Hasta = DateOnly.MaxValue, HoraFin = new(23, 59, 59),
        Productos = productos.Select(x => new PromocionProductoDto { ProductoId = x.Producto, Cantidad = x.Cantidad }).ToList()
    };
}
