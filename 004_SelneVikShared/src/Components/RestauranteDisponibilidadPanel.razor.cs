/*
 * Lets a permitted user pause or reactivate restaurant products for one branch. On start it loads
 * the active branches the session may see, picks one and loads the first page of products. Every
 * search, filter, page change and save runs through Ejecutar, which shares the ocupado and error
 * state. After a save, the same page is reloaded.
 */
using System.Linq;
using SelneVik.Shared.Clients;
using SelneVik.Shared.Dto;
using Microsoft.AspNetCore.Components;

namespace SelneVik.Shared.Components;

public partial class RestauranteDisponibilidadPanel
{
    private List<Sucursal> sucursales = new();
    [Parameter] public Guid? SucursalInicial { get; set; }
    [Inject] private PosApiClient Api { get; set; } = default!;
    /// <summary>
    /// False in local mode or with no session; Ejecutar checks it again, so no action runs without
    /// it.
    /// </summary>
    private bool PuedeGestionar => !Api.RestauranteEnModoLocal &&
        Api.Sesion is { } sesion && (sesion.PuedeVerTodasSucursales || sesion.PuedeAutorizarDescuentos);
    private Guid sucursal;
    private string busqueda = "";
    private string filtro = "";
    private Guid? editando;
    private string motivo = "";
    /// <summary>
    /// Only the exact text "true" sets the third flag of the pause request.
    /// </summary>
    private string duracion = "true";
    private PagedResult<BuscarProducto>? resultados;
    private string? error;
    private string? aviso;
    private bool soloPausados;
    private bool ocupado;

    protected override async Task OnInitializedAsync() {
        if (!PuedeGestionar) return;
        await Ejecutar(async () => {
            var sesion = Api.Sesion!;
            sucursales = (await Api.GetSucursales()).Where(s => s.Activa &&
                (sesion.PuedeVerTodasSucursales || sesion.SucursalId == s.Id)).ToList();
            // Picks SucursalInicial first, then the session's branch, then the first listed one;
            // Guid.Empty means no product load happens.
            sucursal = sucursales.FirstOrDefault(s => s.Id == SucursalInicial)?.Id
                ?? sucursales.FirstOrDefault(s => s.Id == sesion.SucursalId)?.Id
                ?? sucursales.FirstOrDefault()?.Id ?? Guid.Empty;
            if (sucursal != Guid.Empty) await Cargar(1);
        });
    }

    private Task CambiarSucursal(ChangeEventArgs args) {
        // A value that does not parse is ignored and the current branch stays.
        if (!Guid.TryParse(args.Value?.ToString(), out var id)) return Task.CompletedTask;
        sucursal = id; return Buscar();
    }

    private Task Buscar() { filtro = busqueda.Trim(); return Consultar(1); }
    private Task Filtrar(bool pausados) { soloPausados = pausados; return Buscar(); }
    /// <summary>
    /// No bounds are checked here; an empty page beyond the end falls back in Cargar.
    /// </summary>
    private Task Paginar(int paso) => Consultar((resultados?.Page ?? 1) + paso);

    private Task Consultar(int pagina) => Ejecutar(async () => {
        aviso = null; editando = null; resultados = null;
        await Cargar(pagina);
    });

    private async Task Cargar(int pagina) {
        var encontrados = await Api.GetProductosRestaurante(sucursal, null, filtro, false, pagina,
            soloPausados: soloPausados);
        // If a later page comes back empty, for example after items stop matching, page 1 is
        // fetched instead.
        if (encontrados.Items.Count == 0 && pagina > 1)
            encontrados = await Api.GetProductosRestaurante(sucursal, null, filtro, false, 1,
                soloPausados: soloPausados);
        resultados = encontrados;
    }

    private void Elegir(Guid id) { editando = id; duracion = "true"; motivo = "Agotado"; aviso = null; }

    private Task Guardar(BuscarProducto producto, bool pausar) => Ejecutar(async () => {
        aviso = null;
        await Api.GuardarPausaRestaurante(sucursal, producto.Id,
            new(pausar, pausar ? motivo.Trim() : null, pausar && duracion == "true"));
        editando = null;
        aviso = $"{producto.Nombre} quedó {(pausar ? "pausado" : "reactivado")}.";
        var pagina = resultados?.Page ?? 1;
        resultados = null;
        await Cargar(pagina);
    });

    private async Task Ejecutar(Func<Task> accion) {
        // A call made while another is running is dropped, not queued.
        if (ocupado || !PuedeGestionar) return;
        ocupado = true; error = null;
        try { await accion(); }
        catch (Exception ex) { error = ex.Message; }
        finally { ocupado = false; }
    }
}
