/*
 * Holds one cash-register operation recorded offline, tied by identifier to an authorization base,
 * snapshot, opening and register, with its date, amount and optional note.
 */
namespace SelneVik.Contracts.Offline;

public sealed class CajaLocalOperacion
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Tipo { get; set; } = "";
    public Guid AutorizacionBaseId { get; set; }
    public Guid SnapshotId { get; set; }
    public Guid AperturaId { get; set; }
    public Guid CajaId { get; set; }
    public DateTime Fecha { get; set; }
    public decimal Monto { get; set; }
    public string? Nota { get; set; }
    public string? CodigoAutorizacion { get; set; }
}
