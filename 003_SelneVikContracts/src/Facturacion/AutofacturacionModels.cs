/*
 * Generates, validates and formats 16-character billing codes drawn from a 32-symbol alphabet, and
 * defines the data shapes for commercial plans, subscription selections, cash payments and
 * subscription summaries. Generar draws each character with a cryptographic random number
 * generator. NormalizarCorto removes hyphens and whitespace and uppercases the input before
 * checking its length and alphabet. Formatear and NormalizarToken both build on NormalizarCorto,
 * and NormalizarToken also accepts longer tokens unchanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Security.Cryptography;

namespace SelneVik.Contracts.Facturacion;

public static class CodigoAutofacturacion
{
    // Sin 0, 1, I ni O para evitar ambiguedades comunes.
    private const string Alfabeto = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

    /// <summary>
    /// Alfabeto has 32 symbols and GetInt32 picks each of the 16 positions uniformly from it;
    /// string.Create fills the new string's buffer in place.
    /// </summary>
    public static string Generar() => string.Create(16, 0, (chars, _) =>
    {
        for (var i = 0; i < chars.Length; i++)
        {
            chars[i] = Alfabeto[RandomNumberGenerator.GetInt32(Alfabeto.Length)];
        }
    });

    /// <summary>
    /// Returns false and leaves codigo empty for null, blank or over-80-character input; the 80
    /// limit is checked before stripping, so separators count toward it. Example: "
    /// abcd-efgh-jkmn-pqrs" yields "ABCDEFGHJKMNPQRS".
    /// </summary>
    public static bool NormalizarCorto(string? entrada, out string codigo)
    {
        codigo = "";
        if (string.IsNullOrWhiteSpace(entrada) || entrada.Length > 80)
        {
            return false;
        }

        // Lowercase input is accepted because uppercasing happens before the alphabet check, but
        // separators other than hyphens and whitespace, such as dots, are kept and cause
        // rejection.
        var normalizado = new string(entrada
            .Where(c => c != '-' && !char.IsWhiteSpace(c))
            .ToArray())
            .ToUpperInvariant();
        if (normalizado.Length != 16 ||
            normalizado.Any(c => !Alfabeto.Contains(c)))
        {
            return false;
        }

        codigo = normalizado;
        return true;
    }

    /// <summary>
    /// Throws instead of returning false, so callers must pass a value NormalizarCorto accepts; the
    /// result is four groups of four, e.g. "ABCDEFGHJKMNPQRS" becomes "ABCD-EFGH-JKMN-PQRS".
    /// </summary>
    public static string Formatear(string codigo)
    {
        if (!NormalizarCorto(codigo, out var normalizado))
        {
            throw new ArgumentException("Código de facturación no válido.", nameof(codigo));
        }

        return string.Join("-", Enumerable.Range(0, 4)
            .Select(i => normalizado.Substring(i * 4, 4)));
    }

    /// <summary>
    /// Tries the short-code form first, then the long-token form, and returns null when neither
    /// matches.
    /// </summary>
    public static string? NormalizarToken(string? token)
    {
        if (NormalizarCorto(token, out var corto))
        {
            return corto;
        }

        // Compatibilidad con URLs generadas antes del rediseno. Ya no se emiten.
        if (token is { Length: >= 40 and <= 80 } &&
            token.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
        {
            return token;
        }

        return null;
    }
}

public sealed record ConciliarStripeRequest(
    string Identificador);

public sealed class PlanComercial
{
    public Guid Id { get; set; }
    public string Tipo { get; set; } = "POS";
    [Required, StringLength(100)] public string Nombre { get; set; } = "";
    [StringLength(500)] public string? Descripcion { get; set; }
    [Range(typeof(decimal), "1", "1000000")] public decimal PrecioMensual { get; set; }
    [Range(typeof(decimal), "1", "1000000")] public decimal? PrecioOfertaMensual { get; set; }
    /// <summary>
    /// A set offer price replaces the regular monthly price; a null offer falls back to
    /// PrecioMensual.
    /// </summary>
    public decimal PrecioVigente => PrecioOfertaMensual ?? PrecioMensual;
    /// <summary>
    /// PrecioPlaneacion may be zero, unlike the other prices, whose ranges start at 1.
    /// </summary>
    [Range(typeof(decimal), "0", "1000000")] public decimal PrecioPlaneacion { get; set; }
    [Range(typeof(decimal), "1", "1000000")] public decimal PrecioSucursal { get; set; }
    [Range(1, 1000)] public int MaxSucursales { get; set; } = 1;
    [Range(1, 1000)] public int MaxCajas { get; set; } = 1;
    public bool Activo { get; set; } = true;
    public bool VentaPublica { get; set; }
    public decimal? PrecioPlaneacionComplemento { get; set; }
    public decimal? PrecioFacturacionComplemento { get; set; }
    public List<ModuloComercialDetalle> ModulosIncluidos { get; set; } = [];
    public List<ModuloComercialDetalle> ComplementosDisponibles { get; set; } = [];
}
public sealed record ModuloComercialDetalle(
    Guid Id,
    string Clave,
    string Nombre,
    string? Descripcion,
    decimal PrecioMensual);
public sealed record PrecioDesdeInfo(decimal PrecioMensual);
public class SeleccionSuscripcion
{
    public Guid PlanId { get; set; }
    public List<Guid> ModulosAdicionalesIds { get; set; } = [];
    public bool Planeacion { get; set; }
    public bool FacturacionElectronica { get; set; }
    [Range(0, 999)] public int SucursalesExtra { get; set; }
    public decimal TotalConfirmado { get; set; }
}
public sealed class PagoEfectivoRequest : SeleccionSuscripcion
{
    /// <summary>
    /// Each new request gets a fresh identifier unless one is assigned, for example during
    /// deserialization.
    /// </summary>
    public Guid OperacionId { get; set; } = Guid.NewGuid();
    [Required, StringLength(100)] public string Referencia { get; set; } = "";
    [Required, StringLength(500)] public string Nota { get; set; } = "";
}
public sealed class ResumenSuscripcion
{
    public string Estado { get; set; } = "SIN CONTRATAR";
    public string Plan { get; set; } = "";
    public decimal? PrecioBaseContratado { get; set; }
    public decimal? PrecioSucursalContratada { get; set; }
    public string? AvisoContrato { get; set; }
    public AmpliacionInfo? Ampliacion { get; set; }
    public DateTime? AccesoHasta { get; set; }
    public bool StripeDisponible { get; set; }
    public bool PuedeOperar { get; set; }
    public bool Planeacion { get; set; }
    public bool FacturacionElectronica { get; set; }
    public decimal PrecioFacturacionElectronica { get; set; } = 199;
    public decimal PrecioPlaneacion { get; set; }
    public bool RenovacionStripe { get; set; }
    public bool TieneSuscripcionStripe { get; set; }
    public bool CancelarAlFinal { get; set; }
    public List<ModuloContratadoInfo> ModulosAdicionales { get; set; } = [];
    public Guid? PlanId { get; set; }
    public int Sucursales { get; set; }
    public int CajasPorSucursal { get; set; }
    public int SucursalesExtra { get; set; }
    public decimal Mensualidad { get; set; }
    /// <summary>
    /// Politica and the lists below start non-null, so they can be read without null checks.
    /// </summary>
    public PoliticaCobro Politica { get; set; } = new PoliticaCobro();
    public DateTime? Hasta { get; set; }
    public List<CortesiaInfo> Cortesias { get; set; } = [];
    public List<PagoLicenciaInfo> Pagos { get; set; } = [];
    public List<CargoMoraInfo> Cargos { get; set; } = [];
}
