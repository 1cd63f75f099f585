namespace SelneVik.Contracts;

/// <summary>
/// Lo que envía el cliente del QR al confirmar su carrito.
/// </summary>
public sealed record CrearPedidoQrRecogerRequest(
    string Nombre,
    string? Telefono,
    string? Nota,
    List<ComandaProductoRequest> Productos,
    string? ClaveIdempotencia = null);
