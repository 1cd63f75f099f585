/*
 * Declares immutable records exchanged for QR ordering: a table view carrying products, current
 * order lines and account state, an access-code request, an order request, and a pickup product
 * entry.
 */
namespace SelneVik.Contracts;

/// <summary>
/// The last three parameters are optional, so callers may omit them; AccesoConfirmado then stays
/// false and the others null.
/// </summary>
public sealed record RestauranteQrMesaDto(
    string Empresa,
    string? LogotipoUrl,
    string Sucursal,
    string Mesa,
    string Area,
    string Moneda,
    List<RestauranteQrProductoDto> Productos,
    List<RestauranteQrLineaDto> Pedido,
    decimal Total,
    DateTime? CuentaSolicitadaEn,
    bool CuentaCerrada,
    bool AccesoConfirmado = false,
    string? FondoUrl = null,
    Guid? SesionMesaId = null);

public sealed record RestauranteQrAccesoRequest(string CodigoAcceso);

/// <summary>
/// Both ClaveIdempotencia and CodigoAcceso default to null when omitted.
/// </summary>
public sealed record RestauranteQrPedidoRequest(
    List<ComandaProductoRequest> Productos,
    string? ClaveIdempotencia = null,
    string? CodigoAcceso = null);

/// <summary>
/// Disponible defaults to 0 when the caller leaves it out.
/// </summary>
public sealed record PedidoQrRecogerProductoDto(
    Guid Id,
    string Nombre,
    string? Descripcion,
    string? ImagenUrl,
    string? Categoria,
    decimal Precio,
    decimal Disponible = 0);
