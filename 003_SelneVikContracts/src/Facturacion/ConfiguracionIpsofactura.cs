/*
 * Carries the Ipsofactura settings: a record reporting which environments are enabled and have a
 * key, and a save request whose optional keys are capped at 300 characters.
 */
using System.ComponentModel.DataAnnotations;
namespace SelneVik.Contracts.Facturacion;
public sealed record IpsofacturaConfiguracion(bool SandboxHabilitado,bool ProduccionHabilitado,bool SandboxConfigurado,bool ProduccionConfigurado);
public sealed class GuardarIpsofactura {
    public bool SandboxHabilitado { get; set; }
    public bool ProduccionHabilitado { get; set; }
    [StringLength(300)] public string? SandboxApiKey { get; set; }
    [StringLength(300)] public string? ProduccionApiKey { get; set; }
}
