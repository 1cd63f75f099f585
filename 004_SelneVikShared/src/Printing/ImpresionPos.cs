/*
 * Holds per-device printer settings and resolves, from a destination string, which printer, paper
 * width and font size apply. Destinations starting with "COCINA", optionally as "COCINA:<zone
 * guid>", use kitchen settings, and all others use ticket settings. Mobile network and USB
 * printers are stored alongside. The interfaces describe the platform side that lists printers,
 * saves this configuration and prints lines or tickets.
 */
namespace SelneVik.Shared.Printing;

public sealed class ConfiguracionImpresionPos
{
    public Guid? SucursalCajaId { get; set; }
    public Guid? CajaFisicaId { get; set; }
    public string ImpresoraTicket { get; set; } = "";
    public string FormatoTicket { get; set; } = "TERMICO";
    public int PapelTicketMm { get; set; } = 80;
    public int CopiasTicket { get; set; } = 1;
    public string ImpresoraCocina { get; set; } = "";
    public Dictionary<Guid, string> ImpresorasPorZonaCocina { get; set; } = [];
    public HashSet<Guid> ZonasCocinaImpresionPorPersona { get; set; } = [];
    /// <summary>
    /// A destination is a sheet only when its format is "CARTA" in any case. Every other format,
    /// including the default "TERMICO", is thermal.
    /// </summary>
    public bool EsHoja(string destino) => (destino.StartsWith("COCINA", StringComparison.OrdinalIgnoreCase)
        ? FormatoCocina : FormatoTicket).Equals("CARTA", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Sheets always get 216 mm, which the HTML renderer prints as letter size. Thermal
    /// destinations use the configured kitchen or ticket width.
    /// </summary>
    public int ResolverPapel(string destino) => EsHoja(destino) ? 216
        : destino.StartsWith("COCINA", StringComparison.OrdinalIgnoreCase) ? PapelCocinaMm : PapelTicketMm;
    public string FormatoCocina { get; set; } = "TERMICO";
    public int PapelCocinaMm { get; set; } = 80;
    public int CopiasCocina { get; set; } = 1;
    public Dictionary<string, int> TamanoLetraPorImpresora { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<Guid, int> TamanoLetraPorZonaCocina { get; set; } = [];
    public int? TamanoLetraTicket { get; set; }
    public int? TamanoLetraCocina { get; set; }

    public int ResolverTamanoLetra(string destino)
    {
        var cocina = destino.StartsWith("COCINA", StringComparison.OrdinalIgnoreCase);
        var separador = destino.IndexOf(':');
        // Como la elección de impresora cocina es LOCAL del dispositivo,
        // también lo es su letra: indexándola por sucursal y zona, dejaría de
        // surtir efecto en cuanto la estación migrara a otra sucursal.
        if (cocina && separador >= 0 && Guid.TryParse(destino[(separador + 1)..], out var zonaCocina)
            && TamanoLetraPorZonaCocina?.TryGetValue(zonaCocina, out var letraZona) == true)
            return Math.Clamp(letraZona, 1, 3);
        // After the zone size, an explicit kitchen or ticket size wins. Failing that, the size
        // stored for the resolved printer applies, then the one for the general kitchen printer,
        // and finally 1. Found values are clamped to 1–3, so 5 becomes 3.
        var tamanoDestino = cocina ? TamanoLetraCocina : TamanoLetraTicket;
        return tamanoDestino.HasValue
            ? Math.Clamp(tamanoDestino.Value, 1, 3)
            : TamanoLetraAlmacenada(ResolverImpresora(destino)) ?? TamanoLetraAlmacenada(
            cocina ? ImpresoraCocina : null) ?? 1;
    }

    public string ResolverImpresora(string destino)
        => !destino.StartsWith("COCINA", StringComparison.OrdinalIgnoreCase)
            ? ImpresoraTicket
            : ResolverImpresoraCocina(destino);
    /// <summary>Auxiliares móviles de red y WebUSB. La identidad estable
    /// guarda la letra vigente por cada aparato, evitando migrar valores.</summary>
    public List<ImpresoraMovil> ImpresorasMoviles { get; set; } = [];
    /// <summary>
    /// A parsable zone guid mapped to a non-blank printer selects that printer. A missing guid, an
    /// unmapped zone or a blank entry falls back to ImpresoraCocina.
    /// </summary>
    private string ResolverImpresoraCocina(string destino)
    {
        var separador = destino.IndexOf(':');
        if (separador >= 0 && Guid.TryParse(destino[(separador + 1)..], out var zona) &&
            ImpresorasPorZonaCocina?.TryGetValue(zona, out var especifica) == true &&
            !string.IsNullOrWhiteSpace(especifica)) return especifica;
        return ImpresoraCocina;
    }

    /// <summary>
    /// Checks the printer string itself first, then the Id and Name of each mobile printer whose Id
    /// or Name equals it, comparing keys case-insensitively. Returns null for a blank printer or
    /// when nothing matches.
    /// </summary>
    private int? TamanoLetraAlmacenada(string? impresora)
    {
        if (string.IsNullOrWhiteSpace(impresora) || TamanoLetraPorImpresora is null)
            return null;
        foreach (var identidad in new[] { impresora }.Concat((ImpresorasMoviles ?? [])
            .Where(p => p.Id.Equals(impresora, StringComparison.OrdinalIgnoreCase) ||
                p.Nombre.Equals(impresora, StringComparison.OrdinalIgnoreCase))
            .SelectMany(p => new[] { p.Id, p.Nombre })))
            foreach (var grabada in TamanoLetraPorImpresora)
                if (grabada.Key.Equals(identidad, StringComparison.OrdinalIgnoreCase))
                    return Math.Clamp(grabada.Value, 1, 3);
        return null;
    }
}

public sealed class ImpresoraMovil
{
    /// <summary>
    /// Each new instance gets a fresh 32-hex-digit id without hyphens. The defaults describe an
    /// active network printer on port 9100 using CP850 text.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Nombre { get; set; } = "Impresora";
    public string Tipo { get; set; } = "RED";
    public string Direccion { get; set; } = "";
    public int Puerto { get; set; } = 9100;
    public ConfiguracionWebUsb? Usb { get; set; }
    public bool Activa { get; set; } = true;
    public string CodificacionTexto { get; set; } = "CP850";
}

public sealed class ConfiguracionWebUsb
{
    public int ClassCode { get; set; } = 7;
    public string? Fabricante { get; set; }
    public string? Modelo { get; set; }
    public bool PruebaFisicaConfirmada { get; set; }
    public int VendorId { get; set; }
    public int ProductId { get; set; }
    public string? SerialNumber { get; set; }
    public int Configuration { get; set; }
    public int Interface { get; set; }
    public int Alternate { get; set; }
    public int Endpoint { get; set; }
    public bool Cortar { get; set; }
    public bool AbrirCajon { get; set; }
    public bool EscPosConfirmado { get; set; }
}

public sealed record ResultadoPruebaUsbAndroid(int BytesEnviados);

/// <summary>
/// When QrData is set, the HTML renderer shows only the QR. ImagenDataUri is drawn above the text
/// only if it is a data:image URI.
/// </summary>
public sealed record LineaImpresionPos(string Texto, bool Negrita = false, bool Centrada = false,
    string? ImagenDataUri = null, string? QrData = null);

public interface IImpresionPos
{
    bool EsNativa { get; }
    /// <summary>
    /// By default, every destination is direct exactly when the implementation is native.
    /// </summary>
    bool EsDirecta(string destino) => EsNativa;
    Task<IReadOnlyList<string>> ObtenerImpresoras();
    Task<ConfiguracionImpresionPos?> ObtenerConfiguracion();
    Task GuardarConfiguracion(ConfiguracionImpresionPos configuracion);
    Task Imprimir(string destino, IReadOnlyList<LineaImpresionPos> lineas);
    Task ImprimirTicket(Dto.Ticket ticket);
}

/// <summary>Printing that also talks to printers directly (network, Bluetooth) beside the system's.</summary>
public interface IImpresionDirecta
{
    Task<IReadOnlyList<ImpresoraMovil>> ObtenerBluetoothEmparejadas();
}
