/*
 * Mutable classes holding session, company, plan, registration and user data, each with public
 * setters and defaults so a serializer or caller can fill them field by field. SesionAcceso and
 * UsuarioInfo share four Puede flags and a Permisos map whose keys ignore case. String properties
 * start empty rather than null unless declared nullable, so readers need no null checks on them.
 */
namespace SelneVik.Shared.Dto;

public sealed class SesionAcceso
{
    public string Token { get; set; } = "";
    public Guid UsuarioId { get; set; }
    public string Nombre { get; set; } = "";
    /// <summary>
    /// Nullable, so a session may carry no company id while Empresa still holds an empty name.
    /// </summary>
    public Guid? EmpresaId { get; set; }
    public string Empresa { get; set; } = "";
    public bool ModoPrueba { get; set; }
    public bool SoloFacturacion { get; set; }
    public bool EsProveedorRed { get; set; }
    public bool EsAdminPlataforma { get; set; }
    public Guid? SucursalId { get; set; }
    /// <summary>
    /// Lookups ignore case, so "abc" and "ABC" hit one entry; assigning a new dictionary through
    /// the setter replaces this comparer with whatever the new one uses.
    /// </summary>
    public Dictionary<string, bool> Permisos { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public bool PuedeVerTodasSucursales { get; set; }
    public bool PuedeAutorizarDescuentos { get; set; }
    public bool PuedeModificarInventario { get; set; }
    public bool PuedeGestionarCaja { get; set; }
}

public sealed class EmpresaInfo
{
    public Guid Id { get; set; }
    public string Nombre { get; set; } = "";
    public string Rfc { get; set; } = "";
    public bool ModoPrueba { get; set; }
    public DateTime? ProduccionIniciadaEn { get; set; }
    public bool PendienteActivacion { get; set; }
    public bool Activa { get; set; }
    public bool Archivada { get; set; }
    public Guid? PlanId { get; set; }
    public bool TieneSuscripcionStripe { get; set; }
    public string? Plan { get; set; }
    /// <summary>
    /// Fixed text labels rather than nulls, so an EmpresaInfo filled without payment or license
    /// data still reports these strings.
    /// </summary>
    public string EstadoPago { get; set; } = "SIN PAGO REGISTRADO";
    public DateTime? AccesoHasta { get; set; }
    public string EstadoAcceso { get; set; } = "SIN LICENCIA";
}

public sealed class ResumenAmbienteInfo
{
    public bool ModoPrueba { get; set; }
    public DateTime? ProduccionIniciadaEn { get; set; }
    public long VentasPrueba { get; set; }
    public long FacturasPrueba { get; set; }
    public long ComandasPrueba { get; set; }
}

public sealed class PlanInfo
{
    public Guid Id { get; set; }
    public string Nombre { get; set; } = "";
    /// <summary>
    /// Defaults to "POS" when not set.
    /// </summary>
    public string Tipo { get; set; } = "POS";
    public bool Activo { get; set; }
}

public sealed class NotificacionRegistroConfig
{
    public bool CorreoDisponible { get; set; }
    public string Destinatario { get; set; } = "";
    public string Remitente { get; set; } = "";
}

public sealed class RegistroEmpresaResultado
{
    public bool ConfirmacionEnviada { get; set; }
    public bool AvisoPlataformaEnviado { get; set; }
    public bool PagoStripeDisponible { get; set; }
    public string? UrlPago { get; set; }
    public string? Plan { get; set; }
    public decimal Mensualidad { get; set; }
}

public sealed class AltaEmpresa
{
    public string Nombre { get; set; } = "";
    public string Rfc { get; set; } = "";
    /// <summary>
    /// A new AltaEmpresa starts in test mode, with 7 initial grace days and "Sucursal Central" as
    /// its first branch name, unless the caller overrides them.
    /// </summary>
    public bool ModoPrueba { get; set; } = true;
    public Guid? PlanId { get; set; }
    public int DiasGraciaInicial { get; set; } = 7;
    public string SucursalInicial { get; set; } = "Sucursal Central";
    public string Email { get; set; } = "";
    public string NombreAdministrador { get; set; } = "";
    public string Password { get; set; } = "";
}

public sealed class UsuarioInfo
{
    public Guid Id { get; set; }
    public string Nombre { get; set; } = "";
    public string Email { get; set; } = "";
    public bool Activo { get; set; }
    public Guid? SucursalId { get; set; }
    public string? Sucursal { get; set; }
    /// <summary>
    /// Both access flags start true, so a new UsuarioInfo has them set until a caller clears them.
    /// </summary>
    public bool AccesoWeb { get; set; } = true;
    public bool AccesoPos { get; set; } = true;
    public bool PuedeVerTodasSucursales { get; set; }
    public bool PuedeAutorizarDescuentos { get; set; }
    public bool PuedeModificarInventario { get; set; }
    public bool PuedeGestionarCaja { get; set; }
    public Dictionary<string, bool> Permisos { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
