// Stand-in for the API server's data: the desktop versions that its update feed publishes. The seed
// publishes none; a test or a try adds one.
namespace SelneVik.ApiServer;

public sealed partial class DatosApi
{
    public List<VersionEscritorio> VersionesEscritorio { get; set; } = [];
}

/// <summary>A published desktop version and its installer's bytes.</summary>
public sealed record VersionEscritorio(string Version, byte[] Instalador);
