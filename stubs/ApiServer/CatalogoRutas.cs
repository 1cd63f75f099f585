// Stand-in API server: the catalog routes (api/catalogos/*: products, barcodes, merging, modifiers,
// categories, brands, units, order channels, customers, suppliers, promotions, conversions; the
// inventory mode), and the stand-in of the set-up assistant (api/asistente-configuracion/*), an
// outside AI service that here answers from the business type and the words it gets, through the
// assistant's table in datos.json. Products created here join the lists the POS and restaurant read.
using System.Text.Json;
using SelneVik.Contracts;
using SelneVik.Shared.Dto;

namespace SelneVik.ApiServer;

public static class CatalogoRutas
{
    /// <summary>A customer or supplier as the client sends it: an empty Id comes as null.</summary>
    public sealed record ContactoUpsert(Guid? Id, string? Nombre, string? Rfc, string? Contacto, string? Telefono, string? Email,
        string? Direccion, decimal LimiteCredito, string? Notas, bool Activo = true);

    public static void MapCatalogo(this IEndpointRouteBuilder app)
    {
        var catalogos = app.MapGroup("api/catalogos").RequiereModulo(null);

        // The search matches name, internal code or a whole barcode. The client sends categoriaId
        // empty for all categories.
        catalogos.MapGet("productos", (string? q, int? page, int? pageSize, string? categoriaId, bool? ventaAlPublico, bool? activo, DatosApi datos) =>
        {
            var texto = q?.Trim() ?? "";
            Guid? categoria = Guid.TryParse(categoriaId, out var elegida) ? elegida : null;
            lock (datos)
            {
                var filtrados = datos.Productos.Where(p => (texto.Length == 0 || p.Nombre.Contains(texto, StringComparison.OrdinalIgnoreCase)
                        || p.CodigoInterno.Contains(texto, StringComparison.OrdinalIgnoreCase) || datos.CodigosBarras.GetValueOrDefault(texto) == p.Id)
                    && (categoria == null || p.CategoriaId == categoria) && (ventaAlPublico == null || p.VentaAlPublico == ventaAlPublico)
                    && (activo == null || p.Activo == activo)).OrderBy(p => p.Nombre).ToList();
                int pagina = Math.Max(1, page ?? 1), tamano = Math.Clamp(pageSize ?? 50, 1, 1000);
                var items = filtrados.Skip((pagina - 1) * tamano).Take(tamano).ToList();
                foreach (var p in items)
                {
                    p.ExistenciaActual = datos.Existencia(p.Id);
                    p.ColorCategoria = datos.Categorias.FirstOrDefault(c => c.Id == p.CategoriaId) is { } c ? DatosApi.Detalle(c).Color : null;
                }
                return new PagedResult<Producto> { Items = items, Total = filtrados.Count, Page = pagina, PageSize = tamano };
            }
        });
        catalogos.MapPost("productos", (ProductoUpsert r, DatosApi datos) =>
        {
            lock (datos) return GuardarProducto(datos, new Producto { Id = Guid.NewGuid() }, r);
        });
        catalogos.MapPut("productos/{id:guid}", (Guid id, ProductoUpsert r, DatosApi datos) =>
        {
            lock (datos)
                return datos.Productos.FirstOrDefault(p => p.Id == id) is { } producto ? GuardarProducto(datos, producto, r) : NoEncontrado("El producto ya no existe.");
        });

        // The company's own catalog answers first; the global catalog is an outside service whose
        // stand-in knows no code.
        catalogos.MapGet("productos/barcode/{codigo}", (string codigo, DatosApi datos) =>
        {
            codigo = codigo.Trim();
            lock (datos)
                return datos.CodigosBarras.TryGetValue(codigo, out var id) && datos.Productos.FirstOrDefault(p => p.Id == id) is { } p
                    ? new ProductoCodigoBarrasSugerencia(codigo, p.Nombre, datos.Marcas.FirstOrDefault(m => m.Id == p.MarcaId)?.Nombre ?? "",
                        datos.Unidades.FirstOrDefault(u => u.Id == p.UnidadMedidaId)?.Nombre ?? "", p.ImagenUrl ?? "", "Catálogo de la empresa", true)
                    : new ProductoCodigoBarrasSugerencia(codigo, "", "", "", "", "Catálogo global", false);
        });

        catalogos.MapPost("productos/fusionar", (FusionarProductosRequest r, DatosApi datos) =>
        {
            if (r.ProductoPrincipalId == r.ProductoDuplicadoId) return Invalido("Elige dos productos distintos para unir.");
            lock (datos)
                return datos.Productos.Count(p => p.Id == r.ProductoPrincipalId || p.Id == r.ProductoDuplicadoId) < 2
                    ? NoEncontrado("Alguno de los productos ya no existe.")
                    : Results.Json(new FusionarProductosResponse(r.ProductoPrincipalId, r.ProductoDuplicadoId, datos.Fusionar(r.ProductoPrincipalId, r.ProductoDuplicadoId)));
        });

        catalogos.MapGet("productos/{id:guid}/modificadores", (Guid id, DatosApi datos) =>
        {
            lock (datos) return datos.Modificadores.Where(g => g.ProductoId == id).OrderBy(g => g.Orden).ToList();
        });
        // The groups sent replace the product's groups.
        catalogos.MapPut("productos/{id:guid}/modificadores", (Guid id, List<ProductoModificadorGrupoRequest> grupos, DatosApi datos) =>
        {
            if (grupos.Any(g => string.IsNullOrWhiteSpace(g.Nombre) || g.Opciones.Any(o => string.IsNullOrWhiteSpace(o.Nombre))))
                return Invalido("Cada grupo y cada opción necesitan un nombre.");
            if (grupos.Any(g => g.Minimo < 0 || g.Incluidos < 0 || g.Maximo < Math.Max(1, g.Minimo)))
                return Invalido("El máximo de cada grupo debe ser al menos 1 y no menor que el mínimo.");
            lock (datos)
            {
                if (!datos.Productos.Any(p => p.Id == id)) return NoEncontrado("El producto ya no existe.");
                datos.Modificadores.RemoveAll(g => g.ProductoId == id);
                datos.Modificadores.AddRange(grupos.Select(g => new ProductoModificadorGrupoDto
                {
                    Id = g.Id ?? Guid.NewGuid(), ProductoId = id, Nombre = g.Nombre.Trim(), Minimo = g.Minimo, Incluidos = g.Incluidos, Maximo = g.Maximo,
                    PrecioAdicional = g.PrecioAdicional, Obligatorio = g.Obligatorio, Activo = g.Activo, Orden = g.Orden,
                    Opciones = g.Opciones.Select(o => new ProductoModificadorOpcionDto
                    {
                        Id = o.Id ?? Guid.NewGuid(), Nombre = o.Nombre.Trim(), PrecioAdicional = o.PrecioAdicional, ProductoInventarioId = o.ProductoInventarioId,
                        CantidadInventario = o.CantidadInventario, Activa = o.Activa, Orden = o.Orden
                    }).ToList()
                }));
                return Results.Json(datos.Modificadores.Where(g => g.ProductoId == id).OrderBy(g => g.Orden).ToList());
            }
        });

        catalogos.MapGet("promociones", (DatosApi datos) =>
        {
            lock (datos)
            {
                foreach (var l in datos.Promociones.SelectMany(p => p.Productos))
                    l.Producto = datos.Productos.FirstOrDefault(p => p.Id == l.ProductoId)?.Nombre ?? l.Producto;
                return datos.Promociones.ToList();
            }
        });
        catalogos.MapGet("promociones/sucursales", (DatosApi datos) =>
        {
            lock (datos) return datos.Sucursales.Where(s => s.Activa).Select(s => new SucursalPromocionDto(s.Id, s.Nombre)).ToList();
        });
        catalogos.MapPost("promociones", (PromocionDto p, DatosApi datos) =>
        {
            if (string.IsNullOrWhiteSpace(p.Nombre) || p.Productos.Count == 0) return Invalido("Captura el nombre y al menos un producto de la promoción.");
            if (p.Hasta < p.Desde) return Invalido("La fecha final no puede ser anterior a la inicial.");
            lock (datos)
            {
                if (p.Productos.Any(l => !datos.Productos.Any(x => x.Id == l.ProductoId))) return NoEncontrado("Alguno de los productos de la promoción ya no existe.");
                if (p.Id == Guid.Empty) p.Id = Guid.NewGuid();
                Reemplazar(datos.Promociones, p, x => x.Id == p.Id);
                return Results.Json(p);
            }
        });

        catalogos.MapGet("conversiones", (DatosApi datos) => { lock (datos) return datos.Conversiones.ToList(); });
        catalogos.MapPost("conversiones", (ConversionUnidad c, DatosApi datos) =>
        {
            c.Origen = c.Origen.Trim().ToUpperInvariant();
            c.Destino = c.Destino.Trim().ToUpperInvariant();
            if (c.Origen.Length == 0 || c.Destino.Length == 0 || c.Origen == c.Destino || c.Factor <= 0)
                return Invalido("Indica dos unidades distintas y un factor mayor que cero.");
            lock (datos)
            {
                if (c.ProductoId is { } producto && !datos.Productos.Any(p => p.Id == producto)) return NoEncontrado("El producto ya no existe.");
                Reemplazar(datos.Conversiones, c, x => x.Id == c.Id);
                return Results.Json(c);
            }
        });

        // Categories, brands, units, order channels, customers and suppliers (the literal routes
        // above, and any other area's, take precedence over this one).
        catalogos.MapGet("{tipo}", (string tipo, DatosApi datos) =>
        {
            lock (datos)
                return datos.Contactos.TryGetValue(tipo, out var contactos) ? Results.Json(contactos.OrderBy(c => c.Nombre).ToList())
                    : datos.Catalogo(tipo) is { } lista ? Results.Json(lista.Select(DatosApi.Detalle).OrderBy(c => c.Nombre).ToList())
                    : NoEncontrado("Catálogo desconocido.");
        });
        catalogos.MapPost("{tipo}", (string tipo, JsonElement cuerpo, DatosApi datos) =>
        {
            lock (datos)
                return datos.Contactos.TryGetValue(tipo, out var contactos) ? GuardarContacto(contactos, cuerpo.Deserialize<ContactoUpsert>(JsonSerializerOptions.Web)!)
                    : datos.Catalogo(tipo) is { } lista ? GuardarCatalogo(lista, tipo, cuerpo.Deserialize<SimpleCatalogoUpsert>(JsonSerializerOptions.Web)!)
                    : NoEncontrado("Catálogo desconocido.");
        });

        app.MapGet("api/inventario/configuracion", (DatosApi datos) => { lock (datos) return datos.ConfiguracionInventario; }).RequiereModulo(null);

        var asistente = app.MapGroup("api/asistente-configuracion").RequiereModulo(null);
        asistente.MapPost("propuesta", (PropuestaConfiguracionRequest r, DatosApi datos) =>
        {
            lock (datos) return datos.Propuesta(r.Giro, r.Contexto);
        });
        // The reply names what the table's rows for the words of the message add; the context
        // gathers the conversation, so the next proposal takes all of it into account.
        asistente.MapPost("chat", (ChatConfiguracionRequest r, DatosApi datos) =>
        {
            var mensaje = r.Mensaje.Trim();
            if (mensaje.Length == 0) return Invalido("Escribe un mensaje para el asistente.");
            lock (datos)
            {
                var filas = datos.Asistente.Where(a => string.Equals(a.Giro, r.Giro, StringComparison.OrdinalIgnoreCase) && a.Palabras.Count > 0 && a.Menciona(mensaje)).ToList();
                return Results.Json(new ChatConfiguracionResponse
                {
                    Respuesta = filas.Count > 0 ? string.Join(" ", filas.Select(a => a.Respuesta)) : $"Anoté «{mensaje}». No tengo sugerencias para eso; conservo la propuesta de tu giro.",
                    Contexto = string.Join(". ", new[] { r.Contexto.Trim(), mensaje }.Where(x => x.Length > 0))
                });
            }
        });
    }

    /// <summary>
    /// Checks the form and copies it onto the product. A new product joins the catalog with no stock
    /// in each warehouse (stock is entered in Inventario); a barcode, if given, points at it.
    /// </summary>
    static IResult GuardarProducto(DatosApi datos, Producto p, ProductoUpsert r)
    {
        var codigo = r.CodigoInterno.Trim();
        var barras = r.CodigoBarras?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(r.Nombre) || codigo.Length == 0) return Invalido("Captura el nombre y el código interno del producto.");
        if (r.Precio < 0 || r.Costo < 0 || r.TasaIva is < 0 or > 1) return Invalido("El precio, el costo y el IVA no pueden ser negativos, ni el IVA mayor a 100 %.");
        if (datos.Productos.FirstOrDefault(x => x.Id != p.Id && string.Equals(x.CodigoInterno, codigo, StringComparison.OrdinalIgnoreCase)) is { } otro)
            return Licencia.Error(StatusCodes.Status409Conflict, "CODIGO_DUPLICADO", $"El código interno {codigo} ya es de {otro.Nombre}.");
        if (barras.Length > 0 && datos.CodigosBarras.TryGetValue(barras, out var dueno) && dueno != p.Id)
            return Licencia.Error(StatusCodes.Status409Conflict, "CODIGO_BARRAS_DUPLICADO", $"El código de barras {barras} ya es de {datos.Productos.FirstOrDefault(x => x.Id == dueno)?.Nombre}.");
        p.CodigoInterno = codigo; p.Nombre = r.Nombre.Trim(); p.Descripcion = r.Descripcion; p.CategoriaId = r.CategoriaId; p.MarcaId = r.MarcaId;
        p.UnidadMedidaId = r.UnidadMedidaId; p.Costo = r.Costo; p.Precio = r.Precio; p.TasaIva = r.TasaIva; p.ExistenciaMinima = r.ExistenciaMinima;
        p.Activo = r.Activo; p.VentaAlPublico = r.VentaAlPublico; p.ImagenUrl = r.ImagenUrl; p.DisponibleMenuQr = r.DisponibleMenuQr; p.FavoritoPos = r.FavoritoPos;
        p.Pesable = r.Pesable; p.ManejaLotes = r.ManejaLotes; p.ManejaSeries = r.ManejaSeries; p.ManejaVariantes = r.ManejaVariantes;
        if (!datos.Productos.Contains(p))
        {
            datos.Productos.Add(p);
            datos.Existencias.AddRange(datos.Almacenes.Select(a => new ExistenciaDatos { AlmacenId = a.Id, ProductoId = p.Id }));
        }
        if (barras.Length > 0) datos.CodigosBarras[barras] = p.Id;
        p.ExistenciaActual = datos.Existencia(p.Id);
        return Results.Json(p);
    }

    /// <summary>
    /// Creates or edits an entry; parent, picture and colour change only when their flag says so, and a
    /// category can't go under itself or its own branch.
    /// </summary>
    static IResult GuardarCatalogo(List<SimpleCatalogo> lista, string tipo, SimpleCatalogoUpsert r)
    {
        if (string.IsNullOrWhiteSpace(r.Nombre) || tipo == "unidades" && string.IsNullOrWhiteSpace(r.Simbolo))
            return Invalido(tipo == "unidades" ? "Captura el nombre y el símbolo de la unidad." : "Captura el nombre.");
        var indice = r.Id is { } id ? lista.FindIndex(c => c.Id == id) : -1;
        if (r.Id != null && indice < 0) return NoEncontrado("El registro ya no existe.");
        var c = indice >= 0 ? DatosApi.Detalle(lista[indice]) : new CatalogoDetalle { Id = Guid.NewGuid() };
        if (r.ActualizarCategoriaPadre && r.CategoriaPadreId is { } padre
            && (!lista.Any(x => x.Id == padre) || JerarquiaCategorias.Rama(c.Id, lista.Select(x => (x.Id, x.CategoriaPadreId))).Contains(padre)))
            return Invalido("La categoría superior no es válida.");
        if (r.ActualizarImagen && r.ImagenUrl != null && !ImagenCategoria.EsValida(r.ImagenUrl)) return Invalido("La imagen de la categoría no es válida.");
        c.Nombre = r.Nombre.Trim(); c.Activo = r.Activo; c.Simbolo = r.Simbolo?.Trim(); c.EsDelivery = r.EsDelivery;
        if (r.ActualizarCategoriaPadre) c.CategoriaPadreId = r.CategoriaPadreId;
        if (r.ActualizarImagen) c.ImagenUrl = r.ImagenUrl;
        if (r.ActualizarColor) c.Color = ColorCategoria.Normalizar(r.Color);
        Reemplazar(lista, c, x => x.Id == c.Id);
        return Results.Json(c);
    }

    static IResult GuardarContacto(List<ContactoCompleto> lista, ContactoUpsert r)
    {
        if (string.IsNullOrWhiteSpace(r.Nombre)) return Invalido("Captura el nombre.");
        if (r.LimiteCredito < 0) return Invalido("El límite de crédito no puede ser negativo.");
        var c = r.Id is { } id ? lista.FirstOrDefault(x => x.Id == id) : new ContactoCompleto { Id = Guid.NewGuid() };
        if (c == null) return NoEncontrado("El registro ya no existe.");
        // Credit already used stays used when the limit changes.
        var usado = c.LimiteCredito - c.CreditoDisponible;
        c.Nombre = r.Nombre.Trim(); c.Rfc = r.Rfc; c.Contacto = r.Contacto; c.Telefono = r.Telefono; c.Email = r.Email; c.Direccion = r.Direccion;
        c.LimiteCredito = r.LimiteCredito; c.CreditoDisponible = r.LimiteCredito - usado; c.Activo = r.Activo; c.Notas = r.Notas;
        Reemplazar(lista, c, x => x.Id == c.Id);
        return Results.Json(c);
    }

    static void Reemplazar<T>(List<T> lista, T item, Predicate<T> mismo)
    {
        var i = lista.FindIndex(mismo);
        if (i >= 0) lista[i] = item; else lista.Add(item);
    }

    static IResult Invalido(string mensaje) => Licencia.Error(StatusCodes.Status400BadRequest, "DATOS_INVALIDOS", mensaje);
    static IResult NoEncontrado(string mensaje) => Licencia.Error(StatusCodes.Status404NotFound, "NO_ENCONTRADO", mensaje);
}
