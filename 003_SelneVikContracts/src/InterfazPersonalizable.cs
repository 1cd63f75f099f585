/*
 * Small helpers for a per-user screen mode, a kitchen ticket title and repeatable order-line ids.
 * Lineas turns one order key into a fixed list of Guids, so a resent order yields the same line
 * ids.
 */
namespace SelneVik.Contracts;

/// <summary>Interfaz seleccionada para una computadora del equipo.</summary>
public static class PreferenciaModoVisual
{
    /// <summary>
    /// Matching is exact and case-sensitive, and null, unknown text and "Clasico" all map to
    /// Clasico.
    /// </summary>
    public static ModoVisualizacion Leer(string? valor) => valor switch
    {
        nameof(ModoVisualizacion.TabletRestaurante) => ModoVisualizacion.TabletRestaurante,
        nameof(ModoVisualizacion.MovilRestaurante) => ModoVisualizacion.MovilRestaurante,
        nameof(ModoVisualizacion.MovilPos) => ModoVisualizacion.MovilPos,
        _ => ModoVisualizacion.Clasico
    };
    public static string Clave(Guid empresa, Guid usuario) => $"priteria.vista.{empresa:N}.{usuario:N}";
}

public static class NumeroComanda
{
    /// <summary>
    /// For example, numero 12 gives "COMANDA 12", while null or 0 gives "COMANDA REF. " plus the
    /// first eight hex digits of the id in upper case.
    /// </summary>
    public static string Titulo(Guid id, int? numero, bool local = false) =>
        numero is > 0 ? $"COMANDA {numero}" : "COMANDA " + (local ? "LOCAL " : "REF. ") + id.ToString("N")[..8].ToUpperInvariant();
}

/// <summary>Clave aleatoria para que un mismo envío siempre derive en la misma comanda.</summary>
public static class IdempotenciaPedidoRestaurante
{
    public static List<Guid> Lineas(Guid cuenta, string clave, int cantidad)
    {
        if (!Guid.TryParseExact(clave, "N", out var uuid) || uuid == Guid.Empty)
            throw new ArgumentException("La clave del pedido debe ser un identificador válido.");
        if (cantidad is < 1 or > 100)
            throw new ArgumentOutOfRangeException(nameof(cantidad));
        var canonica = uuid.ToString("N");
        // Each index is hashed with the account and the lower-case key, and the first 16 bytes
        // become a Guid.
        return Enumerable.Range(0, cantidad).Select(i => new Guid(System.Security.Cryptography.SHA256
            .HashData(System.Text.Encoding.UTF8.GetBytes($"MOVIL:{cuenta:N}:{canonica}:{i}"))[..16])).ToList();
    }
}
