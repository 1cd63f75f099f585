// Stand-in for the API server's data: the restaurant's accounts (comandas) with their lines and the
// kitchen state of each line, the branch's restaurant settings, product modifiers, table QR codes and
// the sales that charged accounts became. Totals, taxes and rounding follow the rules the client
// itself applies to an account (its local copy, LocalAccess.RestauranteLocal, and CalculoLocal).
using SelneVik.Contracts;
using SelneVik.Contracts.Offline;
using SelneVik.Shared.Dto;

namespace SelneVik.ApiServer;

public sealed partial class DatosApi
{
    public List<ComandaDatos> Comandas { get; set; } = [];
    /// <summary>Branch → its kitchen tracking and attention settings.</summary>
    public Dictionary<Guid, SeguimientoCocinaConfig> SeguimientoCocina { get; set; } = [];
    public Dictionary<Guid, CocinaQrConfig> CocinaQr { get; set; } = [];
    public List<ProductoModificadorGrupoDto> Modificadores { get; set; } = [];
    public List<VentaRestauranteDatos> VentasRestaurante { get; set; } = [];
    /// <summary>Table → the token its QR code carries.</summary>
    public Dictionary<Guid, string> QrMesas { get; set; } = [];
    /// <summary>Snapshot prepared for local operation → the register it was prepared for.</summary>
    public Dictionary<Guid, Guid> CajasPreparadas { get; } = [];

    /// <summary>The server keeps mobile orders idempotent by their key, and says so.</summary>
    public SeguimientoCocinaConfig Seguimiento(Guid sucursal) =>
        (SeguimientoCocina.GetValueOrDefault(sucursal) ?? new()) with { PedidosMovilesIdempotentes = true };

    public AlmacenInfo AlmacenDe(Guid sucursal) =>
        Almacenes.Where(a => a.SucursalId == sucursal && a.Activo).OrderByDescending(a => a.EsPredeterminado).First();

    public Guid? ZonaDe(Guid sucursal, Guid producto) =>
        ZonasCocina.Where(z => z.SucursalId == sucursal).OrderBy(z => z.Orden).FirstOrDefault(z => z.Productos.Contains(producto))?.Id;

    public string Unidad(Producto p) => Unidades.FirstOrDefault(u => u.Id == p.UnidadMedidaId)?.Nombre ?? "Sin unidad";

    public static bool Abierta(ComandaDto c) => c.Estado is not ("CERRADA" or "CANCELADA");

    static IEnumerable<Guid> MesasDe(ComandaDto c) => c.MesaIds is { Count: > 0 } ids ? ids : c.MesaId is { } m ? [m] : [];

    /// <summary>Open accounts of the branch (table-QR requests not yet opened are not accounts).</summary>
    public IEnumerable<ComandaDatos> Abiertas(Guid sucursal) =>
        Comandas.Where(c => !c.PedidoQr && c.Cuenta.SucursalId == sucursal && Abierta(c.Cuenta));

    public ComandaDatos Comanda(Guid id, Guid? sucursal) =>
        Comandas.FirstOrDefault(c => c.Cuenta.Id == id && (sucursal is null || c.Cuenta.SucursalId == sucursal))
        ?? throw new KeyNotFoundException("La cuenta no existe en esta sucursal.");

    /// <summary>A table is taken while an open account covers it; the account seated at it is its main one.</summary>
    public MesaRestauranteDto Mesa(MesaDatos m)
    {
        var cuentas = Abiertas(m.SucursalId).Select(c => c.Cuenta).Where(c => MesasDe(c).Contains(m.Id)).ToList();
        var actual = cuentas.FirstOrDefault(c => c.MesaId == m.Id) ?? cuentas.FirstOrDefault();
        return new MesaRestauranteDto(m.Id, m.AreaId, Areas.FirstOrDefault(a => a.Id == m.AreaId)?.Nombre ?? "", m.Nombre, m.Capacidad, m.Orden,
            actual is null ? "LIBRE" : "OCUPADA", actual?.Id, actual?.Cubiertos ?? 0, actual?.Total ?? 0, actual?.AbiertaEn, QrMesas.GetValueOrDefault(m.Id))
        { CuentasActivas = cuentas.Count };
    }

    /// <summary>Stock of the branch's warehouse less what open accounts already hold.</summary>
    public decimal Disponible(Guid sucursal, Guid producto)
    {
        var almacen = AlmacenDe(sucursal).Id;
        var existencia = Existencias.FirstOrDefault(e => e.AlmacenId == almacen && e.ProductoId == producto)?.Cantidad ?? 0;
        return existencia - Abiertas(sucursal).SelectMany(c => c.Cuenta.Lineas).Where(l => l.ProductoId == producto).Sum(l => l.Cantidad);
    }

    /// <summary>
    /// A new account. Covers go from 1 to 100; a table account needs a free table, and any other kind
    /// of attention drops the table.
    /// </summary>
    public ComandaDatos NuevaCuenta(Guid sucursal, Guid? mesaId, int cubiertos, string? nota, string tipo = "MESA", Guid? canal = null)
    {
        if (cubiertos is < 1 or > 100) throw new InvalidOperationException("Indica de 1 a 100 cubiertos.");
        tipo = tipo is "PERSONA" or "PARA_LLEVAR" or "DELIVERY" or "MOSTRADOR" ? tipo : "MESA";
        if (tipo == "PERSONA" && string.IsNullOrWhiteSpace(nota)) throw new InvalidOperationException("Captura el nombre de la persona.");
        var mesa = tipo != "MESA" || mesaId is null ? null
            : Mesas.FirstOrDefault(m => m.Id == mesaId && m.SucursalId == sucursal) ?? throw new KeyNotFoundException("La mesa no existe en esta sucursal.");
        if (mesa is not null && Mesa(mesa).Estado != "LIBRE") throw new InvalidOperationException($"{mesa.Nombre} ya tiene una cuenta abierta.");
        var ahora = DateTime.UtcNow;
        var cuenta = new ComandaDto(Guid.NewGuid(), sucursal, mesa?.Id, mesa?.Nombre, cubiertos, "ABIERTA", ahora, nota?.Trim(), 0, [], null,
            mesa is null ? [] : [mesa.Id], mesa is null ? null : Random.Shared.Next(1000, 10000).ToString())
        {
            NumeroDiario = Comandas.Count(c => c.Cuenta.SucursalId == sucursal && c.Cuenta.AbiertaEn.Date == ahora.Date) + 1,
            FechaOperativa = ahora.Date, TipoAtencion = tipo, CanalPedidoId = canal,
            EstadoOcupacion = mesa is null ? "NO_APLICA" : "OCUPADA"
        };
        var datos = new ComandaDatos { Cuenta = cuenta };
        Comandas.Add(datos);
        return datos;
    }

    /// <summary>
    /// Adds products at the catalogue price plus the surcharge of each chosen modifier option. Each
    /// line takes the product's kitchen zone, the table's area as its service area and starts
    /// PENDIENTE; the stock of the branch must cover what the open accounts hold.
    /// </summary>
    public void AgregarProductos(ComandaDatos c, IReadOnlyList<ComandaProductoRequest>? productos)
    {
        if (!Abierta(c.Cuenta)) throw new InvalidOperationException("La cuenta ya está cerrada.");
        if (productos is not { Count: >= 1 and <= 100 }) throw new InvalidOperationException("Selecciona productos válidos.");
        var sucursal = c.Cuenta.SucursalId;
        var area = c.Cuenta.MesaId is { } mesa ? Mesas.FirstOrDefault(m => m.Id == mesa)?.AreaId : null;
        foreach (var grupo in productos.GroupBy(p => p.ProductoId))
        {
            var p = Productos.FirstOrDefault(x => x.Id == grupo.Key && x.Activo) ?? throw new KeyNotFoundException("El producto no está en el catálogo.");
            if (Disponible(sucursal, p.Id) < grupo.Sum(x => x.Cantidad))
                throw new InvalidOperationException($"No hay existencias suficientes de {p.Nombre}.");
        }
        foreach (var pedido in productos)
        {
            var p = Productos.First(x => x.Id == pedido.ProductoId);
            if (pedido.Cantidad <= 0 || pedido.Cantidad > 1_000_000 || decimal.Round(pedido.Cantidad, 4) != pedido.Cantidad)
                throw new InvalidOperationException("Indica una cantidad mayor que cero, con hasta cuatro decimales.");
            if (pedido.NumeroComensal is { } comensal && (comensal < 1 || comensal > c.Cuenta.Cubiertos))
                throw new InvalidOperationException("Selecciona un comensal válido de esta cuenta.");
            var mods = Opciones(p, pedido.Modificadores ?? []);
            c.Cuenta.Lineas.Add(new ComandaLineaDto(Guid.NewGuid(), p.Id, p.Nombre, pedido.Cantidad, p.Precio + mods.Sum(m => m.PrecioAdicional), 0,
                pedido.Nota?.Trim() ?? "", "PENDIENTE", DateTime.UtcNow, p.TasaIva, ZonaDe(sucursal, p.Id), Unidad(p))
            { NumeroComensal = pedido.NumeroComensal, Modificadores = mods, AreaServicioId = area });
        }
        Calcular(c);
    }

    /// <summary>The chosen options, checked against the product's active groups and their limits.</summary>
    List<ComandaModificadorDto> Opciones(Producto p, List<ComandaModificadorRequest> elegidas)
    {
        var grupos = Modificadores.Where(g => g.ProductoId == p.Id && g.Activo).ToList();
        var opciones = grupos.SelectMany(g => g.Opciones.Where(o => o.Activa)).ToList();
        if (elegidas.Any(e => e.Cantidad <= 0 || e.Cantidad > 1000 || opciones.All(o => o.Id != e.OpcionId)))
            throw new InvalidOperationException($"Una opción seleccionada no pertenece a {p.Nombre}.");
        foreach (var g in grupos)
        {
            var cantidad = elegidas.Where(e => g.Opciones.Any(o => o.Id == e.OpcionId)).Sum(e => e.Cantidad);
            var minimo = g.Obligatorio ? Math.Max(1, g.Minimo) : g.Minimo;
            if (cantidad < minimo || g.Maximo > 0 && cantidad > g.Maximo)
                throw new InvalidOperationException($"Selecciona entre {minimo} y {g.Maximo} opciones en '{g.Nombre}'.");
        }
        return elegidas.Select(e =>
        {
            var o = opciones.First(x => x.Id == e.OpcionId);
            return new ComandaModificadorDto(o.Id, o.Nombre, e.Cantidad, o.PrecioAdicional);
        }).ToList();
    }

    /// <summary>
    /// Works out the amounts: lines of one product and price form a group whose base is rounded to
    /// cents and whose tax is rounded on that base; the group's amount with tax is spread over its
    /// lines by quantity, the last line taking the remainder, so the lines add up to the total.
    /// </summary>
    public static void Calcular(ComandaDatos c)
    {
        var lineas = c.Cuenta.Lineas;
        foreach (var g in lineas.GroupBy(l => (l.ProductoId, l.PrecioUnitario)).ToList())
        {
            var lista = g.ToList();
            var baseGrupo = Math.Round(lista.Sum(l => l.Cantidad * l.PrecioUnitario), 2);
            var totalGrupo = baseGrupo + Math.Round(baseGrupo * lista[0].TasaIva, 2);
            var cantidad = lista.Sum(l => l.Cantidad);
            var asignado = 0m;
            for (var i = 0; i < lista.Count; i++)
            {
                var parte = i == lista.Count - 1 ? totalGrupo - asignado : Math.Round(totalGrupo * lista[i].Cantidad / cantidad, 2);
                asignado += parte;
                lineas[lineas.IndexOf(lista[i])] = lista[i] with { Importe = parte };
            }
        }
        c.Cuenta = c.Cuenta with { Total = lineas.Sum(l => l.Importe) };
    }

    /// <summary>
    /// Sends the pending lines that have a kitchen zone: with tracking they go into preparation and
    /// the account is in the kitchen, without it they are only marked sent.
    /// </summary>
    public void EnviarACocina(ComandaDatos c)
    {
        if (!Abierta(c.Cuenta)) throw new InvalidOperationException("La cuenta ya está cerrada.");
        var seguimiento = Seguimiento(c.Cuenta.SucursalId).Habilitado;
        var lineas = c.Cuenta.Lineas.Select(l => l.Estado == "PENDIENTE" && l.ZonaCocinaId is not null
            ? l with { Estado = seguimiento ? "EN_PREPARACION" : "ENVIADO" } : l).ToList();
        c.Cuenta = c.Cuenta with { Lineas = lineas, Estado = seguimiento && lineas.Any(l => l.Estado == "EN_PREPARACION") ? "EN_COCINA" : "ABIERTA" };
    }

    /// <summary>
    /// Charges an account: its lines become a sale whose ticket is worked out as the till's own copy
    /// works it out (CalculoLocal), the branch's stock goes down, the account closes and its table is
    /// free again. A sale made on a till (local) was charged while its register was open there.
    /// </summary>
    public Ticket Vender(ComandaDatos c, VentaLocal venta, Guid cajaId, UsuarioDatos cajero, bool local = false)
    {
        if (VentasRestaurante.FirstOrDefault(v => v.Ticket.VentaId == venta.Id) is { } previa) return previa.Ticket;
        var sucursal = Sucursales.First(s => s.Id == c.Cuenta.SucursalId);
        var caja = Cajas.FirstOrDefault(x => x.Id == cajaId && x.SucursalId == sucursal.Id && x.Activa)
            ?? throw new KeyNotFoundException("La caja no existe en esta sucursal.");
        if (!local && caja.Estatus != "ABIERTA") throw new InvalidOperationException($"{caja.Nombre} está cerrada. Abre un turno antes de cobrar.");
        var catalogo = new PosSnapshot
        {
            Id = venta.SnapshotId, SucursalId = sucursal.Id,
            Productos = Productos.Select(p => new ProductoLocal { Id = p.Id, Nombre = p.Nombre, Precio = p.Precio, TasaIva = p.TasaIva, UnidadMedida = Unidad(p) }).ToList()
        };
        // The till allows at most one payment per form; a charge per diner sums each form.
        var pagos = venta.Pagos.GroupBy(p => p.Forma).Select(g => new PagoLocal { Forma = g.Key, Monto = g.Sum(p => p.Monto), MontoRecibido = g.Sum(p => p.MontoRecibido) }).ToList();
        var calculo = new VentaLocal { Id = venta.Id, SnapshotId = venta.SnapshotId, Fecha = venta.Fecha, Items = venta.Items, Pagos = pagos, Propina = venta.Propina, ComandaId = c.Cuenta.Id };
        var (subtotal, descuento, impuesto, total) = CalculoLocal.Calcular(catalogo, calculo);
        var almacen = AlmacenDe(sucursal.Id).Id;
        var lineas = CalculoLocal.UnirRenglonesRepetidos(catalogo, calculo).Select(i =>
        {
            var p = catalogo.Productos.First(x => x.Id == i.ProductoId);
            var precio = i.PrecioUnitario ?? p.Precio;
            var neto = Math.Max(0m, Math.Round(i.Cantidad * precio, 2) - i.Descuento);
            var iva = Math.Round(neto * p.TasaIva, 2);
            if (Existencias.FirstOrDefault(e => e.AlmacenId == almacen && e.ProductoId == p.Id) is { } existencia) existencia.Cantidad -= i.Cantidad;
            return (Linea: new TicketLinea
            {
                Producto = p.Nombre, UnidadMedida = p.UnidadMedida, Cantidad = i.Cantidad, Precio = precio, Descuento = i.Descuento, Importe = neto + iva,
                Promocion = i.Cortesia ? "Cortesía" : i.Descuento > 0 ? "Descuento de cuenta" : null,
                IvaCortesia = i.Cortesia && i.Descuento > 0 ? Math.Round((neto + i.Descuento) * p.TasaIva, 2) - iva : null
            }, p.TasaIva, Iva: iva);
        }).ToList();
        var ticket = new Ticket
        {
            VentaId = venta.Id, Folio = $"{sucursal.Clave}-{VentasRestaurante.Count(v => v.SucursalId == sucursal.Id) + 1:000000}",
            Empresa = Empresa.Nombre, RfcEmpresa = Empresa.Rfc, ModoPrueba = Empresa.ModoPrueba, Sucursal = sucursal.Nombre,
            DireccionSucursal = sucursal.Direccion, MensajeTicket = sucursal.MensajeTicket, Fecha = venta.Fecha, Cajero = cajero.Nombre,
            Cliente = c.Cuenta.MesaId is null ? c.Cuenta.Nota : c.Cuenta.Mesa,
            Lineas = lineas.Select(l => l.Linea).ToList(),
            ImpuestosPorTasa = lineas.GroupBy(l => l.TasaIva).OrderBy(g => g.Key).Select(g => new TicketImpuesto { TasaIva = g.Key, Importe = g.Sum(l => l.Iva) }).ToList(),
            Subtotal = subtotal, Descuento = descuento, Impuestos = impuesto, Total = total, Propina = venta.Propina,
            FormaPago = pagos.Count > 1 ? "MIXTO" : pagos.FirstOrDefault()?.Forma ?? "EFECTIVO",
            PagoRecibido = pagos.Sum(p => p.MontoRecibido),
            Cambio = Math.Round(pagos.Where(p => p.Forma == "EFECTIVO").Sum(p => p.MontoRecibido - p.Monto), 2, MidpointRounding.AwayFromZero),
            Pagos = pagos.Select(p => new TicketPago { Forma = p.Forma, Monto = p.Monto }).ToList()
        };
        VentasRestaurante.Add(new VentaRestauranteDatos { Ticket = ticket, ComandaId = c.Cuenta.Id, CajaId = caja.Id, SucursalId = sucursal.Id });
        c.Cuenta = c.Cuenta with { Estado = "CERRADA", EstadoCuenta = "CERRADA", EstadoPago = "PAGADO", EstadoOcupacion = "NO_APLICA" };
        return ticket;
    }

    /// <summary>
    /// The sale of an online charge, built as the till builds it: the account discount is a budget
    /// with tax spent line by line, a full courtesy takes every line, and a product courtesy takes
    /// its units at the unit price. The payments must cover the total less adjustments plus the tip.
    /// </summary>
    public VentaLocal VentaDeCobro(ComandaDatos c, CobrarComandaRequest r)
    {
        if (!Abierta(c.Cuenta) || c.Cuenta.Lineas.Count == 0) throw new InvalidOperationException("La cuenta no tiene productos o ya está cerrada.");
        if (r.HuellaCuentaEsperada is { } huella && huella != HuellaCuentaRestaurante.Calcular(c.Cuenta))
            throw new InvalidOperationException("La cuenta cambió. Actualiza la mesa y verifica los productos antes de cobrar.");
        var seguimiento = Seguimiento(c.Cuenta.SucursalId).Habilitado;
        if (c.Cuenta.Lineas.Any(l => l.ZonaCocinaId is not null && (seguimiento ? l.Estado is not ("LISTO" or "ENTREGADO") : l.Estado == "PENDIENTE")))
            throw new InvalidOperationException(seguimiento ? "Confirma la preparación antes de cobrar." : "Envía los pendientes a cocina antes de cobrar.");
        var restante = r.CortesiaCuenta ? decimal.MaxValue : Math.Max(0, r.DescuentoCuenta);
        var cortesias = (c.Cuenta.Cortesias ?? []).GroupBy(x => x.LineaId).ToDictionary(g => g.Key, g => g.Sum(x => x.Cantidad));
        var items = c.Cuenta.Lineas.Select(l =>
        {
            var completa = Math.Round(l.Cantidad * l.PrecioUnitario, 2);
            var cortesia = Math.Min(l.Cantidad, cortesias.GetValueOrDefault(l.Id));
            var desc = r.CortesiaCuenta ? completa : Math.Round(Math.Min(l.Importe, restante) / (1 + l.TasaIva), 2);
            if (!r.CortesiaCuenta) restante = Math.Max(0, restante - Math.Round(desc * (1 + l.TasaIva), 2));
            if (cortesia > 0) desc = Math.Round(Math.Min(completa, cortesia * l.PrecioUnitario), 2);
            return new LineaLocal { ProductoId = l.ProductoId, Cantidad = l.Cantidad, PrecioUnitario = l.PrecioUnitario, Descuento = desc, Cortesia = r.CortesiaCuenta || cortesia > 0, MotivoAjuste = r.MotivoAjuste };
        }).ToList();
        var pagos = r.Pagos.Select(p => new PagoLocal { Forma = (p.Forma ?? "").ToUpperInvariant(), Monto = p.Monto, MontoRecibido = p.MontoRecibido > 0 ? p.MontoRecibido : p.Monto, NumeroComensal = p.NumeroComensal }).ToList();
        return new VentaLocal { Id = c.Cuenta.Id, ComandaId = c.Cuenta.Id, SnapshotId = Guid.NewGuid(), Fecha = DateTime.UtcNow, Items = items, Pagos = pagos, Propina = Math.Round(Math.Max(0, r.Propina), 2), Forma = pagos.Count == 1 ? pagos[0].Forma : "MIXTO" };
    }
}

/// <summary>An account as the server holds it, with what its operations remember.</summary>
public sealed class ComandaDatos
{
    public ComandaDto Cuenta { get; set; } = null!;
    /// <summary>A diner's order from the table's QR code, waiting to be opened into the table's account.</summary>
    public bool PedidoQr { get; set; }
    /// <summary>Idempotency key of a mobile order → fingerprint of its products.</summary>
    public Dictionary<string, string> PedidosMoviles { get; set; } = [];
    /// <summary>Operation id of an ad-hoc product → its request, so a repeat adds nothing.</summary>
    public Dictionary<Guid, NuevoProductoComandaRequest> ProductosNuevos { get; set; } = [];
    /// <summary>Cancelled line → reason.</summary>
    public Dictionary<Guid, string> Cancelaciones { get; set; } = [];
    public string? MotivoCancelacion { get; set; }
    /// <summary>Products whose courtesy lines stay apart from their other lines.</summary>
    public HashSet<Guid> CortesiasDesagrupadas { get; set; } = [];
}

public sealed class VentaRestauranteDatos
{
    public Ticket Ticket { get; set; } = null!;
    public Guid ComandaId { get; set; }
    public Guid CajaId { get; set; }
    public Guid SucursalId { get; set; }
}
