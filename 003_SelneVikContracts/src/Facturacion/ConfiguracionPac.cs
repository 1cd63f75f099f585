/*
 * Shapes the Facturama PAC settings: a read view that only reports whether a password is stored, a
 * save request, and a connection-test result that names the environment.
 */
using System.ComponentModel.DataAnnotations;

namespace SelneVik.Contracts.Facturacion;

public sealed class ConfiguracionPacFacturama
{
    public string Usuario { get; set; } = "";
    public bool PasswordConfigurado { get; set; }
    public bool Configurado { get; set; }
    public bool Sandbox { get; set; } = true;
    /// <summary>
    /// Sandbox defaults to true, so a new instance reports "Pruebas" until Sandbox is set to false.
    /// </summary>
    public string Ambiente => Sandbox ? "Pruebas" : "Producción";
}

public sealed class GuardarConfiguracionPacFacturama
{
    [Required, StringLength(254)] public string Usuario { get; set; } = "";
    /// <summary>
    /// Password may be null; when it is given, it must be 8 to 300 characters.
    /// </summary>
    [StringLength(300, MinimumLength = 8)] public string? Password { get; set; }
    public bool Sandbox { get; set; } = true;
}

public sealed record PruebaPacFacturama(bool Exitosa, string Mensaje, string Ambiente);
