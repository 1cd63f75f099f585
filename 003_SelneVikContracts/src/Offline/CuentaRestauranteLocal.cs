/*
 * Holds a restaurant bill kept locally while it waits to sync, with pending cancellations, new
 * products and any sale that closes it.
 */
namespace SelneVik.Contracts.Offline;

public sealed class CuentaRestauranteLocal
{
    public Guid SnapshotId { get; set; }
    /// <summary>
    /// The null-forgiving default means whoever creates this must assign a bill before use.
    /// </summary>
    public ComandaDto Cuenta { get; set; } = null!;
    /// <summary>
    /// New instances start in the "PENDIENTE" sync state.
    /// </summary>
    public string EstadoSincronizacion { get; set; } = "PENDIENTE";
    public string? HuellaBase { get; set; }
    public Dictionary<string, string> PedidosMoviles { get; set; } = [];
    public DateTime UltimoCambio { get; set; }
    public VentaLocal? Venta { get; set; }
    public Dictionary<Guid, string> Cancelaciones { get; set; } = [];
    public Dictionary<Guid, NuevoProductoComandaRequest> ProductosNuevos { get; set; } = [];
    public string? Error { get; set; }
}

/// <summary>
/// Pairs a local bill with a folio and a confirm flag for reconciliation, where the resolution is
/// optional.
/// </summary>
public sealed record CotejoRestauranteRequest(
    CuentaRestauranteLocal Local,
    string Folio,
    bool Confirmar,
    string? Resolucion = null);
