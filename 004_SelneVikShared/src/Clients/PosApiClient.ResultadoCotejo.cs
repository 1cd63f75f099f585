/*
 * Adds a reconciliation result record and a QR token response record to the partial PosApiClient.
 * Also declares the point-of-sale contract: a snapshot, saved sales, held accounts, a Cambio
 * event, and async preparation, charging, syncing and held-account methods.
 */
using System.Net.Http.Json;
using System.Text.Json;
using SelneVik.Contracts.Offline;
using SelneVik.Shared.Dto;
using SelneVik.Shared.Services;
using Microsoft.AspNetCore.SignalR.Client;
using QRCoder;

namespace SelneVik.Shared.Clients
{
    public sealed partial class PosApiClient
    {
        sealed partial record FotoCompraDirecta;
        /// <summary>
        /// Every field except PuedeConfirmar is nullable, so a result may carry little more than a
        /// Mensaje.
        /// </summary>
        public sealed record ResultadoCotejo(string? EstadoCentral, string? Folio,
            decimal? Total, DateTime? Fecha, string? Cajero, string? FormaPago,
            bool PuedeConfirmar, string? Mensaje);
        // Respuesta QR.
        sealed record QrTokenResponse(string Token);
    }
    public interface IOperacionPuntoVenta
    {
        PosSnapshot Snapshot { get; }
        List<VentaGuardada> Ventas { get; }
        List<CuentaEsperaLocal> CuentasEnEspera { get; }
        event Action Cambio;
        Task Preparar(Guid caja);
        Task ActualizarImagenes();
        Task<Ticket> Cobrar(CobrarVentaRequest request, Guid? cuentaEnEsperaId = null);
        Task Sincronizar(bool reintentarConflictos = false);
        Dictionary<Guid, decimal> Disponibilidades(IEnumerable<(Guid Producto, decimal Cantidad)>? carrito = null);
        Task GuardarCuentaEnEspera(CuentaEsperaLocal cuenta);
        Task EliminarCuentaEnEspera(Guid id);
        /// <summary>
        /// By default the sale is not web-based and has no pending charge. RecuperarCobroPendiente
        /// throws InvalidOperationException unless an implementation overrides it.
        /// </summary>
        bool EsWeb => false;
        bool CobroPendiente => false;
        Task<Ticket> RecuperarCobroPendiente() => throw new InvalidOperationException("No hay cobros pendientes.");
    }
}
