// Stand-in for the API server's data: what the point of sale adds — the till snapshots it issued,
// the sales the tills uploaded (each lowers the stock of its warehouse), the company's promotions
// and credit setting, and the tickets sent by e-mail (kept here instead of being mailed).
using SelneVik.Contracts;
using SelneVik.Contracts.Offline;
using SelneVik.Shared.Dto;

namespace SelneVik.ApiServer;

public sealed partial class DatosApi
{
    public List<PromocionDto> Promociones { get; set; } = [];
    public ConfiguracionCreditoInfo ConfiguracionCredito { get; set; } = new();
    public List<VentaPosDatos> VentasPos { get; } = [];
    public List<(string Email, Ticket Ticket)> CorreosTicket { get; } = [];

    /// <summary>Every snapshot issued, by id: an uploaded sale is priced against the one it was made on.</summary>
    readonly Dictionary<Guid, PosSnapshot> snapshotsPos = [];

    // The register's shift takes its part of a snapshot and of an uploaded sale (the cash register's
    // data, DatosApi.Caja.cs).
    partial void PrepararCajaSnapshot(PosSnapshot snapshot);
    partial void RegistrarVentaCaja(Guid cajaId, Ticket ticket);

    /// <summary>
    /// The till's copy of the catalogue, stock of the branch's warehouse, promotions and ticket
    /// details for a register, valid for local sales until the licence ends.
    /// </summary>
    public PosSnapshot PrepararPos(CajaInfo caja, UsuarioDatos usuario)
    {
        var sucursal = Sucursales.First(s => s.Id == caja.SucursalId);
        var almacen = Almacenes.Where(a => a.SucursalId == sucursal.Id && a.Activo).OrderByDescending(a => a.EsPredeterminado).First();
        var snapshot = new PosSnapshot
        {
            EmpresaId = Empresa.Id, UsuarioId = usuario.Id, Empresa = Empresa.Nombre, Rfc = Empresa.Rfc, ModoPrueba = Empresa.ModoPrueba,
            CajaId = caja.Id, Caja = caja.Nombre, SucursalId = sucursal.Id, Sucursal = sucursal.Nombre, AlmacenId = almacen.Id,
            Cajero = usuario.Nombre, DireccionSucursal = sucursal.Direccion, MensajeTicket = sucursal.MensajeTicket,
            Desde = DateTime.UtcNow, Hasta = PagadaHasta!.Value,
            AjustesSinAprobacion = AjustesLibres, CortesiasRequierenConexion = PoliticaCortesias.Activa,
            Promociones = Promociones.Where(p => p.Activa && (p.SucursalId == null || p.SucursalId == sucursal.Id)).ToList(),
            Productos = Productos.Where(p => p.Activo && p.VentaAlPublico).Select(p => new ProductoLocal
            {
                Id = p.Id, Nombre = p.Nombre, CodigoInterno = p.CodigoInterno, ImagenUrl = p.ImagenUrl, ColorCategoria = p.ColorCategoria,
                UnidadMedida = Unidades.FirstOrDefault(u => u.Id == p.UnidadMedidaId)?.Nombre ?? "Sin unidad",
                CodigosBarras = CodigosBarras.Where(c => c.Value == p.Id).Select(c => c.Key).ToList(),
                Precio = p.Precio, TasaIva = p.TasaIva, Pesable = p.Pesable, FavoritoPos = p.FavoritoPos, ManejaSeries = p.ManejaSeries,
                Existencia = Existencias.Where(e => e.AlmacenId == almacen.Id && e.ProductoId == p.Id).Sum(e => e.Cantidad), CostoUnitario = p.Costo
            }).ToList()
        };
        PrepararCajaSnapshot(snapshot);
        snapshotsPos[snapshot.Id] = snapshot;
        return snapshot;
    }

    public PosSnapshot? SnapshotPos(Guid id) => snapshotsPos.GetValueOrDefault(id);

    /// <summary>
    /// Stores a sale a till made on its snapshot, with its central folio, and takes what it sold (or
    /// its recipes' ingredients) out of the snapshot's warehouse. The totals are worked out again
    /// from the snapshot; a sale that does not add up throws InvalidOperationException.
    /// </summary>
    public Ticket RegistrarVentaPos(PosSnapshot s, VentaLocal venta)
    {
        var (subtotal, descuento, impuesto, total) = CalculoLocal.Calcular(s, venta);
        var items = CalculoLocal.UnirRenglonesRepetidos(s, venta);
        ProductoLocal Producto(LineaLocal i) => s.Productos.First(p => p.Id == i.ProductoId);
        var promociones = CalculoLocal.CalcularDescuentos(s, items.Where(i => !i.Cortesia)
            .Select(i => new LineaCalculoPromo(i.ProductoId, i.Cantidad, i.PrecioUnitario ?? Producto(i).Precio, Producto(i).TasaIva)).ToList(), venta.Fecha);
        var cuotas = CalculoLocal.RepartirPromociones(s, items, promociones);
        var lineas = items.Select((i, n) =>
        {
            var (precio, tasa) = (i.PrecioUnitario ?? Producto(i).Precio, Producto(i).TasaIva);
            var neto = Math.Max(0m, Math.Round(i.Cantidad * precio, 2) - cuotas[n] - i.Descuento);
            var iva = Math.Round(neto * tasa, 2);
            return (Tasa: tasa, Iva: iva, Linea: new TicketLinea
            {
                Producto = Producto(i).Nombre, UnidadMedida = Producto(i).UnidadMedida, Cantidad = i.Cantidad, Precio = precio,
                Descuento = cuotas[n] + i.Descuento, Importe = neto + iva,
                Promocion = cuotas[n] > 0 ? promociones.GetValueOrDefault(i.ProductoId)?.Nombre : i.Descuento > 0 ? "Descuento de cuenta" : null,
                IvaCortesia = i.Cortesia ? Math.Round(i.Descuento * tasa, 2) : null
            });
        }).ToList();
        var pagos = venta.Pagos.Count > 0 ? venta.Pagos : [new PagoLocal { Forma = venta.Forma, Monto = total, MontoRecibido = venta.Recibido }];
        var caja = Cajas.First(c => c.Id == s.CajaId);
        var cliente = pagos is [{ Forma: "CREDITO" }] ? ClienteCredito(venta.ClienteId, total) : null;
        var ticket = new Ticket
        {
            VentaId = venta.Id, Folio = FolioPos(caja), Fecha = venta.Fecha, Cliente = cliente?.Nombre,
            Empresa = s.Empresa, RfcEmpresa = s.Rfc, Sucursal = s.Sucursal, DireccionSucursal = s.DireccionSucursal, Cajero = s.Cajero,
            MensajeTicket = s.MensajeTicket, ModoPrueba = s.ModoPrueba, Lineas = lineas.Select(x => x.Linea).ToList(), Propina = venta.Propina,
            Subtotal = subtotal, Descuento = descuento, Impuestos = impuesto, Total = total,
            ImpuestosPorTasa = lineas.GroupBy(x => x.Tasa).OrderBy(g => g.Key).Select(g => new TicketImpuesto { TasaIva = g.Key, Importe = g.Sum(x => x.Iva) }).ToList(),
            FormaPago = pagos.Count > 1 ? "MIXTO" : pagos[0].Forma, PagoRecibido = pagos.Sum(p => p.MontoRecibido),
            Cambio = pagos.Where(p => p.Forma == "EFECTIVO").Sum(p => p.MontoRecibido - p.Monto),
            Pagos = pagos.Select(p => new TicketPago { Forma = p.Forma, Monto = p.Monto }).ToList()
        };
        if (cliente != null) cliente.CreditoDisponible -= total;
        GuardarVentaPos(new VentaPosDatos { Id = venta.Id, CajaId = caja.Id, SucursalId = s.SucursalId, AlmacenId = s.AlmacenId, UsuarioId = s.UsuarioId, ClienteId = cliente?.Id, Venta = venta, Ticket = ticket },
            InventarioLocal.Requeridos(s, items.Select(i => (i.ProductoId, i.Cantidad))));
        return ticket;
    }

    /// <summary>The next central folio of a register: its key and the count of its sales.</summary>
    string FolioPos(CajaInfo caja) => $"{caja.Clave ?? "V"}-{VentasPos.Count(v => v.CajaId == caja.Id) + 1:D6}";

    /// <summary>Takes what a sale used out of its warehouse, keeps the sale and hands it to the register's shift.</summary>
    void GuardarVentaPos(VentaPosDatos venta, Dictionary<Guid, decimal> salidas)
    {
        venta.Salidas = salidas;
        MoverExistencias(venta, -1);
        VentasPos.Add(venta);
        RegistrarVentaCaja(venta.CajaId, venta.Ticket);
    }

    /// <summary>Lowers (-1) or raises (+1) the sale's warehouse stock by what the sale used.</summary>
    void MoverExistencias(VentaPosDatos venta, int signo)
    {
        foreach (var (productoId, cantidad) in venta.Salidas)
        {
            var existencia = Existencias.FirstOrDefault(e => e.AlmacenId == venta.AlmacenId && e.ProductoId == productoId);
            if (existencia == null) Existencias.Add(existencia = new ExistenciaDatos { AlmacenId = venta.AlmacenId, ProductoId = productoId });
            existencia.Cantidad += signo * cantidad;
        }
    }
}

public sealed class VentaPosDatos
{
    public Guid Id { get; set; }
    public Guid CajaId { get; set; }
    public Guid SucursalId { get; set; }
    public Guid AlmacenId { get; set; }
    public Guid UsuarioId { get; set; }
    public Guid? ClienteId { get; set; }
    /// <summary>The pick-up order the sale charged, if any.</summary>
    public Guid? PedidoId { get; set; }
    public VentaLocal Venta { get; set; } = new();
    public Ticket Ticket { get; set; } = new();
    /// <summary>Product → quantity the sale took out of its warehouse (ingredients for recipes).</summary>
    public Dictionary<Guid, decimal> Salidas { get; set; } = [];
    public string? MotivoCancelacion { get; set; }
    public bool Cancelada => MotivoCancelacion != null;
}
