/*
 * Runs point-of-sale work against a local SQLite-backed store, keyed to the signed-in company and
 * server, and later uploads it through the API client. Preparar downloads a snapshot for a till.
 * After that, Buscar, Disponibilidades and Cobrar work from that snapshot plus the locally saved
 * sales and restaurant accounts, and Sincronizar sends pending sales and cash operations back. Two
 * semaphores serialize the work: gate guards local mutations (preparing, charging, inventory
 * moves, image writes), while syncGate allows only one upload run at a time. Most reads return
 * empty results when no company is signed in, and each mutating method raises Cambio in its
 * finally block so views can refresh even after a failure.
 */
using SelneVik.Shared.Clients;
using SelneVik.Contracts.Offline;
using SelneVik.Shared.Dto;

namespace SelneVik.Offline;

/// <summary>
/// The server name and the session together form the owner key under which the store partitions
/// every snapshot, sale and held account.
/// </summary>
public sealed class LocalPos(PosApiClient api, SqlitePosStore store, string server)
    : SelneVik.Shared.Clients.IOperacionPuntoVenta
{
    /// <summary>
    /// Held across awaits and released in finally blocks, so a charge cannot interleave with a
    /// preparation, an inventory move or an image write. Sincronizar does not take it, so sales can
    /// still be charged while an upload runs.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly SemaphoreSlim syncGate = new(1, 1);
    public string Estado { get; private set; } = "Prepara una caja con internet para habilitar las ventas locales.";
    /// <summary>
    /// The owner is recomputed on every read. Methods capture it before an await and compare it
    /// afterwards to detect that the session changed meanwhile.
    /// </summary>
    public string Owner => api.Sesion?.EmpresaId is null
        ? throw new InvalidOperationException("Inicia sesión con una cuenta de empresa.")
        : LocalAccess.Owner(server, api.Sesion);
    public SelneVik.Contracts.Offline.PosSnapshot? Snapshot => api.Sesion?.EmpresaId is null ? null : store.Snapshot(Owner);
    public List<VentaGuardada> Ventas => api.Sesion?.EmpresaId is null
        ? []
        : store.Ventas(Owner);

    public List<CuentaEsperaLocal> CuentasEnEspera => api.Sesion?.EmpresaId is null
        ? []
        : store.CuentasEnEspera(Owner);

    /// <summary>
    /// Saving throws without a company session, while the matching delete below silently does
    /// nothing.
    /// </summary>
    public void GuardarCuentaEnEspera(CuentaEsperaLocal cuenta)
    {
        if (api.Sesion?.EmpresaId is null) throw new InvalidOperationException("Inicia sesión para guardar cuentas en espera.");
        store.GuardarCuentaEnEspera(Owner, cuenta);
    }

    public void EliminarCuentaEnEspera(Guid id)
    {
        if (api.Sesion?.EmpresaId is null) return;
        store.EliminarCuentaEnEspera(Owner, id);
    }

    /// <summary>
    /// These explicit interface members wrap the synchronous store calls in already completed
    /// tasks.
    /// </summary>
    Task SelneVik.Shared.Clients.IOperacionPuntoVenta.GuardarCuentaEnEspera(CuentaEsperaLocal cuenta)
    {
        GuardarCuentaEnEspera(cuenta);
        return Task.CompletedTask;
    }
    Task SelneVik.Shared.Clients.IOperacionPuntoVenta.EliminarCuentaEnEspera(Guid id)
    {
        EliminarCuentaEnEspera(id);
        return Task.CompletedTask;
    }

    Task<Ticket> SelneVik.Shared.Clients.IOperacionPuntoVenta.Cobrar(CobrarVentaRequest request, Guid? cuentaEnEsperaId)
        => Cobrar(request);

    public event Action? Cambio;


    public async Task MoverInventario(Guid producto, AlmacenInfo almacen, string tipo, decimal cantidad, string nota,
        string concepto)
    {
        // Only the ENTRADA and SALIDA types are accepted. The adjustment goes straight to the API
        // rather than the local store, so an API failure propagates to the caller.
        await gate.WaitAsync();
        try
        {
            if (tipo is not ("ENTRADA" or "SALIDA"))
                throw new InvalidOperationException("Selecciona una entrada o salida.");

            var origen = Owner;

            if (Owner != origen)
                throw new InvalidOperationException("La sesión cambió. Vuelve a abrir inventario.");

            Estado = "Movimiento registrado. La sincronización continuará en segundo plano.";
            await api.AjustarInventario(producto, almacen, tipo, cantidad, nota, concepto,
                null, null, null, null, null, null);
        }
        finally
        {
            gate.Release();
            Cambio?.Invoke();
        }
    }
    /// <summary>
    /// Returns 0 for a product missing from the snapshot or when no snapshot exists.
    /// </summary>
    public decimal Disponible(Guid productoId) => Disponibilidades().GetValueOrDefault(productoId);

    /// <summary>
    /// Computes what remains sellable per product: the snapshot stock minus what InventarioLocal
    /// says is required by sales saved on this snapshot, by open restaurant account lines and by
    /// the optional cart being built.
    /// </summary>
    public Dictionary<Guid, decimal> Disponibilidades(
        IEnumerable<(Guid Producto, decimal Cantidad)>? carrito = null)
    {
        if (Snapshot is not { } snapshot) return [];

        // Only accounts from the current snapshot count, and only if they are not CERRADA or
        // CANCELADA. Lines marked CANCELADO inside them are excluded as well.
        var enUso = store.CuentasRestaurante(Owner)
            .Where(x => x.SnapshotId == snapshot.Id && x.Cuenta.Estado is not "CERRADA" and not "CANCELADA")
            .SelectMany(x => x.Cuenta.Lineas)
            .Where(x => x.Estado != "CANCELADO")
            .Select(x => (x.ProductoId, x.Cantidad));

        var consumido = InventarioLocal.Requeridos(snapshot,
            Ventas.Where(v => v.Venta.SnapshotId == snapshot.Id)
                .SelectMany(v => v.Venta.Items)
                .Select(i => (i.ProductoId, i.Cantidad))
                .Concat(enUso)
                .Concat(carrito ?? []));
        var stocks = InventarioLocal.Stocks(snapshot);
        // Duplicate product ids in the snapshot keep their first entry, which keeps ToDictionary
        // from throwing on a repeated key.
        return snapshot.Productos.GroupBy(p => p.Id).Select(g => g.First()).ToDictionary(p => p.Id,
            p => InventarioLocal.Disponible(snapshot, p.Id, consumido, stocks));
    }

    /// <summary>
    /// Fetches catalog pages of 100 outside the lock. It stops on an empty page, once as many
    /// images as snapshot ids are gathered, or when the pages cover Total. For example, Total 250
    /// with PageSize 100 stops after page 3, because 3 × 100 ≥ 250.
    /// </summary>
    public async Task ActualizarImagenes()
    {
        if (Snapshot is not { } snapshot) return;
        var owner = Owner;
        var ids = snapshot.Productos.Select(x => x.Id).ToHashSet();
        var imagenes = new List<ProductoImagenLocal>();
        for (var page = 1; ; page++)
        {
            var catalogo = await api.GetProductos(null, page, 100);
            imagenes.AddRange(catalogo.Items.Where(x => ids.Contains(x.Id))
                .Select(x => new ProductoImagenLocal(x.Id, x.ImagenUrl)));
            if (catalogo.Items.Count == 0 || imagenes.Count >= ids.Count ||
                page * catalogo.PageSize >= catalogo.Total) break;
        }
        await gate.WaitAsync();
        try
        {
            // The fetch may have outlived the session or snapshot it started with, so images are
            // written only if both still match.
            if (owner != Owner || Snapshot?.Id != snapshot.Id) return;
            store.ActualizarImagenes(owner, imagenes);
        }
        finally { gate.Release(); }
    }

    public async Task Preparar(Guid caja)
    {
        await gate.WaitAsync();
        try
        {
            // Any sale not yet SINCRONIZADA, including CONFLICTO ones, blocks replacing the
            // snapshot that those sales reference.
            if (Ventas.Any(x => x.Estado != "SINCRONIZADA"))
                throw new InvalidOperationException("Sincroniza las ventas pendientes antes de preparar o cambiar de caja.");

            var owner = Owner;

            var snapshot = await api.PrepararLocal(caja);

            // The owner is captured before the download and checked after it, so a snapshot
            // fetched for one session is never stored under another.
            if (owner != Owner)
                throw new InvalidOperationException("La sesión cambió durante la preparación.");

            store.Preparar(owner, snapshot);
            Estado = "Caja preparada. Las ventas se guardan primero en SQLite.";
        }
        finally
        {
            gate.Release();
            Cambio?.Invoke();
        }
    }

    /// <summary>
    /// Uploads pending sales and cash operations in the order they happened, so a local opening
    /// reaches the API before its sales and a closing after them. An API error answers for that
    /// record: a sale is marked CONFLICTO and the rest continue, while a cash operation stops the
    /// run because later records depend on it. Conflicts are sent again only when manual is set.
    /// An expired session, a network failure or a transient answer (408, 429, 5xx) propagates and
    /// leaves the record pending.
    /// </summary>
    public async Task Sincronizar(bool manual = false)
    {
        // Returns quietly without a company session instead of letting Owner throw.
        if (api.Sesion?.EmpresaId is null) return;
        await syncGate.WaitAsync();
        try
        {
            var owner = Owner;
            // A cash conflict stopped the earlier run, so it is the first pending cash operation.
            var cajaEnConflicto = store.AvisosCaja(owner).Count > 0;
            // Sales are concatenated before cash operations, and OrderBy is stable. So a sale and
            // a cash operation with the same Fecha upload with the sale first.
            var cola = store.Ventas(owner)
                .Where(x => x.Estado != "SINCRONIZADA" && (manual || x.Estado != "CONFLICTO"))
                .Select(x => (x.Venta.Fecha, Registro: (object)x.Venta))
                .Concat(store.OperacionesCaja(owner).Select(x => (x.Fecha, Registro: (object)x)))
                .OrderBy(x => x.Fecha).ToList();
            foreach (var (_, registro) in cola)
            {
                if (registro is VentaLocal venta)
                {
                    // On success the store records the central ticket with no error. On a
                    // record-level API error it records the message with no ticket, which is what
                    // turns the sale into a conflict.
                    try { store.Resultado(owner, venta.Id, await api.SincronizarLocal(venta), null); }
                    catch (ApiError ex) when (ex.StatusCode is < 500 and not (401 or 408 or 429))
                    { store.Resultado(owner, venta.Id, null, ex.Message); }
                    continue;
                }
                var operacion = (CajaLocalOperacion)registro;
                // Sales that precede the first cash operation are still uploaded in a non-manual
                // run; the loop stops only when it reaches a cash operation.
                if (cajaEnConflicto && !manual) break;
                try
                {
                    await api.SincronizarCajaLocal(operacion);
                    // Confirmation happens only after the API accepts the operation, so a thrown
                    // exception leaves the operation pending for the next run.
                    store.ConfirmarCaja(owner, operacion.Id);
                }
                catch (ApiError ex) when (ex.StatusCode is < 500 and not (401 or 408 or 429))
                {
                    store.ErrorCaja(owner, operacion.Id, ex.Message);
                    break;
                }
            }
        }
        finally
        {
            syncGate.Release();
            Cambio?.Invoke();
        }
    }

    /// <summary>
    /// Name and internal code match case-insensitively, while barcodes use the default Contains. At
    /// most 100 results are returned, and availability is computed once for all of them.
    /// </summary>
    public List<BuscarProducto> Buscar(string query)
    {
        var snapshot = Snapshot ?? throw new InvalidOperationException("Prepara la caja antes de buscar productos.");
        var disponibles = Disponibilidades();

        return snapshot.Productos
            .Where(p => p.Nombre.Contains(query, StringComparison.OrdinalIgnoreCase)
                        || p.CodigoInterno.Contains(query, StringComparison.OrdinalIgnoreCase)
                        || p.CodigosBarras.Contains(query))
            .Take(100).Select(p => new BuscarProducto
            {
                ColorCategoria = p.ColorCategoria,
                Id = p.Id,
                Nombre = p.Nombre,
                UnidadMedida = p.UnidadMedida,
                CodigoInterno = p.CodigoInterno,
                ImagenUrl = p.ImagenUrl,
                Precio = p.Precio,
                TasaIva = p.TasaIva,
                ExistenciaActual = disponibles.GetValueOrDefault(p.Id)
            }).ToList();
    }

    public async Task<Ticket> Cobrar(CobrarVentaRequest req)
    {
        await gate.WaitAsync();
        try
        {
            var snapshot = Snapshot ?? throw new InvalidOperationException("Prepara el turno con internet.");
            if (snapshot.PosHabilitado == false)
                throw new InvalidOperationException("Este permiso local corresponde únicamente a Restaurante.");
            // The request must target the prepared till and carry at most three payments.
            if (snapshot.CajaId != req.CajaId || req.Pagos.Count > 3)
                throw new InvalidOperationException("Operación no compatible con venta local.");
            if (req.Pagos is [{ Forma: "CREDITO" }] && req.ClienteId is null)
                throw new InvalidOperationException("Selecciona el cliente de la venta a crédito.");
            // The idempotency key doubles as the sale id. Guid.Parse throws a FormatException if
            // the key is not a Guid.
            var id = Guid.Parse(req.ClaveIdempotencia);
            // A retried charge with the same key returns the stored ticket, preferring the central
            // one once synced, but only if items and payments match the stored sale.
            if (Ventas.SingleOrDefault(x => x.Venta.Id == id) is { } existente)
            {
                var mismosPagos = existente.Venta.Pagos.Count == req.Pagos.Count &&
                    existente.Venta.Pagos.Zip(req.Pagos).All(pair =>
                        pair.First.Forma == pair.Second.Forma &&
                        pair.First.Monto == pair.Second.Monto &&
                        pair.First.MontoRecibido == pair.Second.MontoRecibido);
                var mismosItems = existente.Venta.Items.Select(x => (x.ProductoId, x.Cantidad, x.Descuento, x.Cortesia, x.MotivoAjuste))
                    .SequenceEqual(req.Items.Select(x => (x.ProductoId, x.Cantidad, x.Descuento, x.Cortesia, x.MotivoAjuste)));
                // Covers a stored sale that has no payment list but a single Forma and Recibido,
                // compared against a one-payment retry.
                var mismoPagoSimple = existente.Venta.Pagos.Count == 0 && req.Pagos.Count == 1 &&
                    existente.Venta.Forma == req.Pagos[0].Forma &&
                    existente.Venta.Recibido == req.Pagos[0].MontoRecibido;
                if ((!mismosPagos && !mismoPagoSimple) || !mismosItems)
                    throw new InvalidOperationException("Esta venta ya fue guardada con otros datos. Consulta su ticket local.");
                return existente.Central ?? existente.Ticket;
            }
            // Single throws if a requested product is absent from the snapshot. A price that
            // differs from the snapshot raises the revision exception so the cart is rebuilt.
            if (req.Items.Any(i => snapshot.Productos.Single(p => p.Id == i.ProductoId).Precio != i.PrecioUnitario))
                throw new RevisionVentaPosException(
                    "El catálogo cambió. Vuelve a agregar los productos antes de cobrar.");
            if (snapshot.CortesiasRequierenConexion == true && !snapshot.AjustesSinAprobacion &&
                req.Items.Any(x => x.Cortesia))
                throw new InvalidOperationException("Las cortesías con presupuesto mensual requieren cobro en línea.");
            // The total is computed on a throwaway sale built from the same request, before
            // anything is persisted.
            var total = SelneVik.Contracts.Offline.CalculoLocal.Calcular(snapshot, new SelneVik.Contracts.Offline.VentaLocal
            {
                Id = id,
                SnapshotId = snapshot.Id,
                Fecha = DateTime.UtcNow,
                ClienteId = req.ClienteId,
                TotalCreditoConfirmado = req.TotalCreditoConfirmado,
                FechaVencimientoCredito = req.FechaVencimientoCredito,
                Items = req.Items.Select(x => new SelneVik.Contracts.Offline.LineaLocal
                {
                    ProductoId = x.ProductoId, Cantidad = x.Cantidad, Descuento = x.Descuento, Cortesia = x.Cortesia, MotivoAjuste = x.MotivoAjuste
                }).ToList(),
                Pagos = req.Pagos.Select(x => new SelneVik.Contracts.Offline.PagoLocal { Forma = x.Forma, Monto = x.Monto, MontoRecibido = x.MontoRecibido }).ToList()
            });
            // An empty payment list is accepted only when the fourth component of the computed
            // result is exactly 0m.
            if (req.Pagos.Count == 0 && total.Item4 != 0m)
                throw new InvalidOperationException("La venta local requiere un pago cuando el total es mayor a cero.");
            // With one payment, Forma copies that payment's form. With zero or several payments it
            // becomes MIXTO, and Recibido sums the received amounts, so an empty list stores MIXTO
            // with 0.
            var venta = new SelneVik.Contracts.Offline.VentaLocal
            {
                Id = id,
                SnapshotId = snapshot.Id,
                Fecha = DateTime.UtcNow,
                Forma = req.Pagos.Count == 1 ? req.Pagos[0].Forma : "MIXTO",
                Recibido = req.Pagos.Sum(x => x.MontoRecibido),
                ClienteId = req.ClienteId,
                TotalCreditoConfirmado = req.TotalCreditoConfirmado,
                FechaVencimientoCredito = req.FechaVencimientoCredito,
                Pagos = req.Pagos.Select(x => new SelneVik.Contracts.Offline.PagoLocal { Forma = x.Forma, Monto = x.Monto, MontoRecibido = x.MontoRecibido }).ToList(),
                Items = req.Items.Select(x => new SelneVik.Contracts.Offline.LineaLocal { ProductoId = x.ProductoId, Cantidad = x.Cantidad, Descuento = x.Descuento, Cortesia = x.Cortesia, MotivoAjuste = x.MotivoAjuste }).ToList()
            };
            // The store persists the sale under the current owner, read while gate is still held,
            // and returns the local ticket.
            var ticket = store.Cobrar(Owner, venta);
            Estado = "Venta guardada en este equipo. Pendiente de sincronizar.";
            return ticket;
        }
        finally { gate.Release(); Cambio?.Invoke(); }
    }
}
