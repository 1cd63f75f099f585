/*
 * Defines how the device's scale is accessed, its stored settings with validation, and a reading
 * that converts weight into the sale unit. Validar limits settings to known values, and Cantidad
 * accepts only a recent reading whose result fits four decimals.
 */
namespace SelneVik.Shared.Scales;

/// <summary>The device's scale: its stored settings and one stable reading.</summary>
public interface IBasculaPos
{
    Task<ConfiguracionBascula> Configuracion();
    Task Guardar(ConfiguracionBascula config);
    Task<LecturaBascula> Leer(CancellationToken ct = default);
}

public sealed class ConfiguracionBascula
{
    public bool Habilitada { get; set; }
    public string Transporte { get; set; } = "TCP";
    public string Host { get; set; } = "";
    public int Puerto { get; set; }
    public string Protocolo { get; set; } = "MT_SICS";
    public string UnidadVenta { get; set; } = "kg";

    public void Validar()
    {
        // Only these literal values pass, and the comparisons are case-sensitive, so "tcp" or "KG"
        // are rejected.
        if (Transporte is not "TCP" and not "TECLADO" ||
            Protocolo is not "MT_SICS" and not "ASCII_ST" ||
            UnidadVenta is not "kg" and not "g")
            throw new InvalidOperationException("Selecciona transporte, protocolo y unidad válidos.");
        // Host and port are checked only when the scale is enabled over TCP; keyboard entry or a
        // disabled scale skips them.
        if (Habilitada && Transporte == "TCP" &&
            (string.IsNullOrWhiteSpace(Host) || Host.Contains('/') || Host.Length > 253 ||
             Puerto is < 1 or > 65535))
            throw new InvalidOperationException(
                "Captura la IP o nombre de red y el puerto TCP indicado en el manual de la báscula.");
    }
}

public sealed record LecturaBascula(decimal Peso, string Unidad, DateTimeOffset RecibidaEn)
{
    public decimal Cantidad(string unidadVenta)
    {
        // A reading expires after 15 seconds, and one timestamped more than 1 second in the future
        // is also refused.
        if (DateTimeOffset.UtcNow - RecibidaEn > TimeSpan.FromSeconds(15) ||
            RecibidaEn > DateTimeOffset.UtcNow.AddSeconds(1))
            throw new InvalidOperationException("La lectura venció. Vuelve a pesar el producto.");
        decimal salida = (Unidad, unidadVenta) switch
        {
            ("kg", "kg") or ("g", "g") => Peso,
            ("kg", "g") => Peso * 1000m,
            ("g", "kg") => Peso / 1000m,
            _ => throw new InvalidOperationException(
                "La unidad de la báscula no es compatible con la unidad de venta.")
        };
        // For example, 1.2345 g sold in kg becomes 0.0012345, which has more than four decimals,
        // so it is rejected.
        if (salida <= 0 || decimal.Round(salida, 4) != salida)
            throw new InvalidOperationException(
                "El peso debe ser positivo y representable con hasta cuatro decimales en la unidad de venta.");
        return salida;
    }
}
