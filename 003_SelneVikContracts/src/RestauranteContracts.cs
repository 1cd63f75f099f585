/*
 * Immutable records carrying data for charging a restaurant order and for listing products and
 * order lines.
 */
using System.Text.Json.Serialization;

namespace SelneVik.Contracts;

/// <summary>
/// Optional members default to no idempotency key, no discount, no courtesy, no adjustment, and
/// zero tip, so callers may pass only CajaId and Pagos.
/// </summary>
public sealed record CobrarComandaRequest(
    Guid CajaId,
    List<CobrarComandaPagoRequest> Pagos,
    string? ClaveIdempotencia = null,
    decimal DescuentoCuenta = 0,
    bool CortesiaCuenta = false,
    string? MotivoAjuste = null,
    Guid? AutorizacionAjusteId = null,
    string? HuellaCuentaEsperada = null,
    decimal Propina = 0);

/// <summary>
/// MontoRecibido defaults to zero and NumeroComensal to null when omitted.
/// </summary>
public sealed record CobrarComandaPagoRequest(
    string? Forma,
    decimal Monto,
    decimal MontoRecibido = 0,
    string? Referencia = null,
    int? NumeroComensal = null);

public sealed record RestauranteQrProductoDto(
    Guid Id,
    string Nombre,
    string? Descripcion,
    string? ImagenUrl,
    string? Categoria,
    decimal Precio,
    bool Disponible);

public sealed record RestauranteQrLineaDto(
    string Producto,
    decimal Cantidad,
    decimal Importe,
    string? Estado,
    string? EstadoTexto);
