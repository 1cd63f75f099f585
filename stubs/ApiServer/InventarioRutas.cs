// Stand-in API server: inventory (api/inventario/*): stock by warehouse, a product's kardex,
// adjustments, inventory counts and direct purchases; the expense categories a purchase is filed
// under, and the one product the inventory page reads (api/catalogos/productos/{id}).
using SelneVik.Contracts;
using SelneVik.Shared.Dto;

namespace SelneVik.ApiServer;

public static class InventarioRutas
{
    public sealed record Ajuste(Guid ProductoId, Guid AlmacenId, string? Tipo, decimal Cantidad, string? Nota, string? Concepto);
    public sealed record NuevoCorte(Guid SucursalId, Guid AlmacenId, string? Nota);
    public sealed record Conteo(Guid ProductoId, decimal ConteoFisico, string? Nota);

    public static void MapInventario(this IEndpointRouteBuilder app)
    {
        var catalogos = app.MapGroup("api/catalogos").RequiereModulo(null);
        catalogos.MapGet("productos/{id:guid}", (Guid id, DatosApi datos) =>
        {
            lock (datos)
            {
                if (datos.Productos.FirstOrDefault(p => p.Id == id) is not { } producto)
                    return Licencia.Error(StatusCodes.Status404NotFound, "PRODUCTO_NO_ENCONTRADO", "El producto no existe.");
                producto.ExistenciaActual = datos.Existencias.Where(e => e.ProductoId == id).Sum(e => e.Cantidad);
                return Results.Json(producto);
            }
        });
        app.MapGet("api/finanzas/categorias-gasto", (DatosApi datos) => { lock (datos) return datos.CategoriasGasto.ToList(); }).RequiereModulo(null);

        var inventario = app.MapGroup("api/inventario").RequiereModulo("INVENTARIO");

        inventario.MapGet("existencias", (DatosApi datos) =>
        {
            lock (datos)
                return (from e in datos.Existencias
                        join p in datos.Productos on e.ProductoId equals p.Id
                        join a in datos.Almacenes on e.AlmacenId equals a.Id
                        orderby p.Nombre, a.Nombre
                        select new ExistenciaStock
                        {
                            ProductoId = p.Id, AlmacenId = a.Id, SucursalId = a.SucursalId, CategoriaId = p.CategoriaId, Producto = p.Nombre,
                            Codigo = p.CodigoInterno, Almacen = a.Nombre, Existencia = e.Cantidad, CostoPromedio = p.Costo,
                            Valor = e.Cantidad * p.Costo, Minimo = p.ExistenciaMinima
                        }).ToList();
        });

        // Newest first; without a warehouse (the client sends it empty), the movements of all of them.
        inventario.MapGet("kardex/{productoId:guid}", (Guid productoId, int? page, int? pageSize, string? almacenId, DatosApi datos) =>
        {
            lock (datos)
            {
                var almacen = Guid.TryParse(almacenId, out var id) ? id : (Guid?)null;
                var movimientos = datos.Kardex.Where(k => k.ProductoId == productoId && (almacen == null || k.AlmacenId == almacen))
                    .Select(k => k.Movimiento).OrderByDescending(m => m.Fecha).ToList();
                var (pagina, tamano) = (Math.Max(1, page ?? 1), Math.Clamp(pageSize ?? 50, 1, 200));
                return new PagedResult<MovimientoInventario>
                {
                    Items = movimientos.Skip((pagina - 1) * tamano).Take(tamano).ToList(), Total = movimientos.Count, Page = pagina, PageSize = tamano
                };
            }
        });

        inventario.MapPost("ajuste", (Ajuste a, HttpContext contexto, DatosApi datos) =>
        {
            lock (datos)
            {
                if (Revisar(contexto, datos, a.AlmacenId, a.ProductoId) is { } error) return error;
                var signo = a.Tipo?.ToUpperInvariant() switch { "ENTRADA" or "AJUSTE_POSITIVO" => 1, "SALIDA" or "AJUSTE_NEGATIVO" => -1, _ => 0 };
                if (signo == 0 || a.Cantidad <= 0 || string.IsNullOrWhiteSpace(a.Nota))
                    return Licencia.Error(StatusCodes.Status400BadRequest, "AJUSTE_INVALIDO", "Indica entrada o salida, una cantidad positiva y el motivo.");
                if (signo < 0 && datos.Existencia(a.ProductoId, a.AlmacenId) < a.Cantidad)
                    return Licencia.Error(StatusCodes.Status409Conflict, "EXISTENCIA_INSUFICIENTE", "No hay existencia suficiente para esta salida.");
                datos.MoverExistencia(a.ProductoId, a.AlmacenId, signo * a.Cantidad,
                    a.Concepto is null or "OTRO" ? a.Tipo!.ToUpperInvariant() : a.Concepto, a.Nota.Trim());
                return Results.Json(new { a.ProductoId, a.AlmacenId, existencia = datos.Existencia(a.ProductoId, a.AlmacenId) });
            }
        });

        inventario.MapPost("cortes", (NuevoCorte c, HttpContext contexto, DatosApi datos) =>
        {
            lock (datos)
            {
                if (Revisar(contexto, datos, c.AlmacenId) is { } error) return error;
                return Results.Json(datos.NuevoCorte(c.AlmacenId, c.Nota));
            }
        });

        inventario.MapGet("cortes/{id:guid}", (Guid id, DatosApi datos) =>
        {
            lock (datos) return Corte(datos, id, out var corte) ?? Results.Json(corte);
        });

        inventario.MapPut("cortes/{id:guid}/conteo", (Guid id, Conteo c, HttpContext contexto, DatosApi datos) =>
        {
            lock (datos)
            {
                if (Corte(datos, id, out var corte) is { } error) return error;
                if ((Revisar(contexto, datos, corte!.AlmacenId) ?? Abierto(corte)) is { } cerrado) return cerrado;
                if (corte.Lineas.FirstOrDefault(l => l.ProductoId == c.ProductoId) is not { } linea)
                    return Licencia.Error(StatusCodes.Status404NotFound, "PRODUCTO_FUERA_DEL_CORTE", "El producto no está en este corte.");
                if (c.ConteoFisico < 0)
                    return Licencia.Error(StatusCodes.Status400BadRequest, "CONTEO_INVALIDO", "El conteo físico no puede ser negativo.");
                linea.ConteoFisico = c.ConteoFisico;
                return Results.Json(corte);
            }
        });

        inventario.MapPost("cortes/{id:guid}/cerrar", (Guid id, HttpContext contexto, DatosApi datos) =>
        {
            lock (datos)
            {
                if (Corte(datos, id, out var corte) is { } error) return error;
                if ((Revisar(contexto, datos, corte!.AlmacenId) ?? Abierto(corte)) is { } cerrado) return cerrado;
                if (corte.Lineas.Any(l => l.ConteoFisico == null))
                    return Licencia.Error(StatusCodes.Status409Conflict, "CONTEO_INCOMPLETO", "Captura el conteo de todos los productos antes de cerrar.");
                datos.CerrarCorte(corte);
                return Results.Json(corte);
            }
        });

        inventario.MapGet("compras-directas", (DatosApi datos) =>
        {
            lock (datos) return datos.ComprasDirectas.Select(c => c.Compra).OrderByDescending(c => c.Fecha).ToList();
        });

        // Without text, the products that most need buying come first.
        inventario.MapGet("compras-directas/productos", (string? q, Guid? almacenId, DatosApi datos) =>
        {
            lock (datos)
            {
                var texto = q?.Trim() ?? "";
                return datos.Productos.Where(p => p.Activo && (texto.Length == 0 || p.Nombre.Contains(texto, StringComparison.OrdinalIgnoreCase)
                        || p.CodigoInterno.Contains(texto, StringComparison.OrdinalIgnoreCase) || datos.CodigosBarras.GetValueOrDefault(texto) == p.Id))
                    .Select(p => new ProductoCompraDirecta(p.Id, p.Nombre, p.CodigoInterno, p.UnidadMedidaId, p.Costo,
                        almacenId == null ? null : datos.Existencias.FirstOrDefault(e => e.ProductoId == p.Id && e.AlmacenId == almacenId)?.Cantidad,
                        p.ExistenciaMinima, p.ManejaLotes, p.ManejaSeries, p.ManejaVariantes))
                    .OrderBy(p => texto.Length == 0 && p.Existencia > p.Minimo).ThenBy(p => p.Nombre).Take(50).ToList();
            }
        });

        inventario.MapPost("compras-directas", (RegistrarCompraDirecta r, HttpContext contexto, DatosApi datos) =>
        {
            lock (datos)
            {
                if (Revisar(contexto, datos, r.AlmacenId) is { } error) return error;
                if (datos.ComprasDirectas.Any(c => c.Compra.Id == r.OperacionId))
                    return Licencia.Error(StatusCodes.Status409Conflict, "COMPRA_YA_REGISTRADA", "La compra ya estaba registrada. No se cobró ni capturó dos veces.");
                if (r.Lineas is not { Count: > 0 } || r.Lineas.Any(l => l.Cantidad <= 0 || l.UnidadesPorPresentacion <= 0 || l.Importe < 0 || datos.Productos.All(p => p.Id != l.ProductoId)))
                    return Licencia.Error(StatusCodes.Status400BadRequest, "COMPRA_INVALIDA", "Agrega productos con cantidad mayor a cero e importe pagado.");
                var total = r.Lineas.Sum(l => l.Importe);
                var turno = r.CajaId is { } cajaId ? datos.TurnoAbierto(cajaId) : null;
                if (r.CajaId != null && (turno == null || !string.Equals(r.FormaPago, "Efectivo", StringComparison.OrdinalIgnoreCase)))
                    return Licencia.Error(StatusCodes.Status409Conflict, "CAJA_CERRADA", "Solo una compra en efectivo sale de una caja con turno abierto.");
                if (turno != null && total > datos.ResumenTurno(turno).EfectivoEsperado)
                    return Licencia.Error(StatusCodes.Status409Conflict, "EFECTIVO_INSUFICIENTE", "El retiro excede el efectivo disponible.");
                turno?.Movimientos.Add(new MovimientoCajaDatos { Tipo = "RETIRO", Monto = total, Nota = "Compra directa " + r.Proveedor, Fecha = DateTime.UtcNow });
                var almacen = datos.Almacenes.First(a => a.Id == r.AlmacenId);
                var lineas = r.Lineas.Select(l =>
                {
                    var p = datos.Productos.First(x => x.Id == l.ProductoId);
                    var cantidad = l.Cantidad * l.UnidadesPorPresentacion;
                    var costo = Math.Round(l.Importe / cantidad, 4);
                    // The product's cost becomes the average of the stock on hand and what came in.
                    var stock = Math.Max(0, datos.Existencias.Where(e => e.ProductoId == p.Id).Sum(e => e.Cantidad));
                    p.Costo = Math.Round((stock * p.Costo + l.Importe) / (stock + cantidad), 4);
                    datos.MoverExistencia(p.Id, almacen.Id, cantidad, "RECEPCION", "Compra directa", r.Referencia ?? r.Proveedor, costo);
                    return new LineaCompraDirectaRegistrada(p.Nombre, datos.Unidades.FirstOrDefault(u => u.Id == p.UnidadMedidaId)?.Nombre, cantidad, l.Importe, costo, l.Trazabilidad);
                }).ToList();
                var compra = new CompraDirectaRegistrada(r.OperacionId, DateTime.UtcNow, almacen.Nombre, contexto.Usuario().Nombre, r.FormaPago,
                    r.Proveedor, r.Referencia, total, turno != null, !string.IsNullOrEmpty(r.Foto), lineas);
                datos.ComprasDirectas.Add(new CompraDirectaDatos { Compra = compra, Foto = r.Foto, CategoriaGasto = r.CategoriaGasto });
                return Results.Json(compra);
            }
        });

        inventario.MapGet("compras-directas/{id:guid}/foto", (Guid id, DatosApi datos) =>
        {
            lock (datos)
                return datos.ComprasDirectas.FirstOrDefault(c => c.Compra.Id == id)?.Foto is { } foto
                    ? Results.Json(new { foto })
                    : Licencia.Error(StatusCodes.Status404NotFound, "SIN_FOTO", "La compra no tiene comprobante.");
        });
    }

    /// <summary>Stock changes need the inventory rights, an active warehouse and, where named, the product.</summary>
    static IResult? Revisar(HttpContext contexto, DatosApi datos, Guid almacenId, Guid? productoId = null)
    {
        var u = contexto.Usuario();
        if (!u.PuedeModificarInventario && !(u.Permisos.TryGetValue("inventario.editar", out var p) && p))
            return Licencia.Error(StatusCodes.Status403Forbidden, "SIN_PERMISO", "Tu usuario no tiene permiso para modificar el inventario.");
        if (!datos.Almacenes.Any(a => a.Id == almacenId && a.Activo))
            return Licencia.Error(StatusCodes.Status404NotFound, "ALMACEN_NO_ENCONTRADO", "El almacén no existe o está inactivo.");
        return productoId is { } id && datos.Productos.All(x => x.Id != id)
            ? Licencia.Error(StatusCodes.Status404NotFound, "PRODUCTO_NO_ENCONTRADO", "El producto no existe.")
            : null;
    }

    static IResult? Corte(DatosApi datos, Guid id, out CorteInventarioDto? corte) =>
        (corte = datos.CortesInventario.FirstOrDefault(c => c.Id == id)) == null
            ? Licencia.Error(StatusCodes.Status404NotFound, "CORTE_NO_ENCONTRADO", "El corte de inventario no existe.")
            : null;

    static IResult? Abierto(CorteInventarioDto corte) => corte.Estado == "ABIERTO" ? null
        : Licencia.Error(StatusCodes.Status409Conflict, "CORTE_CERRADO", "El corte de inventario ya está cerrado.");
}
