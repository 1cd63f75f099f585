namespace SelneVik.Contracts;

/// <summary>Una línea calculada del pedido ya guardado — desglose mínimo que muestra el cliente.</summary>
public sealed record PedidoQrRecogerLineaDto(
    Guid ProductoId,
    string Producto,
    decimal Cantidad,
    decimal PrecioUnitario,
    decimal TasaIva,
    decimal Importe);
