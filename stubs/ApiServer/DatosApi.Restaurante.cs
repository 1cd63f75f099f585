// Stand-in for the API server's data: the restaurant's accounts (comandas) with their lines and the
// kitchen state of each line, the branch's restaurant settings, product modifiers and table QR codes.
// Totals, promotions, taxes and rounding follow the rules the client itself applies to an account (its
// local copy, LocalAccess.RestauranteLocal); a charged account becomes a point-of-sale sale.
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
    /// <summary>Table → the token its QR code carries.</summary>
    public Dictionary<Guid, string> QrMesas { get; set; } = [];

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
            if (Pausado(sucursal, p.Id)) throw new InvalidOperationException($"{p.Nombre} está pausado en esta sucursal.");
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
    /// cents, less the group's share of the promotions in force (a group with a courtesy takes none),
    /// plus tax rounded on what remains; the group's amount is spread over its lines by quantity, the
    /// last line taking the remainder, so the lines add up to the total.
    /// </summary>
    public void Calcular(ComandaDatos c)
    {
        var lineas = c.Cuenta.Lineas;
        var grupos = lineas.GroupBy(l => (l.ProductoId, l.PrecioUnitario)).Select(g => g.ToList()).ToList();
        var cortesias = (c.Cuenta.Cortesias ?? []).Where(x => x.Cantidad > 0).Select(x => x.LineaId).ToHashSet();
        var conCortesia = grupos.Select(g => g.Any(l => cortesias.Contains(l.Id))).ToList();
        var bases = grupos.Select(g => Math.Round(g.Sum(l => l.Cantidad * l.PrecioUnitario), 2)).ToList();
        var promociones = CalculoLocal.CalcularDescuentos(new PosSnapshot { SucursalId = c.Cuenta.SucursalId, Promociones = Promociones.Where(p => p.Activa).ToList() },
            grupos.Where((_, i) => !conCortesia[i]).Select(g => new LineaCalculoPromo(g[0].ProductoId, g.Sum(l => l.Cantidad), g[0].PrecioUnitario, g[0].TasaIva)).ToList(), DateTime.UtcNow);
        var reparto = CalculadoraPromociones.Repartir(grupos.Select((g, i) => (g[0].ProductoId, conCortesia[i] ? 0m : bases[i])).ToList(), promociones);
        for (var i = 0; i < grupos.Count; i++)
        {
            var neto = bases[i] - Math.Min(bases[i], reparto[i]);
            var totalGrupo = neto + Math.Round(neto * grupos[i][0].TasaIva, 2);
            var cantidad = grupos[i].Sum(l => l.Cantidad);
            var asignado = 0m;
            for (var j = 0; j < grupos[i].Count; j++)
            {
                var l = grupos[i][j];
                var parte = j == grupos[i].Count - 1 ? totalGrupo - asignado : Math.Round(totalGrupo * l.Cantidad / cantidad, 2);
                asignado += parte;
                lineas[lineas.IndexOf(l)] = l with { Importe = parte, PromocionAplicada = reparto[i] > 0 ? promociones.GetValueOrDefault(l.ProductoId)?.Nombre : null };
            }
        }
        c.Cuenta = c.Cuenta with { Total = lineas.Sum(l => l.Importe), DescuentoPromocional = reparto.Sum() };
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
    /// Charges an account: its lines become a sale of the point of sale on the snapshot given (its
    /// ticket worked out as the till works it out, the stock of the branch lowered), the account
    /// closes and its table is free again. An account charged before answers its ticket again.
    /// </summary>
    public Ticket Vender(ComandaDatos c, PosSnapshot s, VentaLocal venta)
    {
        var ticket = VentasPos.FirstOrDefault(v => v.Id == venta.Id)?.Ticket ?? RegistrarVentaPos(s, venta);
        c.Cuenta = c.Cuenta with { Estado = "CERRADA", EstadoCuenta = "CERRADA", EstadoPago = "PAGADO", EstadoOcupacion = "NO_APLICA" };
        return ticket;
    }

    /// <summary>
    /// The sale of an online charge, built as the till builds it: the account discount is a budget
    /// with tax spent line by line, a full courtesy takes every line, and a product courtesy takes
    /// its units at the unit price. The payments must cover the total less adjustments plus the tip;
    /// the till takes at most one payment per form, so a charge per diner sums each form.
    /// </summary>
    public VentaLocal VentaDeCobro(ComandaDatos c, CobrarComandaRequest r, Guid snapshotId)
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
            if (!r.CortesiaCuenta && cortesia <= 0) restante = Math.Max(0, restante - Math.Round(desc * (1 + l.TasaIva), 2));
            if (cortesia > 0) desc = Math.Round(Math.Min(completa, cortesia * l.PrecioUnitario), 2);
            return new LineaLocal { ProductoId = l.ProductoId, Cantidad = l.Cantidad, PrecioUnitario = l.PrecioUnitario, Descuento = desc, Cortesia = r.CortesiaCuenta || cortesia > 0, MotivoAjuste = r.MotivoAjuste };
        }).ToList();
        var pagos = r.Pagos.GroupBy(p => (p.Forma ?? "").ToUpperInvariant())
            .Select(g => new PagoLocal { Forma = g.Key, Monto = g.Sum(p => p.Monto), MontoRecibido = g.Sum(p => p.MontoRecibido > 0 ? p.MontoRecibido : p.Monto) }).ToList();
        return new VentaLocal { Id = c.Cuenta.Id, ComandaId = c.Cuenta.Id, SnapshotId = snapshotId, Fecha = DateTime.UtcNow, Items = items, Pagos = pagos, Propina = Math.Round(Math.Max(0, r.Propina), 2), Forma = pagos.Count == 1 ? pagos[0].Forma : "MIXTO" };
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
