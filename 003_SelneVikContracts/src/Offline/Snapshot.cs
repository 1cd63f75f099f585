/*
 * Defines the locally stored data of a point-of-sale: a snapshot of company, register and catalog
 * settings, products with optional ingredients, local accounts, and sales with their payments and
 * lines. HuellaCuentaRestaurante works on restaurant accounts. AplicarPreciosBase rewrites catalog
 * prices inside a snapshot from one account's lines. Calcular reduces an account to a SHA-256
 * fingerprint of a canonical JSON form, so two copies with the same content yield the same string.
 * Several nullable members are left out of written JSON when null.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace SelneVik.Contracts.Offline;

public static class HuellaCuentaRestaurante
{
    /// <summary>
    /// Changes the Precio of every catalog product that appears in the given account, in place. It
    /// does nothing when the snapshot has no restaurant data or no account with that id. It throws
    /// if a line names a product missing from Productos, and products handled before that line keep
    /// their new prices.
    /// </summary>
    public static void AplicarPreciosBase(PosSnapshot snapshot, Guid cuenta)
    {
        var item = snapshot.Restaurante?.Cuentas.FirstOrDefault(x => x.Id == cuenta);
        if (item is null) return;
        foreach (var grupo in item.Lineas.GroupBy(x => x.ProductoId))
        {
            var producto = snapshot.Productos.FirstOrDefault(x => x.Id == grupo.Key) ?? throw new InvalidOperationException("La cuenta tiene un producto fuera del catálogo preparado.");
            // The line with the latest AgregadoEn decides the price. OrderBy is stable, so among
            // equal timestamps the last one in list order wins.
            var linea = grupo.OrderBy(x => x.AgregadoEn).Last();
            // Modifier surcharges are removed to get the base price: a line at 120 with modifiers
            // adding 15 and 5 gives Precio 100. Null modifiers count as 0.
            producto.Precio = linea.PrecioUnitario - (linea.Modificadores?.Sum(m => m.PrecioAdicional) ?? 0);
        }
    }
    /// <summary>
    /// Returns 64 uppercase hex characters. Lines, tables, modifiers and courtesies are sorted
    /// before hashing, so list order never changes the result. Null MesaIds and Cortesias hash the
    /// same as empty lists, and AbiertaEn contributes only its Ticks. Adding, renaming or
    /// reordering properties in the anonymous object changes every fingerprint, because the JSON
    /// follows declaration order.
    /// </summary>
    public static string Calcular(ComandaDto cuenta)
    {
        string json = JsonSerializer.Serialize(new { cuenta.Id, cuenta.SucursalId, cuenta.MesaId, cuenta.Cubiertos, cuenta.Estado, cuenta.Nota, Abierta = cuenta.AbiertaEn.Ticks, cuenta.CodigoAccesoQr, Mesas = (cuenta.MesaIds ?? new List<Guid>()).Order().ToArray(), Lineas = cuenta.Lineas.OrderBy(x => x.Id).Select(x => new { x.Id, x.ProductoId, Cantidad = FormatearDecimal(x.Cantidad), Precio = FormatearDecimal(x.PrecioUnitario), Tasa = FormatearDecimal(x.TasaIva), x.Estado, x.Nota, x.ZonaCocinaId, x.NumeroComensal, Modificadores = x.Modificadores.OrderBy(m => m.OpcionId).Select(m => new { m.OpcionId, Cantidad = FormatearDecimal(m.Cantidad) }) }), Cortesias = (cuenta.Cortesias ?? new List<CortesiaProductoLinea>()).OrderBy(x => x.LineaId).Select(x => new { x.LineaId, Cantidad = FormatearDecimal(x.Cantidad) }), cuenta.MotivoCortesias });
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
    }
    /// <summary>
    /// Gives each decimal one text form regardless of scale or machine culture: 2.50m and 2.5m both
    /// become "2.5", always with a dot, so equal amounts hash equally.
    /// </summary>
    internal static string FormatearDecimal(decimal x) => x.ToString("G29", CultureInfo.InvariantCulture);
}
/// <summary>
/// A new instance gets a fresh random Id. A deserialized instance keeps the stored Id, because the
/// setter overwrites the initializer.
/// </summary>
public sealed class PosSnapshot
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string CodigoAutorizacionCaja { get; set; } = "";
    public string Empresa { get; set; } = "";
    public string Rfc { get; set; } = "";
    public string Sucursal { get; set; } = "";
    public string Caja { get; set; } = "";
    public string Cajero { get; set; } = "";
    public string ZonaHoraria { get; set; } = "America/Mexico_City";
    public List<ProductoLocal> Productos { get; set; } = [];
    public List<PromocionDto> Promociones { get; set; } = [];
    public PieTicket? PieTicket { get; set; }
    /// <summary>
    /// These three members are omitted from written JSON when null, so a reader finds them absent
    /// rather than false. AplicarPreciosBase treats a null Restaurante as nothing to update.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public RestaurantePreparado? Restaurante { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? PosHabilitado { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? CortesiasRequierenConexion { get; set; }
    public bool AjustesSinAprobacion { get; set; }
    public bool ModoPrueba { get; set; }
    public Guid EmpresaId { get; set; }
    public Guid UsuarioId { get; set; }
    public Guid CajaId { get; set; }
    public Guid AperturaId { get; set; }
    public Guid? AutorizacionBaseId { get; set; }
    public bool CajaCerradaLocal { get; set; }
    public decimal FondoInicialCaja { get; set; }
    public CajaResumenLocal? ResumenCajaInicial { get; set; }
    public Guid SucursalId { get; set; }
    public Guid AlmacenId { get; set; }
    public string? LogotipoUrl { get; set; }
    public string? DireccionEmpresa { get; set; }
    public string? TelefonoEmpresa { get; set; }
    public string? MensajeTicket { get; set; }
    public string? DireccionSucursal { get; set; }
    public DateTime Desde { get; set; }
    public DateTime Hasta { get; set; }
}
public sealed class ProductoLocal
{
    public Guid Id { get; set; }
    public string UnidadMedida { get; set; } = "Sin unidad";
    public string CodigoInterno { get; set; } = "";
    public List<string> CodigosBarras { get; set; } = [];
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? ColorCategoria { get; set; }
    public string Nombre { get; set; } = "";
    public string? ImagenUrl { get; set; }
    public decimal Precio { get; set; }
    public decimal TasaIva { get; set; }
    public decimal Existencia { get; set; }
    public bool PermiteNegativo { get; set; }
    public bool FavoritoPos { get; set; }
    public bool Pesable { get; set; }
    public bool ManejaSeries { get; set; }
    /// <summary>
    /// Omitted when null, so JSON tells a product without an ingredient list apart from one with an
    /// empty list, which is written as [].
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<IngredienteLocal>? Ingredientes { get; set; }
    public decimal CostoUnitario { get; set; } = -1;
}
public sealed record ProductoImagenLocal(Guid Id, string? ImagenUrl);
public sealed class IngredienteLocal
{
    public string Nombre { get; set; } = "";
    public Guid ProductoId { get; set; }
    public decimal Cantidad { get; set; }
    public decimal Existencia { get; set; }
    public decimal CostoUnitario { get; set; }
}
public sealed class CuentaEsperaLocal
{
    /// <summary>
    /// Id and CreadaEn are filled when the object is constructed, with CreadaEn in UTC;
    /// deserialization replaces them with any stored values.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Referencia { get; set; } = "";
    public DateTime CreadaEn { get; set; } = DateTime.UtcNow;
    public List<LineaCuentaEsperaLocal> Items { get; set; } = [];
    public string ModoPago { get; set; } = "EFECTIVO";
    public Guid CajaId { get; set; }
    public Guid AperturaId { get; set; }
    public Guid SnapshotId { get; set; }
    public List<decimal> ImportesPago { get; set; } = [];
    public List<int> MediosEditadosManualmente { get; set; } = [];
    public decimal DescuentoCuenta { get; set; }
    public bool CortesiaCuenta { get; set; }
    public string? MotivoAjuste { get; set; }
    public decimal EfectivoRecibido { get; set; }
    public string? PagoOnline { get; set; }
    public decimal ImporteOnline { get; set; }
}
public sealed class LineaCuentaEsperaLocal
{
    public Guid ProductoId { get; set; }
    public string Nombre { get; set; } = "";
    public decimal PrecioUnitario { get; set; }
    public decimal TasaIva { get; set; }
    public decimal CantidadCortesia { get; set; }
    public decimal Cantidad { get; set; }
}
public sealed class VentaLocal
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid SnapshotId { get; set; }
    public DateTime Fecha { get; set; }
    public List<LineaLocal> Items { get; set; } = [];
    public string Forma { get; set; } = "EFECTIVO";
    public List<PagoLocal> Pagos { get; set; } = [];
    public decimal Recibido { get; set; }
    public decimal Propina { get; set; }
    /// <summary>
    /// Only ComandaId is dropped from JSON when null. ClienteId and the credit fields are written
    /// as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Guid? ComandaId { get; set; }
    public Guid? ClienteId { get; set; }
    public decimal? TotalCreditoConfirmado { get; set; }
    public DateTime? FechaVencimientoCredito { get; set; }
}
public sealed class PagoLocal
{
    public string Forma { get; set; } = "EFECTIVO";
    public decimal Monto { get; set; }
    public decimal MontoRecibido { get; set; }
    public int? NumeroComensal { get; set; }
}
public sealed class LineaLocal
{
    public Guid ProductoId { get; set; }
    public decimal Cantidad { get; set; }
    public decimal Descuento { get; set; }
    public bool Cortesia { get; set; }
    public string? MotivoAjuste { get; set; }
    public decimal? PrecioUnitario { get; set; }
    public string? ModificadoresJson { get; set; }
}
