/*
 * Backs the inventory page. It loads categories, branches, warehouses and stock from the API,
 * filters the stock rows in memory, records movements through the local POS service, pages through
 * a product's kardex and runs a physical count cut. All page state lives in fields. Most handlers
 * set _busy and clear _error around an API call, and they report any failure as the exception
 * message in _error rather than throwing. Saving a movement and paging the kardex need a selected
 * product, set by Seleccionar. Capturar and CerrarCorte dereference _corte, so IniciarCorte must
 * succeed first.
 */
using System.Globalization;
using SelneVik.Offline;
using SelneVik.Shared.Clients;
using SelneVik.Shared.Dto;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace SelneVik.Desktop.Components.Pages;

[Route("/inventario")]
public partial class Inventario : ComponentBase
{
    private string _q = "", _nota = "", _tipo = "ENTRADA", _concepto = "OTRO", _estadoStock = "";
    private Guid _almacenId, _categoriaId;
    private decimal _cantidad = 1;
    private bool _busy;
    private string? _error, _ok;
    private DateTime? _actualizado;
    private List<SimpleCatalogo> _categorias = [];
    private List<Sucursal> _sucursales = [];
    private List<AlmacenInfo> _almacenes = [];
    private List<ExistenciaStock> _stock = [];
    private List<Producto> _productos = [];
    private PagedResult<MovimientoInventario>? _kardex;
    private Producto? _producto;
    private CorteInventarioDto? _corte;
    [Inject] private LocalPos Local { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private PosApiClient Api { get; set; } = default!;
    /// <summary>
    /// When no branch matches, the null branch name concatenates as empty, giving " · " followed by
    /// the warehouse name.
    /// </summary>
    private string NombreAlmacen(AlmacenInfo a) => _sucursales.FirstOrDefault(x => x.Id == a.SucursalId)?.Nombre + " · " + a.Nombre;
    private void CambiarCategoria()
    {
        _productos.Clear();
        // Choosing a specific category drops the selection only if the product belongs to another
        // category. Choosing all categories (Guid.Empty) keeps it.
        if (_categoriaId != Guid.Empty && _producto?.CategoriaId != _categoriaId) { _producto = null; _kardex = null; }
    }
    private void LimpiarFiltros()
    {
        _q = ""; _estadoStock = ""; _categoriaId = Guid.Empty; _productos.Clear();
    }
    private void CambiarAlmacen()
    {
        _kardex = null;
    }
    /// <summary>
    /// Unknown codes fall back to underscores replaced by spaces, so "TIPO_X" becomes "TIPO X".
    /// </summary>
    private static string Etiqueta(string value) => value switch
    {
        "ENTRADA" => "Entrada de mercancía",
        "SALIDA" => "Salida de mercancía",
        "AJUSTE_POSITIVO" => "Ajuste positivo",
        "AJUSTE_NEGATIVO" => "Ajuste negativo",
        "TRANSFERENCIA" => "Transferencia",
        "RECEPCION" => "Recepción",
        "DEVOLUCION" => "Devolución",
        "CONTEO" => "Conteo físico",
        "MERMA" => "Merma",
        "CADUCIDAD" => "Caducidad",
        "DANO" => "Daño",
        "CONSUMO_INTERNO" => "Consumo interno",
        "OTRO" => "Otro",
        _ => value.Replace('_', ' ')
    };
    private async Task Gestionar(ExistenciaStock stock)
    {
        // Ignores a row click while another operation is running.
        if (_busy) return;
        _busy = true; _error = null;
        try
        {
            var productoCompleto = await Api.GetProducto(stock.ProductoId);
            // The form then targets the row's warehouse, so Guardar and Kardex use it.
            _almacenId = stock.AlmacenId;
            Seleccionar(productoCompleto);
        }
        catch (Exception ex) { _error = ex.Message; }
        finally { _busy = false; }
    }
    /// <summary>
    /// The valid concepts depend on the type, and "OTRO" is in both lists, so it is always a valid
    /// reset.
    /// </summary>
    private void CambiarOperacion() => _concepto = "OTRO";
    /// <summary>
    /// Only ENTRADA and AJUSTE_POSITIVO get incoming concepts; every other type, SALIDA included,
    /// gets the loss concepts.
    /// </summary>
    private string[] Conceptos => _tipo is "ENTRADA" or "AJUSTE_POSITIVO" ? ["RECEPCION","DEVOLUCION","OTRO"] : ["MERMA","CADUCIDAD","DANO","CONSUMO_INTERNO","OTRO"];
    /// <summary>
    /// All conditions must hold, and an empty value disables its condition. With "bajo", a row with
    /// Existencia 3 and Minimo 5 matches, while Existencia 0 matches only "agotado".
    /// </summary>
    private IEnumerable<ExistenciaStock> Filas => _stock.Where(e =>
        (_categoriaId == Guid.Empty || e.CategoriaId == _categoriaId) &&
        (_estadoStock switch { "agotado" => e.Existencia <= 0, "bajo" => e.Existencia > 0 && e.Existencia <= e.Minimo, _ => true }) &&
        (_almacenId == Guid.Empty || e.AlmacenId == _almacenId) &&
        (string.IsNullOrWhiteSpace(_q) || e.Producto.Contains(_q, StringComparison.OrdinalIgnoreCase) || e.Codigo.Contains(_q, StringComparison.OrdinalIgnoreCase)));
    protected override async Task OnInitializedAsync() => await Cargar();
    private async Task Cargar()
    {
        _busy = true; _error = null;
        try
        {
            _categorias = await Api.GetCategorias();
            _sucursales = await Api.GetSucursales();
            _almacenes = await Api.GetAlmacenes();
            _stock = await Api.GetExistencias();
            _actualizado = DateTime.Now;
            // Keeps a warehouse already chosen; otherwise it prefers the local snapshot's
            // warehouse, then the single warehouse when exactly one exists, else leaves all
            // warehouses.
            if (_almacenId == Guid.Empty) _almacenId = Local.Snapshot?.AlmacenId ?? (_almacenes.Count == 1 ? _almacenes[0].Id : Guid.Empty);
        }
        catch (Exception ex) { _error = ex.Message; }
        finally { _busy = false; }
    }
    private async Task Buscar()
    {
        _busy = true; _error = null;
        // Only the first 50 results are loaded; Guid.Empty is sent as null, meaning no category
        // filter.
        try { _productos = (await Api.GetProductos(_q, 1, 50, default, _categoriaId == Guid.Empty ? null : _categoriaId)).Items; }
        catch (Exception ex) { _error = ex.Message; }
        finally { _busy = false; }
    }
    private void Seleccionar(Producto p) { _producto = p; _kardex = null; _ok = null; }
    private async Task Guardar()
    {
        if (_busy) return;
        _error = _ok = null;
        var almacen = _almacenes.FirstOrDefault(a => a.Id == _almacenId);
        // Validation runs before _busy is set, so its early return leaves no busy state to undo.
        if (_producto is null || almacen is null || _cantidad <= 0 || string.IsNullOrWhiteSpace(_nota))
        {
            _error = "Selecciona producto y almacén, cantidad positiva y motivo."; return;
        }
        _busy = true;
        try
        {
            await Local.MoverInventario(_producto.Id, almacen, _tipo, _cantidad, _nota, _concepto);
            _nota = "";
            _ok = "Movimiento registrado. Prepara de nuevo la caja con internet antes de vender para cargar las existencias actualizadas.";
            // A failure in these reloads reaches the catch after the movement is already saved,
            // which is why the error text asks to check the kardex before repeating it.
            _stock = await Api.GetExistencias();
            _actualizado = DateTime.Now;
            // Shows page 1 of the kardex for the warehouse just used.
            _kardex = await Api.GetKardexPagina(_producto.Id, almacen.Id, 1);
        }
        catch (Exception ex) { _error = ex.Message + " Si se perdió la conexión al guardar, consulta el kardex antes de repetir el movimiento."; }
        finally { _busy = false; }
    }
    private async Task Kardex(int page)
    {
        if (_producto is null) return;
        _busy = true; _error = null;
        // With no warehouse chosen, null requests the kardex across all warehouses.
        try { _kardex = await Api.GetKardexPagina(_producto.Id, _almacenId == Guid.Empty ? null : _almacenId, page); }
        catch (Exception ex) { _error = ex.Message; }
        finally { _busy = false; }
    }
    private async Task IniciarCorte()
    {
        var almacen = _almacenes.FirstOrDefault(x => x.Id == _almacenId);
        if (almacen is null)
        {
            _error = "Selecciona un almacén.";
            return;
        }
        try
        {
            // Opens the cut under the warehouse's own branch.
            _corte = await Api.CrearCorteInventario(almacen.SucursalId, almacen.Id, "Conteo físico");
            _ok = "Corte iniciado. Puedes imprimir la hoja de conteo.";
        }
        catch (Exception ex) { _error = ex.Message; }
    }
    private async Task Capturar(CorteInventarioLineaDto l, ChangeEventArgs e)
    {
        // Input that does not parse is ignored silently. The invariant culture means the decimal
        // separator is a point.
        if (!decimal.TryParse(e.Value?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var fisico)) return;
        // The returned cut replaces the whole _corte, so the page shows the server's recalculated
        // lines.
        try { _corte = await Api.CapturarConteoInventario(_corte!.Id, l.ProductoId, fisico); }
        catch (Exception ex) { _error = ex.Message; }
    }
    private async Task CerrarCorte()
    {
        try
        {
            _corte = await Api.CerrarCorteInventario(_corte!.Id);
            _ok = "Corte cerrado y diferencias aplicadas al kardex.";
            // Reloads stock so the table reflects the differences the close applied.
            _stock = await Api.GetExistencias();
        }
        catch (Exception ex) { _error = ex.Message; }
    }
    /// <summary>
    /// Opens the browser print dialog without awaiting it.
    /// </summary>
    private void ImprimirCorte() => _ = JS.InvokeVoidAsync("print");
}
