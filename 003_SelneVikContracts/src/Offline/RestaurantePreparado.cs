/*
 * Gathers the restaurant data prepared for offline use: areas, tables, kitchen zones, bills,
 * categories and modifiers, plus service settings.
 */
namespace SelneVik.Contracts.Offline;

public sealed class RestaurantePreparado
{
    public List<AreaRestauranteDto> Areas { get; set; } = [];
    public List<MesaRestauranteDto> Mesas { get; set; } = [];
    public List<ZonaCocinaDto> Zonas { get; set; } = [];
    public List<ProductoZonaCocinaDto> Asignaciones { get; set; } = [];
    public List<ComandaDto> Cuentas { get; set; } = [];
    public List<CategoriaVendible> Categorias { get; set; } = [];
    public Dictionary<Guid, Guid?> CategoriaProducto { get; set; } = [];
    public List<ProductoModificadorGrupoDto> Modificadores { get; set; } = [];
    /// <summary>
    /// The defaults are tracking on and the "MESAS" service mode.
    /// </summary>
    public bool Seguimiento { get; set; } = true;
    public string ModoAtencion { get; set; } = "MESAS";
    /// <summary>
    /// Null means this setting was not provided, which is distinct from true or false.
    /// </summary>
    public bool? CancelacionEnviadaRequiereCodigo { get; set; }
    public bool PedidosPorComensal { get; set; }
}
