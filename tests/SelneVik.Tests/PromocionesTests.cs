using SelneVik.Contracts;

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
}
