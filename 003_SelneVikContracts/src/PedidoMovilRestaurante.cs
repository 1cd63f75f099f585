using System.Linq;

namespace SelneVik.Contracts;

public sealed class LineaPedidoMovil
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ProductoId { get; set; }
    public string Nombre { get; set; } = "";
    public decimal Cantidad { get; set; } = 1;
    public decimal PrecioEstimado { get; set; }
    public string? Nota { get; set; }
    public int? NumeroComensal { get; set; }
    public string? ModificadoresJson { get; set; }
}

public sealed class PedidoMovilRestaurante
{
    public Guid SucursalId { get; set; }
    public Guid CuentaId { get; set; }
    public string Mesa { get; set; } = "";
    public List<LineaPedidoMovil> Lineas { get; set; } = new();
    public string? ClaveEnvio { get; set; }
    public bool GuardadoEnCuenta { get; set; }
    public bool Bloqueado => ClaveEnvio is not null;
    /// <summary>
    /// Rounds half away from zero: a sum of 10.005 gives 10.01.
    /// </summary>
    public decimal Estimado => Math.Round(Lineas.Sum(x => x.Cantidad * x.PrecioEstimado), 2, MidpointRounding.AwayFromZero);
    public List<ComandaProductoRequest> Solicitud() => Lineas.Select(x => new ComandaProductoRequest(x.ProductoId, x.Cantidad, x.Nota, x.NumeroComensal,
        string.IsNullOrWhiteSpace(x.ModificadoresJson) ? null : System.Text.Json.JsonSerializer.Deserialize<List<ComandaModificadorRequest>>(x.ModificadoresJson))).ToList();
    public void PrepararEnvio()
    {
        // Allows 1 to 100 lines, quantities above 0 up to 10000 with at most 4 decimals, and notes
        // up to 300 characters.
        if (Lineas.Count is < 1 or > 100 || Lineas.Any(x => x.Cantidad <= 0 || x.Cantidad > 10000
            || decimal.Round(x.Cantidad, 4) != x.Cantidad || (x.Nota?.Length ?? 0) > 300))
            throw new InvalidOperationException("Revisa cantidades y notas del pedido.");
        // Keeps an existing key, so a resend reuses it.
        ClaveEnvio ??= Guid.NewGuid().ToString("N");
    }
}
