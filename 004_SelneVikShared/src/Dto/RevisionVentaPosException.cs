namespace SelneVik.Shared.Dto;

/// <summary>
/// A local sale refused because the cart no longer matches the prepared catalogue prices; the
/// register reloads prices from the snapshot and asks for the charge again.
/// </summary>
public sealed class RevisionVentaPosException(string message) : InvalidOperationException(message);
