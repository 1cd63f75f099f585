/*
 * Checks two shared pieces directly, with no host: the scale frame parser refusing unstable
 * readings, and the ESC/POS encoder, whose bytes are compared as a hex string.
 */
using SelneVik.Shared.Printing;
using SelneVik.Shared.Scales;

namespace SelneVik.Tests;

public class ImpresionBasculaTests
{
    [Fact]
    public void Las_tramas_inestables_se_rechazan()
    {
        // Each frame carries its protocol's unstable marker, so Parse throws instead of returning
        // the weight.
        Assert.Throws<InvalidOperationException>(() => ProtocoloBascula.Parse("S D     1.234 kg", "MT_SICS"));
        Assert.Throws<InvalidOperationException>(() => ProtocoloBascula.Parse("US,GS,+  0.750kg", "ASCII_ST"));
    }

    [Fact]
    public void Una_linea_negrita_centrada_con_qr_y_corte_lleva_sus_comandos_escpos()
    {
        var hex = Convert.ToHexString(CodificadorEscPos.Crear(
            [new("Año", Negrita: true, Centrada: true), new("", QrData: "https://x.mx")], 1, codificacionTexto: "CP850"));
        Assert.StartsWith("1B40", hex);                       // ESC @
        Assert.Contains("1B7402", hex);                       // ESC t 2: CP850 table
        Assert.Contains("1B61011B4501" + "41A46F" + "0A", hex); // centred, bold, "Año" in CP850
        Assert.Contains("1D286B0400314132", hex);             // QR model 2
        // The length field 0F00 is little-endian 15: the 12 bytes of the URL plus the 3 header
        // bytes 31 50 30.
        Assert.Contains("1D286B0F00315030" + Convert.ToHexString("https://x.mx"u8), hex); // QR store
        Assert.Contains("1D286B0300315130", hex);             // QR print
        Assert.EndsWith("1D564200", hex);                     // GS V partial cut
    }
}
