/*
 * Holds the Fiscalisto PAC settings along with the switches that enable Facturama and each
 * Fiscalisto environment. The read view only reports whether the test and live keys exist. The
 * save request carries the optional keys, each capped at 300 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace SelneVik.Contracts.Facturacion;

public sealed class ConfiguracionPacFiscalisto
{
    public bool TestKeyConfigurada { get; set; }
    public bool LiveKeyConfigurada { get; set; }
    public bool FacturamaHabilitado { get; set; }
    public bool FiscalistoTestHabilitado { get; set; }
    public bool FiscalistoLiveHabilitado { get; set; }
}

public sealed class GuardarConfiguracionPacFiscalisto
{
    [StringLength(300)] public string? TestApiKey { get; set; }
    [StringLength(300)] public string? LiveApiKey { get; set; }
    public bool FacturamaHabilitado { get; set; }
    public bool FiscalistoTestHabilitado { get; set; }
    public bool FiscalistoLiveHabilitado { get; set; }
}
