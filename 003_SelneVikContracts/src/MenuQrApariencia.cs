namespace SelneVik.Contracts;

/// <summary>
/// Personalización visual pública del QR del restaurante.
/// </summary>
public sealed record MenuQrApariencia(
    string? FondoUrl);
