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
    /// <summary>
    /// Draft lines are not sent to the kitchen themselves; the account's lines are. It stays false
    /// unless a reader sets it.
    /// </summary>
    public bool EnviadaACocina { get; set; }
}

/// <summary>
/// Shared values for confirming phone drafts.
/// </summary>
public static class PedidosMovilRestaurante
{
    /// <summary>
    /// The outcome of the last confirmation is unknown: the server may or may not have applied it.
    /// </summary>
    public const string ErrorDesconocido = "DESCONOCIDO";

    /// <summary>
    /// Optional hook told when a draft operation ends, with its name ("guardar") and whether the
    /// screen finished it. Nothing is called when unset.
    /// </summary>
    public static Action<string, bool>? NotificarAction { get; set; }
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

    /// <summary>
    /// True from the start of a confirmation until the draft turns out to have nothing to send or
    /// is dropped. It is saved with the draft, so a restart shows that a confirmation was under
    /// way.
    /// </summary>
    public bool ConfirmacionPendiente { get; set; }
    /// <summary>
    /// Why the last confirmation failed; null while none has failed.
    /// </summary>
    public string? ConfirmacionConError { get; set; }

    public void MarcarConfirmando()
    {
        ConfirmacionPendiente = true;
        ConfirmacionConError = null;
    }

    /// <summary>
    /// After a failed confirmation the draft stays pending with its key, so the retry carries the
    /// same key and the server can tell a repeat from a new order.
    /// </summary>
    public void RestaurarPendiente()
    {
        ConfirmacionPendiente = true;
        ConfirmacionConError = PedidosMovilRestaurante.ErrorDesconocido;
    }

    /// <summary>
    /// Builds the insert for the account, or null when the draft has no lines. The label is
    /// refreshed to mesa, and nota fills the lines that have none. The key given is used only on
    /// the first send; a resend keeps the one already set. PrepararEnvio validates before any key
    /// is kept, so an invalid draft throws and stays unlocked. Normalizing rounds each quantity to
    /// four decimals, half away from zero: 1.00005 becomes 1.0001.
    /// </summary>
    public AgregarComandaRequest? ToConfirmacion(string mesa, string nota, Guid clave, bool normalizarCantidades)
    {
        if (Lineas.Count == 0) return null;
        if (normalizarCantidades)
            foreach (var linea in Lineas) linea.Cantidad = decimal.Round(linea.Cantidad, 4, MidpointRounding.AwayFromZero);
        Mesa = mesa;
        var primerEnvio = ClaveEnvio is null;
        PrepararEnvio();
        if (primerEnvio) ClaveEnvio = clave.ToString("N");
        var productos = Solicitud()
            .Select(x => string.IsNullOrWhiteSpace(x.Nota) && !string.IsNullOrWhiteSpace(nota) ? x with { Nota = nota.Trim() } : x)
            .ToList();
        return new AgregarComandaRequest(productos, ClaveEnvio);
    }
}
