/*
 * A Blazor panel for recording a counter purchase. On opening, it loads active branches,
 * warehouses, cash registers, units and expense categories. The user then searches products for
 * the chosen warehouse and builds up to 50 lines, which are sent as one request. All searches
 * share a single cancellation source, so only the latest query updates the results and the busy
 * flag. User actions run through Ejecutar, which ignores re-entry and shows any exception as the
 * error message. A save that fails for a reason other than a conflict is kept in pendiente, and
 * the next Guardar retries that same request.
 */
using System.Linq;
using System.Net;
using System.Threading;
using SelneVik.Contracts;
using SelneVik.Shared.Clients;
using SelneVik.Shared.Dto;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;

namespace SelneVik.Shared.Components;

/// <summary>Panel para registrar compras directas de mostrador.</summary>
public partial class CompraDirectaPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// One editable purchase line per product. Guardar turns it into a LineaCompraDirecta.
    /// </summary>
    private sealed class Linea(ProductoCompraDirecta producto)
    {
        public ProductoCompraDirecta Producto { get; } = producto;
        public decimal Cantidad { get; set; } = 1;
        public decimal Factor { get; set; } = 1;
        public string Presentacion { get; set; } = "";
        /// <summary>
        /// The default amount is the product cost rounded to cents, away from zero, so a cost of
        /// 12.345 becomes 12.35.
        /// </summary>
        public decimal Importe { get; set; } = Math.Round(producto.Costo, 2, MidpointRounding.AwayFromZero);
        public string? NumeroLote { get; set; }
        public DateTime? FechaCaducidad { get; set; }
        public string? NumeroSerie { get; set; }
        public string? Talla { get; set; }
        public string? Color { get; set; }
        /// <summary>
        /// Guardar attaches traceability data only when this is true. Otherwise it sends null.
        /// </summary>
        public bool RequiereTrazabilidad => Producto.ManejaLotes || Producto.ManejaSeries || Producto.ManejaVariantes;
        /// <summary>
        /// Base quantity is Cantidad times Factor, rounded to 8 decimals, so 2.5 × 12 gives 30. It
        /// is zero when either value falls outside (0, 1,000,000].
        /// </summary>
        public decimal CantidadBase =>
            Cantidad is > 0 and <= 1_000_000m && Factor is > 0 and <= 1_000_000m
                ? Math.Round(Cantidad * Factor, 8, MidpointRounding.AwayFromZero)
                : 0;
    }

    [Parameter] public Guid AlmacenInicial { get; set; }
    [Parameter] public EventCallback Registrada { get; set; }
    [Inject] private PosApiClient Api { get; set; } = default!;

    private List<AlmacenInfo> almacenes = [];
    private List<Sucursal> sucursales = [];
    private List<CajaInfo> cajas = [];
    private List<SimpleCatalogo> unidades = [];
    private List<CategoriaGastoDto> categoriasGasto = [];
    private List<ProductoCompraDirecta> resultados = [];
    private List<CompraDirectaRegistrada> historial = [];
    private CancellationTokenSource? consultaProductos;
    private readonly List<Linea> lineas = [];
    private string? mensajeBusqueda;
    private bool buscando;
    /// <summary>
    /// Holds the request whose save failed. While it is set, Abrir keeps the current warehouse and
    /// skips the search, and Guardar resends this request instead of building a new one.
    /// </summary>
    private RegistrarCompraDirecta? pendiente;
    private Guid almacen;
    private string pago = "Efectivo";
    private string categoriaGasto = "";
    private Guid? cajaId;
    private Guid? fotoMostradaId;
    private string? error, aviso, foto, fotoMostrada;
    private bool abierta, ocupado, mostrarHistorial;
    private string proveedor = "", referencia = "", busqueda = "";
    /// <summary>
    /// Null when no loaded warehouse matches, including when none is selected.
    /// </summary>
    private Guid? SucursalElegida => almacenes.FirstOrDefault(a => a.Id == almacen)?.SucursalId;
    private string Unidad(ProductoCompraDirecta p) => unidades.FirstOrDefault(u => u.Id == p.UnidadMedidaId)?.Nombre ?? "unidades";

    private void LimpiarCaja() => cajaId = null;

    private Task Abrir() => Ejecutar(async () =>
    {
        // A warehouse is kept only if it is active and belongs to one of these active branches.
        sucursales = (await Api.GetSucursales()).Where(s => s.Activa).ToList();
        var sucursalesActivas = sucursales.Select(s => s.Id).ToHashSet();
        var todosAlmacenes = await Api.GetAlmacenes();
        almacenes = todosAlmacenes.Where(a => a.Activo && sucursalesActivas.Contains(a.SucursalId)).ToList();
        cajas = await Api.GetCajas();
        unidades = await Api.GetUnidades();
        categoriasGasto = await Api.GetCategoriasGasto();
        // Preferred default: the active category named "Insumos". Failing that, the first active
        // category, or empty if there is none.
        categoriaGasto = categoriasGasto.FirstOrDefault(c => c.Activa && c.Nombre == "Insumos")?.Nombre
            ?? categoriasGasto.FirstOrDefault(c => c.Activa)?.Nombre
            ?? "";
        // Takes AlmacenInicial if it is in the filtered list, otherwise the only warehouse,
        // otherwise none.
        if (pendiente is null) almacen = almacenes.Any(a => a.Id == AlmacenInicial) ? AlmacenInicial : almacenes.Count == 1 ? almacenes[0].Id : Guid.Empty;
        abierta = true;
        if (pendiente is null) await Buscar();
    });

    private void Cerrar()
    {
        // Cancels any in-flight search so it stops updating results after the panel closes.
        consultaProductos?.Cancel();
        abierta = false;
    }

    public void Dispose() => consultaProductos?.Cancel();

    private Task CambiarAlmacen()
    {
        // Clears the selected cash register whenever the warehouse changes, then reloads results
        // for the new warehouse.
        LimpiarCaja();
        return Buscar();
    }

    private async Task Agregar(ProductoCompraDirecta producto)
    {
        // A repeated product or a 51st line is ignored without any message.
        if (lineas.Count >= 50 || lineas.Any(l => l.Producto.Id == producto.Id)) return;
        lineas.Add(new Linea(producto));
        // Clearing the text and searching again brings back the warehouse suggestions, since an
        // empty query with a warehouse still calls the API.
        if (!string.IsNullOrWhiteSpace(busqueda))
        {
            busqueda = "";
            await Buscar();
        }
    }

    private (string? Texto, string? Css) EstadoStock(ProductoCompraDirecta producto)
    {
        // Stock state follows this order: no warehouse shows nothing, no stock record shows "Sin
        // registro", zero or less shows "Agotado". Stock at or below the minimum shows "Stock
        // bajo", so stock 3 with minimum 5 is low.
        if (almacen == Guid.Empty) return (null, null);
        if (producto.Existencia is null) return ("Sin registro", "compra-stock-sin-registro");
        if (producto.Existencia <= 0m) return ("Agotado", "compra-stock-agotado");
        return producto.Existencia <= producto.Minimo ? ("Stock bajo", "compra-stock-bajo") : (null, null);
    }

    /// <summary>
    /// Typing waits 300 ms first, so each new keystroke cancels the pending query before it reaches
    /// the API.
    /// </summary>
    private Task BuscarAlEscribir() => Buscar(true);

    private Task BuscarConTecla(KeyboardEventArgs args) =>
        args.Key == "Enter" ? Buscar() : Task.CompletedTask;

    private async Task Buscar(bool esperar = false)
    {
        // Each call cancels the previous search and installs its own source. The older call's
        // Delay or API call then ends in a cancellation that the first catch swallows.
        consultaProductos?.Cancel();
        using var consulta = new CancellationTokenSource();
        consultaProductos = consulta;
        var texto = busqueda.Trim();
        resultados.Clear();
        mensajeBusqueda = null;
        buscando = true;
        try
        {
            // The delay applies only to non-empty text, so clearing the box searches at once.
            if (esperar && texto.Length > 0) await Task.Delay(300, consulta.Token);
            if (texto.Length == 0 && almacen == Guid.Empty)
            {
                mensajeBusqueda = "Selecciona un almacén para ver sugerencias.";
                return;
            }
            var productos = await Api.BuscarProductosCompraDirecta(almacen, texto, consulta.Token);
            // Checked again because a newer search may have cancelled this one without the call
            // throwing.
            if (consulta.IsCancellationRequested) return;
            resultados = productos;
            // Also true when the result list is empty, because All returns true on no items.
            if (texto.Length > 0 && resultados.All(p => lineas.Any(l => l.Producto.Id == p.Id)))
                mensajeBusqueda = "No hay productos disponibles para agregar con esa búsqueda.";
        }
        catch (OperationCanceledException) when (consulta.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Errors from a superseded query are dropped so they don't overwrite a newer state.
            if (!consulta.IsCancellationRequested) mensajeBusqueda = ex.Message;
        }
        finally
        {
            // Only the search that still owns the field clears it and the busy flag. Otherwise a
            // finished older query would hide a newer one's progress.
            if (ReferenceEquals(consultaProductos, consulta))
            {
                consultaProductos = null;
                buscando = false;
            }
        }
    }

    private Task LeerFoto(InputFileChangeEventArgs args) => Ejecutar(async () =>
    {
        var archivo = args.File;
        // Checks the declared type and a 512 KB limit (524,288 bytes) before reading. The stream
        // is opened with the same cap.
        if (archivo.ContentType is not ("image/jpeg" or "image/png") || archivo.Size > 512 * 1024)
            throw new InvalidOperationException("Adjunta una foto JPG o PNG de hasta 512 KB.");
        await using var stream = archivo.OpenReadStream(512 * 1024);
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer);
        // Stored as a data URL and sent with the purchase request.
        foto = $"data:{archivo.ContentType};base64,{Convert.ToBase64String(buffer.ToArray())}";
    });

    private Task Guardar() => Ejecutar(async () =>
    {
        if (pendiente is not null)
        {
            var ya = await Api.GetComprasDirectas();
            // Treats the purchase as already recorded when any registered purchase has the pending
            // request's OperacionId.
            if (ya.Any(c => c.Id == pendiente.OperacionId))
                aviso = "La compra ya estaba registrada. No se cobró ni capturó dos veces.";
            else
            {
                await Api.GuardarCompraDirecta(pendiente);
                aviso = "Compra registrada.";
            }
            await Registrada.InvokeAsync();
            abierta = false;
            pendiente = null;
            busqueda = proveedor = referencia = "";
            foto = null;
            LimpiarCaja();
            lineas.Clear();
            return;
        }
        // A new time-ordered key for each fresh attempt. A retry reuses it through pendiente.
        var clave = Guid.CreateVersion7();
        var solicitud = new RegistrarCompraDirecta(clave, almacen, cajaId, pago, proveedor.Trim(), referencia.Trim(),
            lineas.Select(l => new LineaCompraDirecta(l.Producto.Id, l.Cantidad, l.Factor, l.Presentacion,
                l.Importe, l.RequiereTrazabilidad ? new TrazabilidadCompraDirecta(l.NumeroLote, l.FechaCaducidad,
                    l.NumeroSerie, l.Talla, l.Color) : null)).ToList(), foto, categoriaGasto.Trim());
        try
        {
            await Api.GuardarCompraDirecta(solicitud);
        }
        catch (Exception ex) when (ex is not ApiError { StatusCode: (int)HttpStatusCode.Conflict })
        {
            pendiente = solicitud;
            throw;
        }
        aviso = "Compra registrada.";
        await Registrada.InvokeAsync();
        abierta = false;
        busqueda = proveedor = referencia = "";
        foto = null;
        pago = "Efectivo";
        categoriaGasto = categoriasGasto.FirstOrDefault(c => c.Activa && c.Nombre == "Insumos")?.Nombre
            ?? categoriasGasto.FirstOrDefault(c => c.Activa)?.Nombre
            ?? "";
        // After a successful save the single-warehouse case wins over AlmacenInicial, the reverse
        // of the order in Abrir.
        almacen = almacenes.Count == 1 ? almacenes[0].Id : almacenes.Any(a => a.Id == AlmacenInicial) ? AlmacenInicial : Guid.Empty;
        LimpiarCaja();
        lineas.Clear();
    });

    private Task AlternarHistorial() => Ejecutar(async () =>
    {
        // History is fetched only when opening it, not when hiding it.
        if (!mostrarHistorial) historial = await Api.GetComprasDirectas();
        mostrarHistorial = !mostrarHistorial;
    });

    private Task MostrarFoto(Guid id) => Ejecutar(async () =>
    {
        var foto = await Api.GetFotoCompraDirecta(id);
        fotoMostrada = foto;
        fotoMostradaId = id;
    });

    private async Task Ejecutar(Func<Task> accion)
    {
        // A second action while one is running returns immediately. Messages are cleared only for
        // an action that actually runs.
        if (ocupado) return;
        ocupado = true;
        error = aviso = null;
        try { await accion(); }
        catch (Exception ex) { error = ex.Message; }
        finally { ocupado = false; }
    }
}
