/*
 * Shared data-transfer shapes: a generic paging wrapper, records for customers, suppliers,
 * branches, registers and inventory movements, and dashboard figures with their row types. Most
 * are plain mutable property bags. Their strings default to empty and their lists to empty
 * collections, so a new object has no null text or list except where a member is declared
 * nullable. The only logic is SimpleCatalogo.Rutas, which turns a flat category list into display
 * paths by asking JerarquiaCategorias for each category's ancestor chain.
 */
using SelneVik.Contracts;

namespace SelneVik.Shared.Dto;

/// <summary>
/// Holds one page of items with the paging numbers as plain integers; nothing checks that Items
/// matches Page and PageSize or that Total is at least Items.Count.
/// </summary>
public sealed class PagedResult<T>
{
    public List<T> Items { get; set; } = [];
    public int Total { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
}

public class SimpleCatalogo
{
    public Guid Id { get; set; }
    public string Nombre { get; set; } = "";
    public Guid? CategoriaPadreId { get; set; }

    /// <summary>
    /// Builds a map from the id of every input category to a path made of names joined with " › ".
    /// </summary>
    public static Dictionary<Guid, string> Rutas(IEnumerable<SimpleCatalogo> categorias)
    {
        // ToDictionary throws ArgumentException if two categories share an Id, so the input must
        // have distinct ids.
        Dictionary<Guid, SimpleCatalogo> items = categorias.ToDictionary(c => c.Id);
        // Only the id-to-parent links are passed to Ancestros, and a null CategoriaPadreId stays
        // null in this map.
        Dictionary<Guid, Guid?> padres = items.ToDictionary(c => c.Key, c => c.Value.CategoriaPadreId);
        // The Ancestros sequence is reversed before the names are joined, so the path reads in the
        // opposite order from how it is yielded; if it yields B and then its parent A, B's path is
        // "A › B". Each yielded id is read through items[id], which throws KeyNotFoundException
        // when a parent id points outside the input list.
        return items.ToDictionary(
            c => c.Key,
            c => string.Join(" › ", JerarquiaCategorias.Ancestros(c.Key, padres).Reverse().Select(id => items[id].Nombre)));
    }
}

public class Cliente
{
    public Guid Id { get; set; }
    public string Nombre { get; set; } = "";
    public string? Rfc { get; set; }
    public string? Telefono { get; set; }
    public string? Email { get; set; }
    public string? RegimenFiscal { get; set; }
    public string? CodigoPostalFiscal { get; set; }
    public string? UsoCfdi { get; set; }
    public string? FormaPagoSat { get; set; }
    public string? MetodoPagoSat { get; set; }
}

public class Proveedor
{
    public Guid Id { get; set; }
    public string Nombre { get; set; } = "";
    public string? Rfc { get; set; }
    public string? Contacto { get; set; }
    public string? Telefono { get; set; }
    public string? Email { get; set; }
    public string? Direccion { get; set; }
    public bool Activo { get; set; } = true;
}

public class Sucursal
{
    public Guid Id { get; set; }
    public string Nombre { get; set; } = "";
    public string? Clave { get; set; }
    public string? Direccion { get; set; }
    public string? Telefono { get; set; }
    public string? Pais { get; set; }
    public string? Estado { get; set; }
    public string? Ciudad { get; set; }
    public string? Fraccionamiento { get; set; }
    public string? CodigoPostal { get; set; }
    public string? MensajeTicket { get; set; }
    public bool EsPrincipal { get; set; }
    public bool Activa { get; set; }
}

/// <summary>
/// A new register record starts active, with status text "CERRADA", until the caller sets other
/// values.
/// </summary>
public class CajaInfo
{
    public Guid Id { get; set; }
    public Guid SucursalId { get; set; }
    public string Nombre { get; set; } = "";
    public string? Clave { get; set; }
    public bool Activa { get; set; } = true;
    public string Estatus { get; set; } = "CERRADA";
}

/// <summary>
/// Totals are stored as given: no code here ties EfectivoEsperado to the fund, cash sales, entries
/// and withdrawals.
/// </summary>
public class ResumenCaja
{
    public Guid AperturaCajaId { get; set; }
    public Guid CajaId { get; set; }
    public string Caja { get; set; } = "";
    public DateTime FechaApertura { get; set; }
    public decimal FondoInicial { get; set; }
    public decimal VentasEfectivo { get; set; }
    public decimal EntradasEfectivo { get; set; }
    public decimal RetirosEfectivo { get; set; }
    public decimal EfectivoEsperado { get; set; }
    public int TicketsVendidos { get; set; }
    public decimal PropinasCobradas { get; set; }
    public decimal PropinasEfectivo { get; set; }
    public decimal PropinasTarjeta { get; set; }
    public decimal PropinasTransferencia { get; set; }
    public decimal VentasTarjeta { get; set; }
    public decimal VentasTransferencia { get; set; }
    public decimal OtrosPagos { get; set; }
    public string CodigoAutorizacion { get; set; } = "";
}

public class MovimientoInventario
{
    public Guid Id { get; set; }
    public DateTime Fecha { get; set; }
    public string TipoMovimiento { get; set; } = "";
    public decimal Cantidad { get; set; }
    public decimal CostoUnitario { get; set; }
    /// <summary>
    /// Unlike the other amounts this is nullable, so a movement can carry no balance figure.
    /// </summary>
    public decimal? SaldoExistencia { get; set; }
    public string? Referencia { get; set; }
    public string? Nota { get; set; }
}

public class Dashboard
{
    public decimal VentasHoy { get; set; }
    public decimal VentasMes { get; set; }
    public int TicketsHoy { get; set; }
    public decimal TicketPromedio { get; set; }
    public decimal UtilidadEstimadaMes { get; set; }
    /// <summary>
    /// Both profitability blocks are created up front, so they are non-null unless a caller assigns
    /// null.
    /// </summary>
    public RentabilidadDashboard RentabilidadHoy { get; set; } = new();
    public RentabilidadDashboard RentabilidadMes { get; set; } = new();
    public decimal SaldoPorCobrar { get; set; }
    public int VentasPorCobrar { get; set; }
    public decimal GastosHoy { get; set; }
    /// <summary>
    /// Each list starts empty rather than null, so a dashboard with no data can be enumerated
    /// without null checks.
    /// </summary>
    public List<string> Alertas { get; set; } = [];
    public List<ProductoTop> ProductosMasVendidos { get; set; } = [];
    public List<ProductoStockBajo> ProductosStockBajo { get; set; } = [];
    public List<VentasPorSucursal> VentasPorSucursal { get; set; } = [];
    public List<VentasPorCajero> VentasPorCajero { get; set; } = [];
    public List<FormaPagoResumen> FormasDePago { get; set; } = [];
    public List<SerieDiaria> ComparativoVentas { get; set; } = [];
}

public sealed class ProductoTop
{
    public string Producto { get; set; } = "";
    public decimal Cantidad { get; set; }
    public decimal Importe { get; set; }
}

public sealed class ProductoStockBajo
{
    public Guid ProductoId { get; set; }
    public string Producto { get; set; } = "";
    public decimal Existencia { get; set; }
    public decimal Minimo { get; set; }
}

public sealed class VentasPorSucursal
{
    public string Sucursal { get; set; } = "";
    public decimal Total { get; set; }
    public int Tickets { get; set; }
}

public sealed class VentasPorCajero
{
    public string Cajero { get; set; } = "";
    public decimal Total { get; set; }
    public int Tickets { get; set; }
}

public sealed class FormaPagoResumen
{
    public string Forma { get; set; } = "";
    public decimal Total { get; set; }
    public int Tickets { get; set; }
}

public sealed class SerieDiaria
{
    public DateTime Fecha { get; set; }
    public decimal Total { get; set; }
    public int Tickets { get; set; }
}
