// Stand-in API server: the restaurant's tables and accounts (api/restaurante/*), the product picker,
// the preparation and upload
// of the restaurant for local operation, and the SignalR hub hubs/restaurante that tells a branch's
// screens to reload after each change.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using SelneVik.Contracts;
using SelneVik.Contracts.Offline;
using SelneVik.Shared.Dto;

namespace SelneVik.ApiServer;

/// <summary>Screens join their branch's group; every change to the branch's restaurant is announced to it.</summary>
public sealed class RestauranteHub : Hub
{
    public Task UnirseSucursal(Guid sucursalId) => Groups.AddToGroupAsync(Context.ConnectionId, sucursalId.ToString());
    public Task SalirSucursal(Guid sucursalId) => Groups.RemoveFromGroupAsync(Context.ConnectionId, sucursalId.ToString());
}

public static class RestauranteRutas
{
    public static void MapRestaurante(this IEndpointRouteBuilder app)
    {
        app.MapHub<RestauranteHub>("hubs/restaurante");
        var r = app.MapGroup("api/restaurante").RequiereModulo("RESTAURANTE");

        r.MapGet("areas", (Guid sucursalId, DatosApi datos) => Leer(datos, () =>
            datos.Areas.Where(a => a.SucursalId == sucursalId).OrderBy(a => a.Orden)
                .Select(a => new AreaRestauranteDto(a.Id, a.Nombre, a.Orden, datos.Mesas.Count(m => m.AreaId == a.Id))).ToList()));
        r.MapGet("mesas", (Guid sucursalId, DatosApi datos) => Leer(datos, () =>
            datos.Mesas.Where(m => m.SucursalId == sucursalId).OrderBy(m => m.Orden).Select(datos.Mesa).ToList()));
        r.MapGet("comandas", (Guid sucursalId, DatosApi datos) => Leer(datos, () => datos.Abiertas(sucursalId).Select(c => c.Cuenta).ToList()));
        r.MapGet("comandas/{id:guid}", (Guid id, Guid sucursalId, DatosApi datos) => Leer(datos, () => datos.Comanda(id, sucursalId).Cuenta));
        r.MapGet("pedidos-mesa-qr", (Guid sucursalId, DatosApi datos) => Leer(datos, () =>
            datos.Comandas.Where(c => c.PedidoQr && c.Cuenta.SucursalId == sucursalId && DatosApi.Abierta(c.Cuenta)).Select(c => c.Cuenta).ToList()));
        r.MapGet("cocina", (Guid sucursalId, DatosApi datos) => Leer(datos, () => Cocina(datos, sucursalId, "EN_PREPARACION")));
        r.MapGet("entregas", (Guid sucursalId, DatosApi datos) => Leer(datos, () => Cocina(datos, sucursalId, "LISTO")));
        r.MapGet("zonas-cocina", (Guid sucursalId, DatosApi datos) => Leer(datos, () =>
            datos.ZonasCocina.Where(z => z.SucursalId == sucursalId).OrderBy(z => z.Orden).Select(z => new ZonaCocinaDto(z.Id, z.Nombre, z.Orden, z.Productos.Count)).ToList()));
        r.MapGet("seguimiento-cocina/{sucursal:guid}", (Guid sucursal, DatosApi datos) => Leer(datos, () => datos.Seguimiento(sucursal)));
        r.MapGet("ordenes-qr/config/{sucursal:guid}", (Guid sucursal, DatosApi datos) => Leer(datos, () => datos.CocinaQr.GetValueOrDefault(sucursal) ?? new CocinaQrConfig()));
        r.MapGet("productos/categorias", (Guid sucursalId, DatosApi datos) => Leer(datos, () =>
            datos.Categorias.Select(c => new CategoriaVendible(c.Id, c.Nombre, "", datos.Productos.Count(p => p.Activo && p.CategoriaId == c.Id)) { CategoriaPadreId = c.CategoriaPadreId }).ToList()));
        r.MapGet("productos", (Guid sucursalId, string? categoriaId, string? q, bool? favoritos, int? pagina, bool? soloPausados, DatosApi datos) => Leer(datos, () =>
        {
            var rama = Guid.TryParse(categoriaId, out var categoria) ? JerarquiaCategorias.Rama(categoria, datos.Categorias.Select(c => (c.Id, c.CategoriaPadreId))) : null;
            var texto = q?.Trim() ?? "";
            var lista = datos.Productos.Where(p => p.Activo && (rama is null || p.CategoriaId is { } c && rama.Contains(c)) && (favoritos != true || p.FavoritoPos) && (soloPausados != true || datos.Pausado(sucursalId, p.Id))
                    && (p.Nombre.Contains(texto, StringComparison.OrdinalIgnoreCase) || p.CodigoInterno.Contains(texto, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(p => p.Nombre).ToList();
            var numero = Math.Max(1, pagina ?? 1);
            return new PagedResult<BuscarProducto>
            {
                Total = lista.Count, Page = numero, PageSize = 100,
                Items = lista.Skip((numero - 1) * 100).Take(100).Select(p => new BuscarProducto
                {
                    Id = p.Id, CodigoInterno = p.CodigoInterno, Nombre = p.Nombre, Precio = p.Precio, TasaIva = p.TasaIva, ImagenUrl = p.ImagenUrl,
                    FavoritoPos = p.FavoritoPos, Pesable = p.Pesable, UnidadMedida = datos.Unidad(p), CategoriaId = p.CategoriaId,
                    ColorCategoria = p.ColorCategoria, ExistenciaActual = datos.Disponible(sucursalId, p.Id), VentaPausadaRestaurante = datos.Pausado(sucursalId, p.Id)
                }).ToList()
            };
        }));

        r.MapPost("mesas/abrir", (AbrirMesaRequest q, HttpContext h, DatosApi datos) =>
            Cambio(h, datos, q.SucursalId, () => datos.NuevaCuenta(q.SucursalId, q.MesaId, q.Cubiertos, null).Cuenta));
        r.MapPost("comandas", (CrearComandaRequest q, HttpContext h, DatosApi datos) => Cambio(h, datos, q.SucursalId, () =>
        {
            var c = datos.NuevaCuenta(q.SucursalId, q.MesaId, q.Cubiertos, q.Nota, q.TipoAtencion, q.CanalPedidoId);
            try { datos.AgregarProductos(c, q.Productos); }
            catch { datos.Comandas.Remove(c); throw; }
            return c.Cuenta;
        }));
        r.MapPost("mesas/{sucursal:guid}/{mesa:guid}/qr", (Guid sucursal, Guid mesa, HttpContext h, DatosApi datos) => Cambio(h, datos, sucursal, () =>
        {
            if (!datos.Mesas.Any(m => m.Id == mesa && m.SucursalId == sucursal)) throw new KeyNotFoundException("La mesa no existe en esta sucursal.");
            return new { token = datos.QrMesas[mesa] = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)) };
        }));

        // Every change to one account: api/restaurante/comandas/{id}/...
        r.MapPost("comandas/{id:guid}/productos", (Guid id, Guid sucursalId, AgregarComandaRequest q, HttpContext h, DatosApi datos) =>
            Cuenta(h, datos, id, sucursalId, c =>
            {
                // With a key, the same products again add nothing and other products are refused.
                if (string.IsNullOrWhiteSpace(q.ClaveIdempotencia)) { datos.AgregarProductos(c, q.Productos); return; }
                var huella = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(q.Productos))));
                if (c.PedidosMoviles.TryGetValue(q.ClaveIdempotencia, out var anterior))
                {
                    if (anterior != huella) throw new InvalidOperationException("La clave ya pertenece a otro pedido.");
                    return;
                }
                datos.AgregarProductos(c, q.Productos);
                c.PedidosMoviles[q.ClaveIdempotencia] = huella;
            }));
        r.MapPost("comandas/{id:guid}/productos/nuevo-con-iva", (Guid id, Guid sucursalId, NuevoProductoComandaRequest q, HttpContext h, DatosApi datos) =>
            Cuenta(h, datos, id, sucursalId, c =>
            {
                var nombre = q.Nombre?.Trim() ?? "";
                if (c.ProductosNuevos.TryGetValue(q.OperacionId, out var anterior))
                {
                    if (anterior != q with { Nombre = nombre }) throw new InvalidOperationException("Esta operación ya se usó con otros datos.");
                    return;
                }
                if (q.OperacionId == Guid.Empty || nombre.Length is < 1 or > 120 || q.Precio is <= 0 or > 1_000_000 || decimal.Round(q.Precio, 2) != q.Precio)
                    throw new InvalidOperationException("Escribe un nombre de hasta 120 caracteres y un precio válido con hasta dos decimales.");
                if (datos.Productos.Any(p => p.Nombre.Equals(nombre, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException("Ya existe un producto con ese nombre. Búscalo en el catálogo antes de crear otro.");
                NuevoProducto(datos, c, q with { Nombre = nombre });
                datos.AgregarProductos(c, [new ComandaProductoRequest(q.OperacionId, 1, null, q.NumeroComensal)]);
            }));
        r.MapPost("comandas/{id:guid}/productos/{linea:guid}/cancelar", (Guid id, Guid linea, Guid sucursalId, QuitarComandaProductoRequest q, HttpContext h, DatosApi datos) =>
            Cuenta(h, datos, id, sucursalId, c =>
            {
                var l = Linea(c, linea);
                var motivo = q.Motivo?.Trim();
                if (motivo is not { Length: >= 3 and <= 300 }) throw new InvalidOperationException("Captura el motivo de cancelación.");
                if (l.Estado != "PENDIENTE" && !h.Usuario().Permisos.GetValueOrDefault("restaurante.cancelar_producto"))
                    throw new InvalidOperationException("Captura el código de autorización del turno para cancelar un producto enviado a cocina.");
                c.Cancelaciones[linea] = motivo;
                c.Cuenta.Lineas.Remove(l);
                c.Cuenta = c.Cuenta with { Cortesias = c.Cuenta.Cortesias?.Where(x => x.LineaId != linea).ToList() };
                datos.Calcular(c);
            }));
        r.MapPut("comandas/{id:guid}/productos/{linea:guid}/comensal", (Guid id, Guid linea, Guid sucursalId, ReasignarComensalRequest q, HttpContext h, DatosApi datos) =>
            Cuenta(h, datos, id, sucursalId, c =>
            {
                if (q.NumeroComensal is { } n && (n < 1 || n > c.Cuenta.Cubiertos)) throw new InvalidOperationException("Selecciona un comensal válido de esta cuenta.");
                var l = Linea(c, linea);
                c.Cuenta.Lineas[c.Cuenta.Lineas.IndexOf(l)] = l with { NumeroComensal = q.NumeroComensal };
            }));
        r.MapPost("comandas/{id:guid}/productos/{linea:guid}/qr-{accion}", (Guid id, Guid linea, string accion, Guid sucursalId, HttpContext h, DatosApi datos) =>
            Cuenta(h, datos, id, sucursalId, c =>
            {
                var l = Linea(c, linea);
                if (l.PedidoPortalId is null || accion is not ("enterado" or "entregado")) throw new InvalidOperationException("La línea no viene del QR de la mesa.");
                c.Cuenta.Lineas[c.Cuenta.Lineas.IndexOf(l)] = l with { MeseroEnteradoEn = l.MeseroEnteradoEn ?? DateTime.UtcNow, Estado = accion == "entregado" ? "ENTREGADO" : l.Estado };
            }, abiertaOQr: true));
        r.MapPost("comandas/{id:guid}/comensales", (Guid id, Guid sucursalId, HttpContext h, DatosApi datos) => Cuenta(h, datos, id, sucursalId, c =>
        {
            if (c.Cuenta.Cubiertos >= 100) throw new InvalidOperationException("La cuenta ya alcanzó el máximo de 100 comensales.");
            c.Cuenta = c.Cuenta with { Cubiertos = c.Cuenta.Cubiertos + 1 };
        }));
        r.MapPost("comandas/{id:guid}/cocina", (Guid id, Guid sucursalId, HttpContext h, DatosApi datos) => Cuenta(h, datos, id, sucursalId, datos.EnviarACocina));
        r.MapPut("comandas/{id:guid}/cortesias", (Guid id, Guid sucursalId, CortesiasProductosRequest q, HttpContext h, DatosApi datos) =>
            Cuenta(h, datos, id, sucursalId, c =>
            {
                var lista = (q.Productos ?? []).Where(x => x.Cantidad > 0).ToList();
                if (lista.Any(x => c.Cuenta.Lineas.FirstOrDefault(l => l.Id == x.LineaId) is not { } l || x.Cantidad > l.Cantidad))
                    throw new InvalidOperationException("La cortesía no puede exceder la cantidad del producto.");
                if (lista.Count > 0 && string.IsNullOrWhiteSpace(q.Motivo)) throw new InvalidOperationException("Captura el motivo de la cortesía.");
                c.Cuenta = c.Cuenta with { Cortesias = lista, MotivoCortesias = lista.Count > 0 ? q.Motivo.Trim() : null };
            }));
        r.MapPost("comandas/{id:guid}/lineas", (Guid id, CrearComandaLineaRequest q, HttpContext h, DatosApi datos) => Cuenta(h, datos, id, q.SucursalId, c =>
        {
            // A shared line of the same product and price gives up the units to a line of their own.
            var origen = c.Cuenta.Lineas.FirstOrDefault(l => l.ProductoId == q.ProductoId && l.PrecioUnitario == q.PrecioUnitario && l.NumeroComensal is null && l.Cantidad >= q.Cantidad)
                ?? throw new InvalidOperationException("No hay unidades compartidas de ese producto para separar.");
            if (q.Cantidad <= 0) throw new InvalidOperationException("Indica una cantidad mayor que cero.");
            if (origen.Cantidad == q.Cantidad) return;
            c.Cuenta.Lineas[c.Cuenta.Lineas.IndexOf(origen)] = origen with { Cantidad = origen.Cantidad - q.Cantidad };
            c.Cuenta.Lineas.Add(origen with { Id = Guid.NewGuid(), Cantidad = q.Cantidad, Nota = q.Nota ?? origen.Nota, AreaServicioId = q.AreaServicioId, NumeroComensal = q.NumeroComensal, AgregadoEn = DateTime.UtcNow });
            datos.Calcular(c);
        }));
        r.MapPatch("comandas/{id:guid}", (Guid id, AjustarComandaRequest q, HttpContext h, DatosApi datos) => Cuenta(h, datos, id, q.SucursalId, c =>
        {
            if (q.DesagruparProductoCortesia is { } producto)
            {
                if (c.Cuenta.Lineas.All(l => l.ProductoId != producto)) throw new InvalidOperationException("El producto no está en la cuenta.");
                c.CortesiasDesagrupadas.Add(producto);
            }
        }));
        r.MapPost("comandas/{id:guid}/unir-mesas", (Guid id, UnirMesasRequest q, HttpContext h, DatosApi datos) => Cuenta(h, datos, id, q.SucursalId, c =>
        {
            if (c.Cuenta.MesaId is not { } actual) throw new InvalidOperationException("La cuenta debe estar asociada a una mesa para unir mesas.");
            var ids = (q.MesaIds ?? []).Where(x => x != Guid.Empty).Prepend(actual).Distinct().ToList();
            if (ids.Count < 2) throw new InvalidOperationException("Selecciona al menos otra mesa para unir.");
            foreach (var m in ids.Where(m => m != actual))
            {
                var mesa = datos.Mesas.FirstOrDefault(x => x.Id == m && x.SucursalId == q.SucursalId) ?? throw new KeyNotFoundException("Una de las mesas no existe en esta sucursal.");
                if (datos.Mesa(mesa).Estado != "LIBRE" && !(c.Cuenta.MesaIds ?? []).Contains(m)) throw new InvalidOperationException($"{mesa.Nombre} ya tiene una cuenta abierta.");
            }
            c.Cuenta = c.Cuenta with { MesaIds = ids };
        }));
        r.MapPost("comandas/{id:guid}/separar-mesas", (Guid id, Guid sucursalId, HttpContext h, DatosApi datos) => Cuenta(h, datos, id, sucursalId, c =>
        {
            if (c.Cuenta.MesaId is { } actual) c.Cuenta = c.Cuenta with { MesaIds = [actual] };
        }));
        r.MapPost("comandas/{id:guid}/trasladar-mesa", (Guid id, TrasladarMesaRequest q, HttpContext h, DatosApi datos) => Cuenta(h, datos, id, q.SucursalId, c =>
        {
            var destino = datos.Mesas.FirstOrDefault(m => m.Id == q.MesaDestinoId && m.SucursalId == q.SucursalId) ?? throw new KeyNotFoundException("La mesa destino no existe en esta sucursal.");
            if (datos.Mesa(destino).Estado != "LIBRE") throw new InvalidOperationException("La mesa destino ya tiene una cuenta abierta.");
            c.Cuenta = c.Cuenta with { MesaId = destino.Id, Mesa = destino.Nombre, MesaIds = [destino.Id], TipoAtencion = "MESA", EstadoOcupacion = "OCUPADA" };
        }));
        r.MapPost("comandas/{id:guid}/liberar-mesa", (Guid id, Guid sucursalId, HttpContext h, DatosApi datos) => Cuenta(h, datos, id, sucursalId, c =>
        {
            if (c.Cuenta.Lineas.Count > 0) throw new InvalidOperationException("Solo se libera una cuenta vacía.");
            c.Cuenta = c.Cuenta with { Estado = "CANCELADA", EstadoCuenta = "CANCELADA", EstadoOcupacion = "NO_APLICA" };
        }));
        r.MapPost("comandas/{id:guid}/cancelar-pedido", (Guid id, Guid sucursalId, CancelarComandaRequest? q, HttpContext h, DatosApi datos) =>
            Cuenta(h, datos, id, sucursalId, c =>
            {
                c.MotivoCancelacion = q?.Motivo?.Trim();
                c.Cuenta = c.Cuenta with { Estado = "CANCELADA", EstadoCuenta = "CANCELADA", EstadoOcupacion = "NO_APLICA" };
            }));
        r.MapPost("comandas/{id:guid}/cobrar", (Guid id, Guid sucursalId, CobrarComandaRequest q, HttpContext h, DatosApi datos) => Cambio(h, datos, sucursalId, () =>
        {
            var c = datos.Comanda(id, sucursalId);
            if (datos.VentasPos.FirstOrDefault(v => v.Id == id) is { } previa) return previa.Ticket;
            var caja = datos.Cajas.FirstOrDefault(x => x.Id == q.CajaId && x.SucursalId == sucursalId && x.Activa) ?? throw new KeyNotFoundException("La caja no existe en esta sucursal.");
            if (caja.Estatus != "ABIERTA") throw new InvalidOperationException($"{caja.Nombre} está cerrada. Abre un turno antes de cobrar.");
            var catalogo = datos.PrepararPos(caja, h.Usuario());
            return datos.Vender(c, catalogo, datos.VentaDeCobro(c, q, catalogo.Id));
        }));
        r.MapPost("pedidos-mesa-qr/{id:guid}/abrir", (Guid id, Guid sucursalId, Guid? mesaId, HttpContext h, DatosApi datos) => Cambio(h, datos, sucursalId, () =>
        {
            // The diner's order becomes the table's account, or joins the account already open there.
            var pedido = datos.Comandas.FirstOrDefault(c => c.PedidoQr && c.Cuenta.Id == id && c.Cuenta.SucursalId == sucursalId && DatosApi.Abierta(c.Cuenta))
                ?? throw new KeyNotFoundException("El pedido QR de la mesa ya no está pendiente.");
            var mesa = mesaId ?? pedido.Cuenta.MesaId;
            var cuenta = datos.Abiertas(sucursalId).FirstOrDefault(c => c.Cuenta.MesaId == mesa);
            if (cuenta is null) { pedido.PedidoQr = false; return pedido.Cuenta; }
            cuenta.Cuenta.Lineas.AddRange(pedido.Cuenta.Lineas);
            datos.Calcular(cuenta);
            datos.Comandas.Remove(pedido);
            return cuenta.Cuenta;
        }));

        r.MapPost("local/preparar/{caja:guid}", (Guid caja, HttpContext h, DatosApi datos) => Leer(datos, () => Preparar(datos, caja, h.Usuario())));
        r.MapPost("local/sincronizar", (CuentaRestauranteLocal q, HttpContext h, DatosApi datos) => Cambio(h, datos, q.Cuenta.SucursalId, () => Sincronizar(datos, q)));
    }

    internal static IResult Leer(DatosApi datos, Func<object?> lectura)
    {
        lock (datos)
        {
            try { return Results.Json(lectura()); }
            catch (KeyNotFoundException ex) { return Licencia.Error(StatusCodes.Status404NotFound, "NO_ENCONTRADO", ex.Message); }
            catch (InvalidOperationException ex) { return Licencia.Error(StatusCodes.Status409Conflict, "OPERACION_NO_VALIDA", ex.Message); }
        }
    }

    /// <summary>A change to a branch's restaurant: its screens are told to reload once it is made.</summary>
    internal static async Task<IResult> Cambio(HttpContext h, DatosApi datos, Guid sucursal, Func<object?> cambio)
    {
        var resultado = Leer(datos, cambio);
        if (resultado is not IStatusCodeHttpResult { StatusCode: >= 400 })
            await h.RequestServices.GetRequiredService<IHubContext<RestauranteHub>>().Clients.Group(sucursal.ToString()).SendAsync("RestauranteActualizado", sucursal);
        return resultado;
    }

    /// <summary>A change to one open account of the branch, answered with the account as it stands.</summary>
    static Task<IResult> Cuenta(HttpContext h, DatosApi datos, Guid id, Guid sucursal, Action<ComandaDatos> cambio, bool abiertaOQr = false) =>
        Cambio(h, datos, sucursal, () =>
        {
            var c = datos.Comanda(id, sucursal);
            if (!DatosApi.Abierta(c.Cuenta) || c.PedidoQr && !abiertaOQr) throw new InvalidOperationException("La cuenta ya está cerrada.");
            cambio(c);
            return c.Cuenta;
        });

    static ComandaLineaDto Linea(ComandaDatos c, Guid linea) =>
        c.Cuenta.Lineas.FirstOrDefault(l => l.Id == linea) ?? throw new KeyNotFoundException("El producto ya no está en la cuenta.");

    /// <summary>With tracking on, the kitchen's lines in preparation or ready (a charged account's too), oldest first.</summary>
    static List<CocinaLineaDto> Cocina(DatosApi datos, Guid sucursal, string estado) =>
        !datos.Seguimiento(sucursal).Habilitado ? [] : datos.Comandas.Where(c => !c.PedidoQr && c.Cuenta.SucursalId == sucursal && (DatosApi.Abierta(c.Cuenta) || estado == "LISTO" && c.Cuenta.Estado == "CERRADA")).Select(c => c.Cuenta)
            .SelectMany(c => c.Lineas.Where(l => l.Estado == estado).Select(l => new CocinaLineaDto(c.Id, l.Id, c.MesaId, c.Mesa ?? c.Nota ?? "Para llevar", l.Producto,
                l.Cantidad, l.Nota, l.AgregadoEn, l.Estado, l.ZonaCocinaId, datos.ZonasCocina.FirstOrDefault(z => z.Id == l.ZonaCocinaId)?.Nombre ?? "Cocina general")
            {
                NumeroDiario = c.NumeroDiario, FechaOperativa = c.FechaOperativa, NumeroComensal = l.NumeroComensal,
                ModificadoresTexto = string.Join(", ", l.Modificadores.Select(m => $"{m.Cantidad:0.####} × {m.Nombre}"))
            }))
            .OrderBy(l => l.EnviadoEn).ToList();

    /// <summary>An ad-hoc product of an account joins the catalogue at 16% VAT, its price taken with or without it.</summary>
    static void NuevoProducto(DatosApi datos, ComandaDatos c, NuevoProductoComandaRequest q)
    {
        datos.Productos.Add(new Producto
        {
            Id = q.OperacionId, CodigoInterno = $"CUENTA-{q.OperacionId:N}", Nombre = q.Nombre, TasaIva = .16m,
            Precio = q.PrecioIncluyeIva ? PrecioProducto.SinIva(q.Precio, .16m) : q.Precio
        });
        datos.Existencias.Add(new ExistenciaDatos { AlmacenId = datos.AlmacenDe(c.Cuenta.SucursalId).Id, ProductoId = q.OperacionId, Cantidad = 10 });
        c.ProductosNuevos[q.OperacionId] = q;
    }

    /// <summary>
    /// What a till needs to keep serving tables on its own: the catalogue with the branch's stock, the
    /// tables, zones and open accounts, the settings, and a permit that ends with the licence.
    /// </summary>
    static PosSnapshot Preparar(DatosApi datos, Guid cajaId, UsuarioDatos usuario)
    {
        var caja = datos.Cajas.FirstOrDefault(c => c.Id == cajaId && c.Activa) ?? throw new KeyNotFoundException("La caja no existe.");
        var sucursal = caja.SucursalId;
        var config = datos.Seguimiento(sucursal);
        var snapshot = datos.PrepararPos(caja, usuario);
        snapshot.PosHabilitado = datos.ModuloDisponible("POS") ? null : false;
        snapshot.CajaCerradaLocal |= caja.Estatus != "ABIERTA";
        snapshot.Restaurante = new RestaurantePreparado
        {
            Areas = datos.Areas.Where(a => a.SucursalId == sucursal).Select(a => new AreaRestauranteDto(a.Id, a.Nombre, a.Orden, datos.Mesas.Count(m => m.AreaId == a.Id))).ToList(),
            Mesas = datos.Mesas.Where(m => m.SucursalId == sucursal).Select(datos.Mesa).ToList(),
            Zonas = datos.ZonasCocina.Where(z => z.SucursalId == sucursal).Select(z => new ZonaCocinaDto(z.Id, z.Nombre, z.Orden, z.Productos.Count)).ToList(),
            Asignaciones = datos.ZonasCocina.Where(z => z.SucursalId == sucursal)
                .SelectMany(z => z.Productos.Select(p => new ProductoZonaCocinaDto(p, datos.Productos.FirstOrDefault(x => x.Id == p)?.Nombre ?? "", z.Id, z.Nombre))).ToList(),
            Cuentas = datos.Abiertas(sucursal).Select(c => c.Cuenta).ToList(),
            Categorias = datos.Categorias.Select(c => new CategoriaVendible(c.Id, c.Nombre, "", datos.Productos.Count(p => p.Activo && p.CategoriaId == c.Id)) { CategoriaPadreId = c.CategoriaPadreId }).ToList(),
            CategoriaProducto = datos.Productos.Where(p => p.Activo).ToDictionary(p => p.Id, p => p.CategoriaId),
            Modificadores = datos.Modificadores.ToList(),
            Seguimiento = config.Habilitado, ModoAtencion = config.ModoAtencion, PedidosPorComensal = config.PedidosPorComensal
        };
        return snapshot;
    }

    /// <summary>
    /// An account a till kept on its own: it replaces the server's copy unless that copy changed since
    /// the till took it, its ad-hoc products join the catalogue, and its charge becomes the sale. The
    /// reply carries the account and the sale's ticket.
    /// </summary>
    static object Sincronizar(DatosApi datos, CuentaRestauranteLocal q)
    {
        var snapshot = datos.SnapshotPos(q.SnapshotId) ?? throw new InvalidOperationException("La cuenta viene de una preparación que este servidor no emitió.");
        var c = datos.Comandas.FirstOrDefault(x => x.Cuenta.Id == q.Cuenta.Id);
        if (c is not null && !DatosApi.Abierta(c.Cuenta) && datos.VentasPos.FirstOrDefault(v => v.Id == c.Cuenta.Id) is { } hecha)
            return new { cuenta = c.Cuenta, ticket = hecha.Ticket };
        if (c is not null && (q.HuellaBase is null || q.HuellaBase != HuellaCuentaRestaurante.Calcular(c.Cuenta)))
            throw new InvalidOperationException("La cuenta cambió en el servidor mientras se trabajaba sin conexión. Cotéjala antes de subirla.");
        if (c is null) datos.Comandas.Add(c = new ComandaDatos { Cuenta = q.Cuenta });
        foreach (var (_, nuevo) in q.ProductosNuevos.Where(p => snapshot.Productos.All(x => x.Id != p.Key)))
        {
            if (datos.Productos.All(x => x.Id != nuevo.OperacionId)) NuevoProducto(datos, c, nuevo);
            var p = datos.Productos.First(x => x.Id == nuevo.OperacionId);
            snapshot.Productos.Add(new ProductoLocal { Id = p.Id, Nombre = p.Nombre, CodigoInterno = p.CodigoInterno, Precio = p.Precio, TasaIva = p.TasaIva, UnidadMedida = "PZA" });
        }
        c.Cuenta = q.Cuenta with { Lineas = q.Cuenta.Lineas.ToList() };
        foreach (var (linea, motivo) in q.Cancelaciones) c.Cancelaciones[linea] = motivo;
        datos.Calcular(c);
        var ticket = q.Venta is null ? null : datos.Vender(c, snapshot, q.Venta);
        return new { cuenta = c.Cuenta, ticket };
    }
}
