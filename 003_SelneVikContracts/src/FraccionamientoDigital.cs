/*
 * Describes per-branch settings for the public digital storefront and the two responses built from
 * them; the stored config holds a token hash, hint and version, while the token response carries
 * the token itself.
 */
namespace SelneVik.Contracts;

/// <summary>
/// Config del frente publico/digital de Fraccionamiento Digital por sucursal.
/// </summary>
public sealed class FraccionamientoDigitalSucursalConfig
{
    public bool CompartirInformacion { get; set; }
    public bool CompartirProductos { get; set; }
    public bool MostrarPrecios { get; set; }
    public bool PermitirPedidos { get; set; }
    public string? TokenHash { get; set; }
    public string? TokenHint { get; set; }
    public int TokenVersion { get; set; }
}

/// <summary>
/// TokenHint and TokenConfigurado default to null and false when callers omit them.
/// </summary>
public sealed record FraccionamientoDigitalConfigResponse(
    Guid SucursalId,
    string Sucursal,
    FraccionamientoDigitalSucursalConfig Configuracion,
    string Nivel,
    string? TokenHint = null,
    bool TokenConfigurado = false);

public sealed record FraccionamientoTokenResponse(
    Guid SucursalId,
    string Token,
    string TokenHint,
    int Version,
    string Mensaje);
