/*
 * Data contracts for the electronic invoicing module: collection policy, plan expansion quotes,
 * courtesy days, late fees, the client's invoicing setup, certificate (CSD) upload and invoice
 * issuance. Rules live in DataAnnotations attributes, so they take effect only when something runs
 * validation on these objects, such as model binding or a Validator call.
 */
using System.ComponentModel.DataAnnotations;

// Contratos del módulo de facturación electrónica CFDI 4.0.
namespace SelneVik.Contracts.Facturacion
{
    // ── Portal de facturación ──────────────────────────────────────────────

    // Política de cobro: días de gracia y cargo por retraso.
    public sealed class PoliticaCobro
    {
        /// <summary>
        /// Range bounds are inclusive, so 0 and 30 both pass.
        /// </summary>
        [Range(0, 30)] public int DiasGracia { get; set; }
        /// <summary>
        /// The typeof(decimal) overload parses the string bounds as decimal, so the check compares
        /// decimals rather than doubles.
        /// </summary>
        [Range(typeof(decimal), "0", "1000000")] public decimal CargoRetraso { get; set; }
    }

    // Cotización de ampliación del plan: plan y sucursales pedidas, cajas por sucursal,
    // y para el upgrade inmediato el cargo de hoy y la vigencia de la cotización.
    public sealed record AmpliacionInfo(
        Guid Id,
        string Estado,
        decimal Mensualidad,
        decimal DiferenciaMensual,
        DateTime Vence,
        string Url,
        string Plan,
        int Sucursales,
        int CajasPorSucursal,
        bool Inmediata = false,
        decimal CargoAhora = 0m,
        DateTime? CotizadaHasta = null);

    // Petición de cortesía (días de renta sin cargo).
    public sealed class CortesiaRequest : SeleccionSuscripcion
    {
        /// <summary>
        /// Each new instance gets a fresh Guid, so a caller that omits the id on a retry sends a
        /// different operation id every time.
        /// </summary>
        public Guid OperacionId { get; set; } = Guid.NewGuid();
        /// <summary>
        /// Defaults to 7, which lies inside the allowed 1 to 365.
        /// </summary>
        [Range(1, 365)] public int Dias { get; set; } = 7;
        /// <summary>
        /// Required rejects empty strings by default, so the "" default fails validation until a
        /// reason is supplied.
        /// </summary>
        [Required][StringLength(500)] public string Motivo { get; set; } = "";
    }

    // La cortesía registrada.
    public sealed record CortesiaInfo(
        Guid Id,
        int Dias,
        string Motivo,
        DateTime Desde,
        DateTime Hasta,
        string Estado);

    // Cargo por mora.
    public sealed record CargoMoraInfo(
        Guid Id,
        DateTime Vencimiento,
        DateTime GraciaHasta,
        decimal Monto,
        string Estado,
        string Metodo,
        string Referencia);

    // Petición de cobro de mora.
    public sealed class CobrarMoraRequest
    {
        /// <summary>
        /// Same per-instance default as the courtesy request's operation id.
        /// </summary>
        public Guid OperacionId { get; set; } = Guid.NewGuid();
        [Required][StringLength(100)] public string Referencia { get; set; } = "";
        [Required][StringLength(500)] public string Nota { get; set; } = "";
        // El total que el cliente confirmó.
        public decimal MontoConfirmado { get; set; }
    }

    // ── Configuración de facturación electrónica del cliente ───────────────

    public sealed class ConfiguracionFacturacionElectronica
    {
        /// <summary>
        /// RegularExpression passes null values, so Required is what rejects a missing regime; the
        /// anchored pattern demands exactly three digits.
        /// </summary>
        [Required]
        [RegularExpression("^[0-9]{3}$")]
        public string RegimenFiscal { get; set; } = "601";

        /// <summary>
        /// The "" default fails Required, so a postal code of exactly five digits must be set
        /// before this validates.
        /// </summary>
        [Required]
        [RegularExpression("^[0-9]{5}$")]
        public string CodigoPostal { get; set; } = "";

        /// <summary>
        /// Unlike the save request, nothing here restricts the provider to the accepted list.
        /// </summary>
        public string PacProveedor { get; set; } = "FACTURAMA";
        public bool ModoPrueba { get; set; }
        public bool CsdRegistrado { get; set; }
        public DateTime? CsdExpiraEn { get; set; }
        public DateTime? CsdActualizadoEn { get; set; }
        public bool FacturamaDisponible { get; set; }
        public bool PacDisponible { get; set; }
        /// <summary>
        /// The lists start empty rather than null.
        /// </summary>
        public List<string> PacHabilitados { get; set; } = new();
        public int TimbresMes { get; set; }
        public int TimbresDisponibles { get; set; }
        public decimal CostoTimbresMes { get; set; }
        public List<FacturaEmitidaInfo> Facturas { get; set; } = new();
    }

    /// <summary>
    /// Save request carrying only the three fields a client edits; validation rules match the
    /// configuration class plus a provider whitelist.
    /// </summary>
    public sealed class GuardarConfiguracionFacturacion
    {
        [Required]
        [RegularExpression("^[0-9]{3}$")]
        public string RegimenFiscal { get; set; } = "601";

        [Required]
        [RegularExpression("^[0-9]{5}$")]
        public string CodigoPostal { get; set; } = "";

        /// <summary>
        /// Anchors and alternation force an exact, case-sensitive match with one of the five names;
        /// "facturama" fails.
        /// </summary>
        [Required]
        // Proveedores PAC aceptados.
        [RegularExpression("^(FACTURAMA|FISCALISTO_TEST|FISCALISTO_LIVE|IPSOFACTURA_TEST|IPSOFACTURA_LIVE)$")]
        public string PacProveedor { get; set; } = "FACTURAMA";
    }

    /// <summary>
    /// Certificate and key arrive as Base64 text and are only checked for presence here, not
    /// decoded.
    /// </summary>
    public sealed class RegistrarCsdRequest
    {
        [Required]
        public string CertificateBase64 { get; set; } = "";

        [Required]
        public string PrivateKeyBase64 { get; set; } = "";

        [Required]
        [StringLength(200)]
        public string Password { get; set; } = "";
    }

    // ── Emisión de facturas ────────────────────────────────────────────────

    public sealed class EmitirFacturaRequest
    {
        /// <summary>
        /// Accepts 12 or 13 characters, with no check on their format.
        /// </summary>
        [Required]
        [StringLength(13, MinimumLength = 12)]
        public string RfcReceptor { get; set; } = "";

        [Required]
        [StringLength(300)]
        public string NombreReceptor { get; set; } = "";

        [Required]
        [RegularExpression("^[0-9]{3}$")]
        public string RegimenFiscalReceptor { get; set; } = "601";

        [Required]
        [RegularExpression("^[0-9]{5}$")]
        public string CodigoPostalReceptor { get; set; } = "";

        /// <summary>
        /// Only the length is limited, so any text of up to three characters passes.
        /// </summary>
        [Required]
        [StringLength(3)]
        public string UsoCfdi { get; set; } = "G03";

        /// <summary>
        /// Whitelist of two-digit payment codes; for example "07" or "1" fails the pattern.
        /// </summary>
        [Required]
        [RegularExpression("^(01|02|03|04|05|06|08|12|13|14|15|17|23|24|25|26|27|28|29|30|31|99)$")]
        public string FormaPago { get; set; } = "01";

        /// <summary>
        /// Only the exact strings "PUE" or "PPD" pass.
        /// </summary>
        [Required]
        [RegularExpression("^(PUE|PPD)$")]
        public string MetodoPago { get; set; } = "PUE";

        // Correo del receptor (opcional).
        [EmailAddress]
        [StringLength(254)]
        public string? Email { get; set; }

        /// <summary>
        /// The global-invoice fields below carry no validation attributes.
        /// </summary>
        public bool FacturaGlobal { get; set; }
        public string PeriodicidadGlobal { get; set; } = "01";
        public string MesesGlobal { get; set; } = "01";
        /// <summary>
        /// Evaluated when the object is constructed, using the UTC year at that moment.
        /// </summary>
        public int AnioGlobal { get; set; } = DateTime.UtcNow.Year;
    }
}
