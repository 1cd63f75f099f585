/*
 * Code-behind for a Blazor tablet view of restaurant ordering. It receives tables, open tickets,
 * categories, products and a draft order as parameters, and it reports user actions back through
 * event callbacks, keeping only view state of its own. From its local area, state and type filters
 * it derives which tables and which tickets without a table are shown, and it sums quantities and
 * totals from the draft lines. A private panel value picks one of three panels. OnParametersSet
 * resets that value when the current table or ticket changes and applies an outside panel request
 * once per request number; OnAfterRenderAsync then reports each panel change to the parent.
 */
using System.Linq;
using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using SelneVik.Contracts;
using SelneVik.Shared.Clients;
using SelneVik.Shared.Dto;

namespace SelneVik.Shared.Components;

public partial class RestauranteTabletVista
{
    [Inject] private PosApiClient Api { get; set; } = default!;
    [Parameter] public string Usuario { get; set; } = "";
    [Parameter] public string Sucursal { get; set; } = "";
    [Parameter] public List<MesaRestauranteDto> Mesas { get; set; } = [];
    [Parameter] public List<ComandaDto> Cuentas { get; set; } = [];
    [Parameter] public List<CategoriaVendible> Categorias { get; set; } = [];
    [Parameter] public List<BuscarProducto> Productos { get; set; } = [];
    [Parameter] public int Cubiertos { get; set; } = 1;
    [Parameter] public bool GestionComensales { get; set; }
    [Parameter] public int? Comensal { get; set; }
    [Parameter] public EventCallback<int?> ComensalChanged { get; set; }
    [Parameter] public EventCallback AgregarComensal { get; set; }
    [Parameter] public bool PuedeCrearProducto { get; set; }
    [Parameter] public EventCallback NuevoProducto { get; set; }

    /// <summary>
    /// An empty or non-numeric select value is passed on as null, meaning no diner is selected.
    /// </summary>
    private Task SeleccionarPersona(ChangeEventArgs args) =>
        ComensalChanged.InvokeAsync(int.TryParse(args.Value?.ToString(), out var persona) ? persona : null);
    [Parameter] public string Busqueda { get; set; } = "";
    [Parameter] public string ModoProductos { get; set; } = "FAVORITOS";
    [Parameter] public bool SinConexion { get; set; }
    [Parameter] public bool Ocupado { get; set; }
    [Parameter] public bool Seguimiento { get; set; }
    [Parameter] public bool ApiCompatible { get; set; }
    [Parameter] public bool PendientesCocina { get; set; }
    [Parameter] public bool Buscando { get; set; }
    [Parameter] public MesaRestauranteDto? MesaActual { get; set; }
    [Parameter] public ComandaDto? Cuenta { get; set; }
    [Parameter] public PedidoMovilRestaurante? Borrador { get; set; }
    [Parameter] public int TotalProductos { get; set; }
    [Parameter] public Func<Guid, decimal> Disponible { get; set; } = _ => 0m;

    /// <summary>
    /// Cache of image URLs by product id; ids listed in imagenesFallidas are neither cached nor
    /// returned.
    /// </summary>
    private readonly Dictionary<Guid, string?> imagenesProducto = [];
    private readonly HashSet<Guid> imagenesFallidas = [];
    private string? grupoCategoriasExpandido;
    private Panel panel;
    private Guid? mesaAnterior;
    private Guid? cuentaAnterior;
    private Panel? panelNotificado;
    private Guid? area;
    /// <summary>
    /// Starts at int.MinValue so the first SolicitudPanel value is treated as a new request, unless
    /// it is int.MinValue itself.
    /// </summary>
    private int solicitudAplicada = int.MinValue;
    private string estado = "TODAS";
    private string tipo = "TODAS";

    private CategoriaVendible? CategoriaSeleccionada =>
        Categorias.FirstOrDefault(c => c.Id == CategoriaActual);

    private Task SeleccionarRuta(Guid? id)
    {
        grupoCategoriasExpandido = null;
        return Categoria.InvokeAsync(new(id is null ? "TODOS" : "CATEGORIA", id));
    }

    private Task VerFavoritos()
    {
        grupoCategoriasExpandido = null;
        return Categoria.InvokeAsync(new("FAVORITOS", null));
    }

    [Parameter] public Guid? CategoriaActual { get; set; }

    [Parameter] public decimal Total { get; set; }
    [Parameter] public bool MesasHabilitadas { get; set; } = true;
    [Parameter] public string VistaPrincipal { get; set; } = "MESAS";
    [Parameter] public bool ParaLlevarHabilitado { get; set; } = true;
    [Parameter] public bool DeliveryHabilitado { get; set; } = true;
    [Parameter] public EventCallback<MesaRestauranteDto> MesaSeleccionada { get; set; }
    [Parameter] public EventCallback<int> CubiertosChanged { get; set; }
    [Parameter] public EventCallback<Guid> Agregar { get; set; }
    [Parameter] public EventCallback<LineaPedidoMovil> RestarLinea { get; set; }
    [Parameter] public EventCallback<LineaPedidoMovil> AumentarLinea { get; set; }
    [Parameter] public EventCallback<string> Buscar { get; set; }
    [Parameter] public EventCallback<FiltroCategoria> Categoria { get; set; }
    [Parameter] public EventCallback<CambioNota> Nota { get; set; }
    [Parameter] public EventCallback AbrirMesa { get; set; }
    [Parameter] public EventCallback Enviar { get; set; }
    [Parameter] public EventCallback VerCuenta { get; set; }
    [Parameter] public EventCallback Cocina { get; set; }
    private bool HayCuentasHabilitadas => CuentasPersonasHabilitadas ||
        ParaLlevarHabilitado || DeliveryHabilitado;
    [Parameter] public bool CuentasPersonasHabilitadas { get; set; }
    [Parameter] public EventCallback<ComandaDto> CuentaElegida { get; set; }
    [Parameter] public EventCallback<string> NuevaCuenta { get; set; }
    [Parameter] public EventCallback VerMas { get; set; }
    [Parameter] public bool SinMesaActiva { get; set; }

    /// <summary>
    /// Only tickets with no table that are neither closed nor cancelled.
    /// </summary>
    private IEnumerable<ComandaDto> CuentasSinMesa => Cuentas.Where(x => x.MesaId == null &&
        x.Estado is not ("CERRADA" or "CANCELADA"));

    /// <summary>
    /// The "PARA_LLEVAR" filter also matches "MOSTRADOR" tickets, and "TODAS" matches every ticket;
    /// any other filter value must equal TipoAtencion exactly.
    /// </summary>
    private bool CuentaEnTipo(ComandaDto x) => tipo switch
    {
        "PARA_LLEVAR" => x.TipoAtencion is "PARA_LLEVAR" or "MOSTRADOR",
        "TODAS" => true,
        _ => tipo == x.TipoAtencion
    };

    private IEnumerable<ComandaDto> CuentasVisibles =>
        CuentasSinMesa.Where(CuentaEnTipo);

    /// <summary>
    /// Tables are listed only under the "TODAS" or "MESAS" type filter. A null area matches every
    /// area, and the result is ordered by Orden, then Nombre.
    /// </summary>
    private IEnumerable<MesaRestauranteDto> MesasVisibles =>
        Mesas.Where(m => (tipo is "TODAS" or "MESAS") &&
            (area is null || m.AreaId == area) &&
            (estado == "TODAS" || m.Estado == estado))
            .OrderBy(m => m.Orden).ThenBy(m => m.Nombre);

    private decimal CantidadPendiente =>
        Borrador?.Lineas.Sum(l => l.Cantidad) ?? 0m;
    private decimal TotalPendiente =>
        Borrador?.Lineas.Sum(l => l.Cantidad * l.PrecioEstimado) ?? 0m;
    /// <summary>
    /// Quantity already on the ticket plus the quantity pending in the draft; for example, 3 sent
    /// and 2 pending gives 5.
    /// </summary>
    private decimal CantidadProductos =>
        (Cuenta?.Lineas.Sum(l => l.Cantidad) ?? 0m) + CantidadPendiente;

    /// <summary>
    /// Each call refreshes the cache from the current Productos, so an id keeps its last known URL
    /// even after it leaves Productos. The result is null when there is no URL or when the id is in
    /// imagenesFallidas.
    /// </summary>
    private string? ImagenProducto(Guid id)
    {
        foreach (var producto in Productos)
        {
            if (!string.IsNullOrWhiteSpace(producto.ImagenUrl) &&
                !imagenesFallidas.Contains(producto.Id))
                imagenesProducto[producto.Id] = producto.ImagenUrl;
        }

        return imagenesProducto.TryGetValue(id, out var url) && !imagenesFallidas.Contains(id)
            ? url : null;
    }

    /// <summary>
    /// A locked draft shows the verify label; otherwise the label depends on whether any draft
    /// quantity is pending.
    /// </summary>
    private string TextoEnviar => Borrador?.Bloqueado == true
        ? "Verificar envío"
        : CantidadPendiente > 0 ? "Confirmar y enviar a cocina" : "Enviar a cocina";
    [Parameter] public string? PanelSolicitado { get; set; }
    [Parameter] public int SolicitudPanel { get; set; }
    [Parameter] public EventCallback<string> PanelCambiado { get; set; }

    protected override void OnParametersSet()
    {
        // With no active table, the tables panel is replaced by the menu.
        if (SinMesaActiva && panel == Panel.Mesas) panel = Panel.Menu;
        // A change of table or ticket resets the panel: menu if there is a ticket, order if there
        // is only a table, tables otherwise.
        if (mesaAnterior != MesaActual?.Id || cuentaAnterior != Cuenta?.Id)
        {
            mesaAnterior = MesaActual?.Id;
            cuentaAnterior = Cuenta?.Id;
            panel = Cuenta is not null ? Panel.Menu :
                MesaActual is not null ? Panel.Pedido : Panel.Mesas;
        }

        // Each request number is applied only once, so later renders with the same number do not
        // undo panel changes made in the view. A Menu request needs a ticket, and a Pedido request
        // needs a ticket or a table. A request with an unknown name or an unmet condition is
        // dropped, but its number is still consumed.
        if (SolicitudPanel == solicitudAplicada) return;
        solicitudAplicada = SolicitudPanel;
        if (Enum.TryParse<Panel>(PanelSolicitado, out var solicitado) &&
            (solicitado != Panel.Menu || Cuenta is not null) &&
            (solicitado != Panel.Pedido || Cuenta is not null || MesaActual is not null))
            panel = solicitado;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The parent is notified only when the panel differs from the one last reported; because
        // panelNotificado starts as null, the first render always notifies.
        if (panelNotificado == panel) return;
        panelNotificado = panel;
        await PanelCambiado.InvokeAsync(panel.ToString());
    }

    /// <summary>
    /// Tapping the table that is already current switches panels locally, and the parent is
    /// notified in every case.
    /// </summary>
    private async Task SeleccionarMesa(MesaRestauranteDto mesa)
    {
        if (MesaActual?.Id == mesa.Id)
            panel = Cuenta is null ? Panel.Pedido : Panel.Menu;

        await MesaSeleccionada.InvokeAsync(mesa);
    }

    /// <summary>
    /// Two decimals with es-MX grouping; for example, 1234.5 becomes "1,234.50".
    /// </summary>
    private static string Dinero(decimal importe) =>
        importe.ToString("N2", CultureInfo.GetCultureInfo("es-MX"));

    public sealed record FiltroCategoria(string Modo, Guid? Id);

    public sealed record CambioNota(LineaPedidoMovil Linea, string? Nota);

    /// <summary>
    /// The member names serve as the strings parsed from PanelSolicitado and sent through
    /// PanelCambiado.
    /// </summary>
    private enum Panel
    {
        Mesas,
        Menu,
        Pedido
    }
}
