// Stand-in for the API server's data: Mercado Pago. A plain stand-in of the payment provider lives
// here too: the seller account it connects, its terminals and the orders it creates on them. An
// order on a terminal stays pending; only a test's own call pays it.
using System.Security.Cryptography;
using SelneVik.Contracts;
using SelneVik.Shared.Dto;

namespace SelneVik.ApiServer;

public sealed partial class DatosApi
{
    public MercadoPagoEmpresaConfig MercadoPago { get; set; } = new();
    /// <summary>The seller account connected on the provider's authorisation page; none in the seed.</summary>
    public string? VendedorMercadoPago { get; set; }
    /// <summary>The terminals of the provider's account.</summary>
    public List<PointTerminalInfo> TerminalesPoint { get; set; } = [];
    public List<PointAssignment> AsignacionesPoint { get; set; } = [];
    public List<VentaPointDatos> VentasPoint { get; } = [];
    public List<IntentoPointDatos> IntentosPoint { get; } = [];
    /// <summary>Authorisation links handed out and not yet followed.</summary>
    public HashSet<string> AutorizacionesPoint { get; } = [];

    /// <summary>Test only: the customer pays the attempt's order on the terminal.</summary>
    public void PagarIntentoPoint(Guid intentoId)
    {
        lock (this)
        {
            var intento = IntentosPoint.First(i => i.Id == intentoId);
            intento.EstadoProveedor = "APROBADO";
            intento.Transaccion = RandomNumberGenerator.GetInt32(100_000_000, int.MaxValue).ToString();
        }
    }

    /// <summary>Test only: the provider's reply to the charge never arrived, so the order's number is unknown here.</summary>
    public void PerderRespuestaPoint(Guid intentoId)
    {
        lock (this)
        {
            var intento = IntentosPoint.First(i => i.Id == intentoId);
            intento.OrderId = null;
            intento.Estado = "DESCONOCIDO";
        }
    }

    /// <summary>
    /// A sale that waits for the terminal: priced from the catalogue, what it sold taken out of the
    /// register's branch warehouse, the payments already made (cash, card) subtracted from its balance.
    /// </summary>
    public VentaPointDatos RegistrarVentaPoint(CobrarVentaRequest r, CajaInfo caja, UsuarioDatos usuario)
    {
        var sucursal = Sucursales.First(s => s.Id == caja.SucursalId);
        var almacen = Almacenes.Where(a => a.SucursalId == sucursal.Id && a.Activo).OrderByDescending(a => a.EsPredeterminado).First();
        var lineas = r.Items.Select(i =>
        {
            var p = Productos.First(x => x.Id == i.ProductoId);
            var bruto = Math.Round(i.Cantidad * p.Precio, 2);
            var neto = Math.Max(0m, bruto - i.Descuento);
            var iva = Math.Round(neto * p.TasaIva, 2);
            return (p, i, Bruto: bruto, Iva: iva, Linea: new TicketLinea
            {
                Producto = p.Nombre, UnidadMedida = Unidades.FirstOrDefault(u => u.Id == p.UnidadMedidaId)?.Nombre ?? "Sin unidad",
                Cantidad = i.Cantidad, Precio = p.Precio, Descuento = i.Descuento, Importe = neto + iva
            });
        }).ToList();
        var ticket = new Ticket
        {
            VentaId = Guid.NewGuid(), Folio = $"{caja.Clave ?? "V"}-P{VentasPoint.Count(v => v.CajaId == caja.Id) + 1:D6}", Fecha = DateTime.UtcNow,
            Empresa = Empresa.Nombre, RfcEmpresa = Empresa.Rfc, Sucursal = sucursal.Nombre, DireccionSucursal = sucursal.Direccion,
            Cajero = usuario.Nombre, MensajeTicket = sucursal.MensajeTicket, ModoPrueba = Empresa.ModoPrueba, Lineas = lineas.Select(x => x.Linea).ToList(),
            Subtotal = lineas.Sum(x => x.Bruto), Descuento = lineas.Sum(x => x.i.Descuento), Impuestos = lineas.Sum(x => x.Iva),
            ImpuestosPorTasa = lineas.GroupBy(x => x.p.TasaIva).OrderBy(g => g.Key).Select(g => new TicketImpuesto { TasaIva = g.Key, Importe = g.Sum(x => x.Iva) }).ToList(),
            Pagos = r.Pagos.Select(p => new TicketPago { Forma = p.Forma, Monto = p.Monto }).ToList(), PagoRecibido = r.Pagos.Sum(p => p.MontoRecibido)
        };
        ticket.Total = lineas.Sum(x => x.Linea.Importe);
        foreach (var (p, i, _, _, _) in lineas)
        {
            var existencia = Existencias.FirstOrDefault(e => e.AlmacenId == almacen.Id && e.ProductoId == p.Id);
            if (existencia == null) Existencias.Add(existencia = new ExistenciaDatos { AlmacenId = almacen.Id, ProductoId = p.Id });
            existencia.Cantidad -= i.Cantidad;
        }
        var venta = new VentaPointDatos { CajaId = caja.Id, AlmacenId = almacen.Id, Items = r.Items, Ticket = ticket, Saldo = ticket.Total - r.Pagos.Sum(p => p.Monto) };
        VentasPoint.Add(venta);
        return venta;
    }

    /// <summary>A sale discarded without payment gives back what it took from the warehouse.</summary>
    public void DescartarVentaPoint(VentaPointDatos venta)
    {
        venta.Estatus = "CANCELADA";
        foreach (var i in venta.Items)
            Existencias.First(e => e.AlmacenId == venta.AlmacenId && e.ProductoId == i.ProductoId).Cantidad += i.Cantidad;
    }

    /// <summary>
    /// Reads what the provider says of the attempt's order, when its number is known; an approved
    /// order pays the sale once.
    /// </summary>
    public void ConsultarIntentoPoint(IntentoPointDatos intento)
    {
        if (intento.OrderId == null || intento.Estado == intento.EstadoProveedor) return;
        intento.Estado = intento.EstadoProveedor;
        if (intento.Estado != "APROBADO") return;
        var venta = VentasPoint.First(v => v.Id == intento.VentaId);
        venta.Saldo -= intento.Importe;
        venta.Ticket.Pagos.Add(new TicketPago { Forma = "POINT", Monto = intento.Importe });
        venta.Ticket.PagoRecibido += intento.Importe;
        venta.Ticket.FormaPago = venta.Ticket.Pagos.Count > 1 ? "MIXTO" : "POINT";
        if (venta.Saldo <= 0) venta.Estatus = "COMPLETA";
    }
}

public sealed class VentaPointDatos
{
    public Guid Id => Ticket.VentaId;
    public Guid CajaId { get; set; }
    public Guid AlmacenId { get; set; }
    public List<CarritoItem> Items { get; set; } = [];
    public Ticket Ticket { get; set; } = new();
    public decimal Saldo { get; set; }
    /// <summary>ACTIVA while it waits for payment, COMPLETA once paid, CANCELADA when discarded.</summary>
    public string Estatus { get; set; } = "ACTIVA";

    public PointSaleInfo Info() => new(Id, Ticket.Folio, Ticket.Total, Saldo, Estatus);
}

/// <summary>A charge sent to a terminal: the provider's order and what the server knows of it.</summary>
public sealed class IntentoPointDatos
{
    public Guid Id { get; } = Guid.NewGuid();
    public Guid VentaId { get; set; }
    public Guid OperacionId { get; set; }
    public DateTime Creado { get; } = DateTime.UtcNow;
    public decimal Importe { get; set; }
    public string TerminalId { get; set; } = "";
    public string Referencia { get; set; } = "";
    /// <summary>The order the provider created; OrderId is the number the server got back (null when the reply was lost).</summary>
    public string OrdenProveedor { get; } = "ORD" + Convert.ToHexString(RandomNumberGenerator.GetBytes(10));
    public string? OrderId { get; set; }
    public string Estado { get; set; } = "PENDIENTE";
    public string EstadoProveedor { get; set; } = "PENDIENTE";
    public string? Transaccion { get; set; }
    public bool CancelacionSolicitada { get; set; }

    public PointAttemptInfo Info() => new(Id, VentaId, Importe, TerminalId, Estado, null, null,
        Estado == "PENDIENTE" && !CancelacionSolicitada, CancelacionSolicitada, OrderId, Referencia, Estado == "APROBADO" ? Transaccion : null);
}
