/*
 * Records for a QR pickup order, with its lines and payment state, and the request to charge it at
 * a cash register.
 */
using System;
using System.Collections.Generic;

namespace SelneVik.Contracts
{
    /// <summary>
    /// The optional trailing fields default to null or fixed text, so callers can leave them out.
    /// </summary>
    public sealed record PedidoQrRecogerDto(
        Guid Id,
        string Codigo,
        Guid SucursalId,
        string Sucursal,
        string Estado,
        string NombreCliente,
        string? Telefono,
        string? Nota,
        DateTime CreadoEn,
        decimal Total,
        List<PedidoQrRecogerLineaDto> Productos,
        DateTime? ConfirmadoEn = null,
        string? Seguimiento = null,
        string EstadoOperativo = "",
        string EstadoPago = "Pendiente de pago"
    );
    /// <summary>
    /// ClaveIdempotencia is optional and defaults to null.
    /// </summary>
    public sealed record CobrarPedidoQrRecogerRequest(
        Guid CajaId,
        List<CobrarComandaPagoRequest> Pagos,
        string? ClaveIdempotencia = null);
}
