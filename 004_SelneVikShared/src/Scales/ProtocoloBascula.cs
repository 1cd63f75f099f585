using System.Globalization;
using System.Text.RegularExpressions;

namespace SelneVik.Shared.Scales;

/// <summary>Reads one frame of the two protocols that ConfiguracionBascula accepts.</summary>
public static class ProtocoloBascula
{
    // MT_SICS answer to "S": "S S     1.234 kg" is stable, "S D ..." still moving, "S I" busy,
    // "S +" / "S -" over or under range.
    private static readonly Regex Sics = new(@"^\s*S\s+(?<estado>\S)(?:\s+(?<peso>[-+]?\s*\d+(?:\.\d+)?)\s*(?<unidad>[a-zA-Z]+))?\s*$");
    // ASCII_ST continuous frame: "ST,GS,+  1.234kg", with US for unstable and OL for overload;
    // GS is the gross weight and NT the net weight.
    private static readonly Regex Continua = new(@"^\s*(?<estado>[A-Z]{2})\s*,\s*(?<tipo>[A-Z]{2})\s*,\s*(?<peso>[-+]?\s*\d+(?:\.\d+)?)\s*(?<unidad>[a-zA-Z]+)\s*$");

    /// <summary>
    /// Gives the stable weight of the frame, received now. An unstable, overloaded or unreadable
    /// frame throws InvalidOperationException with a message for the cashier.
    /// </summary>
    public static LecturaBascula Parse(string trama, string protocolo)
    {
        var m = (protocolo switch
        {
            "MT_SICS" => Sics,
            "ASCII_ST" => Continua,
            _ => throw new InvalidOperationException("Selecciona un protocolo de báscula válido.")
        }).Match(trama ?? "");
        if (!m.Success)
            throw new InvalidOperationException("La báscula envía un formato no soportado. Revisa el protocolo configurado.");
        if (m.Groups["estado"].Value != (protocolo == "MT_SICS" ? "S" : "ST"))
            throw new InvalidOperationException("El peso no está estable. Espera a que la báscula se detenga y vuelve a leer.");
        // A tare frame (TR) or a SICS answer without a weight is no weight to sell.
        if (!m.Groups["peso"].Success || m.Groups["tipo"].Value == "TR")
            throw new InvalidOperationException("La báscula envía un formato no soportado. Revisa el protocolo configurado.");
        var peso = decimal.Parse(m.Groups["peso"].Value.Replace(" ", ""), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
        return new LecturaBascula(peso, m.Groups["unidad"].Value.ToLowerInvariant(), DateTimeOffset.UtcNow);
    }
}
