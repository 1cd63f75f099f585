// Stand-in for the API server's data: the platform's side. Its administrators (users of no company),
// the company's own Groq key, the CFDI stamp packages, the companies' stamp requests and balance,
// and the general settings of the stamping providers (Facturama, Fiscalisto, Ipsofactura).
using SelneVik.Contracts.Facturacion;

namespace SelneVik.ApiServer;

public sealed partial class DatosApi
{
    /// <summary>Platform administrators: they sign in like users but belong to no company.</summary>
    public List<UsuarioDatos> AdministradoresPlataforma { get; set; } = [];
    /// <summary>The company's own Groq key and when it was saved; none in the seed.</summary>
    public string? ClaveGroq { get; set; }
    public DateTime? ClaveGroqActualizada { get; set; }
    public List<PaqueteTimbresInfo> PaquetesTimbres { get; set; } = [];
    public List<SolicitudTimbresDatos> SolicitudesTimbres { get; set; } = [];
    /// <summary>Stamps credited to the company and stamps it has used.</summary>
    public int TimbresAsignados { get; set; }
    public int TimbresConsumidos { get; set; }
    public DateTime? TimbresVigenciaHasta { get; set; }
    public PacDatos Pac { get; set; } = new();

    public bool EsAdminPlataforma(UsuarioDatos u) => AdministradoresPlataforma.Contains(u);

    public SaldoTimbresDto SaldoTimbres() =>
        new(Empresa.Id, TimbresAsignados, TimbresConsumidos, 0, TimbresAsignados - TimbresConsumidos, TimbresVigenciaHasta);

    /// <summary>
    /// Authorising credits the request's stamps to the company; rejecting credits nothing. Only a
    /// request still waiting (PENDIENTE or PAGO_REVISION) is resolved.
    /// </summary>
    public void ResolverSolicitudTimbres(Guid id, ResolverSolicitudTimbresRequest r)
    {
        var s = SolicitudesTimbres.FirstOrDefault(x => x.Id == id) ?? throw new KeyNotFoundException("La solicitud de timbres no existe.");
        if (s.Estado is not ("PENDIENTE" or "PAGO_REVISION")) throw new InvalidOperationException($"La solicitud ya está {s.Estado}.");
        var autorizar = string.Equals(r.Accion, "AUTORIZAR", StringComparison.OrdinalIgnoreCase);
        if (!autorizar && !string.Equals(r.Accion, "RECHAZAR", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("La acción debe ser AUTORIZAR o RECHAZAR.");
        if (string.IsNullOrWhiteSpace(r.Nota)) throw new ArgumentException("Escribe la referencia del pago o el motivo.");
        s.Estado = autorizar ? "AUTORIZADA" : "RECHAZADA";
        s.NotaAdmin = r.Nota.Trim();
        s.ResueltaEn = DateTime.UtcNow;
        if (!autorizar) return;
        TimbresAsignados += s.Cantidad;
        if (r.VigenciaHasta != null) TimbresVigenciaHasta = r.VigenciaHasta;
    }

    /// <summary>Saves a package over the one with its id, or adds it.</summary>
    public void GuardarPaqueteTimbres(Guid id, PaqueteTimbresInfo p)
    {
        if (string.IsNullOrWhiteSpace(p.Nombre)) throw new ArgumentException("Escribe el nombre del paquete.");
        if (p.Cantidad < 1) throw new ArgumentException("El paquete debe tener al menos un timbre.");
        if (p.Precio <= 0) throw new ArgumentException("El precio debe ser mayor que cero.");
        var paquete = new PaqueteTimbresInfo { Id = id, Nombre = p.Nombre.Trim(), Cantidad = p.Cantidad, Precio = p.Precio, Activo = p.Activo, PrecioIncluyeIva = p.PrecioIncluyeIva };
        var i = PaquetesTimbres.FindIndex(x => x.Id == id);
        if (i < 0) PaquetesTimbres.Add(paquete);
        else PaquetesTimbres[i] = paquete;
    }
}

public sealed class SolicitudTimbresDatos
{
    public Guid Id { get; set; }
    public Guid? PaqueteId { get; set; }
    public int Cantidad { get; set; }
    public string Estado { get; set; } = "PENDIENTE";
    public string? NotaCliente { get; set; }
    public string? NotaAdmin { get; set; }
    public DateTime CreadoEn { get; set; }
    public DateTime? ResueltaEn { get; set; }
}

/// <summary>The platform's general stamping-provider settings; the keys and the password are never read back.</summary>
public sealed class PacDatos
{
    public bool FacturamaHabilitado { get; set; }
    public string FacturamaUsuario { get; set; } = "";
    public string? FacturamaPassword { get; set; }
    public bool FacturamaSandbox { get; set; } = true;
    public bool FiscalistoTestHabilitado { get; set; }
    public bool FiscalistoLiveHabilitado { get; set; }
    public string? FiscalistoTestKey { get; set; }
    public string? FiscalistoLiveKey { get; set; }
    public bool IpsofacturaSandboxHabilitado { get; set; }
    public bool IpsofacturaProduccionHabilitado { get; set; }
    public string? IpsofacturaSandboxKey { get; set; }
    public string? IpsofacturaProduccionKey { get; set; }
}
