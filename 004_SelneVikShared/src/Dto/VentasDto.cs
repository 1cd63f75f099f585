/*
 * Data shapes for point-of-sale selling. A checkout request carries cart lines and payments, and a
 * ticket carries the receipt with its lines, per-rate taxes and payments. Product, catalog and
 * contact types carry catalog and customer data. Apart from three computed courtesy totals on
 * Ticket, which are worked out from its Lineas list each time they are read, the types hold values
 * and no logic.
 */
using SelneVik.Contracts;

namespace SelneVik.Shared.Dto;

/// <summary>
/// One cart line. Cantidad is a decimal that defaults to 1, so a line built without a quantity
/// counts as one unit, and fractional quantities such as 0.5 can be expressed.
/// </summary>
public sealed class CarritoItem
{
    public Guid ProductoId { get; set; }
    public decimal Cantidad { get; set; } = 1m;
    public decimal PrecioUnitario { get; set; }
    public decimal Descuento { get; set; }
    public Guid? DescuentoAutorizadoPorUsuarioId { get; set; }
    public bool Cortesia { get; set; }
    public string? MotivoAjuste { get; set; }
    /// <summary>Requerido si el producto maneja seriales.</summary>
    public string? NumeroSerie { get; set; }
}
public sealed class Pago
{
    /// <summary>
    /// Forma defaults to the string EFECTIVO when none is set. Monto and MontoRecibido are
    /// independent fields, and nothing in this type relates one to the other.
    /// </summary>
    public string Forma { get; set; } = "EFECTIVO"; public decimal Monto { get; set; }
    public decimal MontoRecibido { get; set; }
    public string? Referencia { get; set; }
}
/// <summary>
/// Items and Pagos start as empty lists, so a request built without them has zero items and zero
/// payments rather than null lists.
/// </summary>
public sealed class CobrarVentaRequest
{
    public Guid CajaId { get; set; }
    public Guid? ClienteId { get; set; }
    public List<CarritoItem> Items { get; set; } = [];
    public List<Pago> Pagos { get; set; } = [];
    /// <summary>Obligatoria en crédito: total del carrito del servidor que el cajero aceptó antes de cobrar.</summary>
    public decimal? TotalCreditoConfirmado { get; set; }
    public string? ClaveIdempotencia { get; set; }
    /// <summary>Autorización de pausa restaurante cuando el ajuste de precio está habilitado por empresa.</summary>
    public Guid? AutorizacionAjusteId { get; set; }
    /// <summary>
    /// Optional. No default is set here, so it stays null unless the caller supplies a date.
    /// </summary>
    public DateTime? FechaVencimientoCredito { get; set; }
}
/// <summary>
/// Each of these two types wraps a single flag that defaults to false.
/// </summary>
public sealed class ConfiguracionCreditoInfo
{
    public bool ManejaCredito { get; set; }
}
public sealed class ConfiguracionCancelacionProductoInfo
{
    public bool RequiereAutorizacion { get; set; }
}
public sealed class TicketLinea
{
    public string Producto { get; set; } = "";
    public decimal Cantidad { get; set; }
    /// <summary>
    /// Defaults to the text Sin unidad, so a line with no unit still has printable text.
    /// </summary>
    public string UnidadMedida { get; set; } = "Sin unidad";
    public decimal Precio { get; set; }
    public decimal Importe { get; set; }
    public decimal Descuento { get; set; }
    public string? Promocion { get; set; }
    /// <summary>IVA absorbido (precio público) cuando la línea es una cortesía sin impuesto cobrado.</summary>
    public decimal? IvaCortesia { get; set; }
}
public sealed class TicketImpuesto
{
    public string? NumeroSerie { get; set; }
    public decimal TasaIva { get; set; }
    public decimal Importe { get; set; }
}
/// <summary>
/// Nearly all members are stored values filled in by whoever builds the ticket. CortesiaSinIva,
/// IvaCortesia and CortesiaCompleta are recomputed from Lineas on every read, so changing Lineas
/// changes them at once.
/// </summary>
public sealed class Ticket
{
    public Guid VentaId { get; set; }
    public string Empresa { get; set; } = "";
    public string RfcEmpresa { get; set; } = "";
    public string? LogotipoUrl { get; set; }
    public string Sucursal { get; set; } = "";
    public string? DireccionEmpresa { get; set; }
    public string? TelefonoEmpresa { get; set; }
    public string? DireccionSucursal { get; set; }
    public string Folio { get; set; } = "";
    public DateTime Fecha { get; set; }
    public string Cajero { get; set; } = "";
    public string? Cliente { get; set; }
    public List<TicketLinea> Lineas { get; set; } = [];
    public List<TicketImpuesto> ImpuestosPorTasa { get; set; } = [];
    public decimal Subtotal { get; set; }
    public decimal Descuento { get; set; }
    public decimal Impuestos { get; set; }
    public decimal Propina { get; set; }
    public decimal Total { get; set; }
    /// <summary>
    /// Sums Descuento only over lines whose IvaCortesia has a value. For example, lines with
    /// Descuento 50 (IvaCortesia 8) and Descuento 20 (IvaCortesia null) give 50.
    /// </summary>
    public decimal CortesiaSinIva => Lineas.Where(l => l.IvaCortesia.HasValue).Sum(l => l.Descuento);
    /// <summary>
    /// A null IvaCortesia counts as 0, so the same two lines give 8.
    /// </summary>
    public decimal IvaCortesia => Lineas.Sum(l => l.IvaCortesia ?? 0);
    /// <summary>
    /// True only when Total is exactly 0, Subtotal is above 0 and the courtesy discounts equal
    /// Subtotal, using exact decimal equality. For example, Subtotal 50, Total 0 and CortesiaSinIva
    /// 50 give true, while a Subtotal of 0 always gives false.
    /// </summary>
    public bool CortesiaCompleta =>
        Total == 0 && Subtotal > 0 && CortesiaSinIva == Subtotal;
    public string? MensajeTicket { get; set; }
    public PieTicket PieTicket { get; set; }
    public bool ModoPrueba { get; set; }
    public string FormaPago { get; set; } = "";
    public decimal PagoRecibido { get; set; }
    public decimal Cambio { get; set; }
    public List<TicketPago> Pagos { get; set; } = [];
    public string? EnlaceFacturacion { get; set; }
    public string? MotivoFacturacionNoDisponible { get; set; }
}
public sealed class TicketPago
{
    public string Forma { get; set; } = "";
    public decimal Monto { get; set; }
}
public sealed class BuscarProducto
{
    public Guid Id { get; set; }
    public string CodigoInterno { get; set; } = "";
    public string Nombre { get; set; } = "";
    public string? ColorCategoria { get; set; }
    public decimal Precio { get; set; }
    public string? ImagenUrl { get; set; }
    public bool FavoritoPos { get; set; }
    public bool Pesable { get; set; }
    public bool ManejaSeries { get; set; }
    public string UnidadMedida { get; set; } = "Sin unidad";
    public decimal TasaIva { get; set; }
    public decimal ExistenciaActual { get; set; }
    public bool VentaPausadaRestaurante { get; set; }
    public Guid? CategoriaId { get; set; }
}
public sealed class Producto
{
    public Guid Id { get; set; }
    public string CodigoInterno { get; set; } = "";
    public string Nombre { get; set; } = "";
    public string? Descripcion { get; set; }
    public Guid? CategoriaId { get; set; }
    public Guid? MarcaId { get; set; }
    public Guid? UnidadMedidaId { get; set; }
    public decimal Costo { get; set; }
    public decimal Precio { get; set; }
    public decimal TasaIva { get; set; }
    public decimal ExistenciaMinima { get; set; }
    public bool Activo { get; set; } = true;
    public bool VentaAlPublico { get; set; } = true;
    public string? ImagenUrl { get; set; }
    public bool DisponibleMenuQr { get; set; }
    public bool FavoritoPos { get; set; }
    public string? ColorCategoria { get; set; }
    public decimal ExistenciaActual { get; set; }
    public bool Pesable { get; set; }
    public bool ManejaLotes { get; set; }
    public bool ManejaSeries { get; set; }
    public bool ManejaVariantes { get; set; }
}
public sealed class ProductoUpsert
{
    public Guid? Id { get; set; }
    public string CodigoInterno { get; set; } = "";
    public string Nombre { get; set; } = "";
    public string? Descripcion { get; set; }
    public Guid? CategoriaId { get; set; }
    public Guid? MarcaId { get; set; }
    public Guid? UnidadMedidaId { get; set; }
    public decimal Costo { get; set; }
    public decimal Precio { get; set; }
    /// <summary>
    /// Defaults to 0.16 when not set, whereas Producto.TasaIva has no initializer and so starts at
    /// 0.
    /// </summary>
    public decimal TasaIva { get; set; } = 0.16m;
    public decimal ExistenciaMinima { get; set; }
    public bool Activo { get; set; } = true;
    public bool VentaAlPublico { get; set; } = true;
    public string? ImagenUrl { get; set; }
    public bool DisponibleMenuQr { get; set; }
    public bool FavoritoPos { get; set; }
    public bool Pesable { get; set; }
    public string? CodigoBarras { get; set; }
    public bool ManejaLotes { get; set; }
    public bool ManejaSeries { get; set; }
    public bool ManejaVariantes { get; set; }
}
public sealed class CatalogoDetalle : SimpleCatalogo
{
    /// <summary>
    /// With System.Text.Json this property is read and written under the JSON name activa instead
    /// of Activo. SimpleCatalogoUpsert.Activo keeps its default name.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("activa")]
    public bool Activo { get; set; } = true;
    public string? ImagenUrl { get; set; }
    public string? Color { get; set; }
    public string? Simbolo { get; set; }
    public bool EsDelivery { get; set; }
}
/// <summary>
/// CategoriaPadreId, ImagenUrl and Color are each paired with an Actualizar flag. A request
/// therefore carries the value and, separately, whether that value is being updated, so a null
/// value can be sent with either meaning.
/// </summary>
public sealed class SimpleCatalogoUpsert
{
    public Guid? Id { get; set; }
    public string Nombre { get; set; } = "";
    public bool Activo { get; set; } = true;
    public string? Simbolo { get; set; }
    public bool EsDelivery { get; set; }
    public Guid? CategoriaPadreId { get; set; }
    public bool ActualizarCategoriaPadre { get; set; }
    public string? ImagenUrl { get; set; }
    public bool ActualizarImagen { get; set; }
    public string? Color { get; set; }
    public bool ActualizarColor { get; set; }
}
public sealed class ContactoCompleto
{
    public Guid Id { get; set; }
    public string Nombre { get; set; } = "";
    public string? Rfc { get; set; }
    public string? Contacto { get; set; }
    public string? Telefono { get; set; }
    public string? Email { get; set; }
    public string? RegimenFiscal { get; set; }
    public string? CodigoPostalFiscal { get; set; }
    public string? UsoCfdi { get; set; }
    public string? FormaPagoSat { get; set; }
    public string? MetodoPagoSat { get; set; }
    public string? Direccion { get; set; }
    public bool Activo { get; set; } = true;
    /// <summary>
    /// LimiteCredito and CreditoDisponible are separate stored values. Nothing here derives one
    /// from the other or keeps them consistent.
    /// </summary>
    public decimal LimiteCredito { get; set; }
    public decimal CreditoDisponible { get; set; }
    public string? Notas { get; set; }
}
