/*
 * Turns a key of the form "LOCAL:" plus a Guid into "L-" plus the Guid's 32 digits; otherwise
 * returns null.
 */
namespace SelneVik.Contracts.Offline;

public static class FolioLocal
{
    public static string? DeClave(string? clave)
        => clave?.StartsWith("LOCAL:", StringComparison.Ordinal) == true
            && Guid.TryParse(clave[6..], out var id)
                ? "L-" + id.ToString("N")
                : null;
}
