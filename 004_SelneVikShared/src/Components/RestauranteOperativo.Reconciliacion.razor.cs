/*
 * Polls every 20 seconds until cancelled, reconnecting realtime and reloading restaurant state
 * when the hub is down or the last QR reconciliation is over a minute old.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.SignalR.Client;
namespace SelneVik.Shared.Components;

public partial class RestauranteOperativo : ComponentBase, IDisposable
{
    private async Task ReconciliacionPeriodicaAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(20), ct);
                // The catalog refresh is fire-and-forget, so the loop never waits on it.
                if (!Api.OperacionLocalActiva && Api.RestaurantePendiente)
                    _ = Task.Run(ActualizarCatalogoLocalAsync);
                // A connected hub with a check 40 seconds ago skips this round, while 70 seconds
                // forces a reload.
                if (restauranteHub?.State == HubConnectionState.Connected
                    && DateTime.UtcNow - ultimaReconciliacionQr < TimeSpan.FromMinutes(1))
                    continue;
                await EnsureRealtimeConnected(ct);
                if (branchId is null) continue;
                // InvokeAsync runs the reload on the component's synchronization context rather
                // than the loop's.
                await InvokeAsync(ReconciliarEstadoRestauranteAsync);
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Reloads the screen, table-QR orders included, then refreshes this device's offline copy.
    /// </summary>
    private async Task ReconciliarEstadoRestauranteAsync()
    {
        await VerificarPedidosQrAsync();
        await ActualizarRespaldoLocalAutomatico();
    }
}
