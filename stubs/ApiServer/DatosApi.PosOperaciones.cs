// Stand-in for the API server's data: the point of sale's other operations — discount and courtesy
// authorisations (on the spot or requested for remote approval) with the company's approval and
// courtesy policies, sales charged online and cancelled, customers with a credit line, the QR
// pick-up orders waiting at a branch, and Mercado Pago checkouts of a sale (the payment stand-in
// never pays them, so they stay pending).
using SelneVik.Contracts;
using SelneVik.Contracts.Offline;
using SelneVik.Shared.Dto;

namespace SelneVik.ApiServer;

public sealed partial class DatosApi
{
    public PoliticaAprobacionesDto PoliticaAprobaciones { get; set; } = new("SUPERVISOR");
    public PoliticaCortesias PoliticaCortesias { get; set; } = new();
    public List<PedidoQrRecogerDto> PedidosRecoger { get; set; } = [];
    public List<AutorizacionAjusteDatos> AutorizacionesAjuste { get; } = [];
    public List<CheckoutVentaDatos> CheckoutsVenta { get; } = [];

    public bool AjustesLibres => PoliticaAprobaciones.Modo.Equals("LIBRE", StringComparison.OrdinalIgnoreCase);

    /// <summary>The till snapshot a register last received: online sales are priced on it.</summary>
    public PosSnapshot? SnapshotCaja(Guid cajaId) => snapshotsPos.Values.Where(s => s.CajaId == cajaId).MaxBy(s => s.Desde);

    /// <summary>
    /// This month's courtesy pool: a share of the net sales, less the courtesies charged and those
    /// authorised and not yet used.
    /// </summary>
    public SaldoCortesias SaldoCortesias()
    {
        var (p, ahora) = (PoliticaCortesias, DateTime.UtcNow);
        var ventas = VentasPos.Where(v => !v.Cancelada && v.Ticket.Fecha.Year == ahora.Year && v.Ticket.Fecha.Month == ahora.Month).ToList();
        var netas = ventas.Sum(v => v.Ticket.Subtotal - v.Ticket.Descuento);
        var aplicado = ventas.SelectMany(v => v.Venta.Items).Where(i => i.Cortesia).Sum(i => i.Descuento);
        var reservado = AutorizacionesAjuste.Where(a => a.CortesiaTotal && a.Vigente(ahora)).Sum(a => a.Importe);
        var presupuesto = Math.Round(netas * p.Porcentaje / 100m, 2);
        return new(p.Activa, ahora.ToString("yyyy-MM"), p.Porcentaje, netas, presupuesto, aplicado, reservado,
            presupuesto - aplicado - reservado, aplicado + reservado >= presupuesto * p.AlertaPorcentaje / 100m);
    }

    /// <summary>
    /// Records an adjustment of a sale on a register: approved on the spot by the register's shift
    /// code or a supervisor's credentials, or pending when <paramref name="supervisor"/> is null.
    /// The lines' discounts must add up to the amount, and a courtesy must fit the month's pool.
    /// </summary>
    public AutorizacionAjusteDatos NuevaAutorizacion(AutorizarAjusteVentaRequest r, UsuarioDatos usuario, string? supervisor)
    {
        if (r.Importe <= 0 || string.IsNullOrWhiteSpace(r.Motivo) || r.Items.Count == 0 || Math.Abs(r.Items.Sum(i => i.Descuento) - r.Importe) > 0.01m
            || r.Items.Any(i => i.Descuento < 0 || i.Descuento > Math.Round(i.Cantidad * i.PrecioUnitario, 2)))
            throw new InvalidOperationException("Captura el motivo y un ajuste que no exceda el importe de la cuenta.");
        if (r.CortesiaTotal && PoliticaCortesias.Activa && r.Importe > SaldoCortesias().Disponible)
            throw new InvalidOperationException("La cortesía excede el presupuesto de cortesías disponible este mes.");
        var solicitud = r as SolicitarAjusteVentaRequest;
        var autorizacion = new AutorizacionAjusteDatos
        {
            CajaId = r.CajaId, ReferenciaId = solicitud?.ReferenciaId, Origen = solicitud?.Origen ?? "POS", Importe = r.Importe,
            CortesiaTotal = r.CortesiaTotal, Motivo = r.Motivo.Trim(), SolicitanteId = usuario.Id, Supervisor = supervisor,
            Estado = supervisor == null ? "PENDIENTE" : "APROBADA", VenceEn = DateTime.UtcNow.AddMinutes(PoliticaAprobaciones.VigenciaMinutos)
        };
        AutorizacionesAjuste.Add(autorizacion);
        return autorizacion;
    }

    /// <summary>An approved authorisation of the register that no sale has used and that has not expired.</summary>
    public AutorizacionAjusteDatos? AutorizacionVigente(Guid? id, Guid cajaId) =>
        AutorizacionesAjuste.FirstOrDefault(a => a.Id == id && a.CajaId == cajaId && a.Estado == "APROBADA" && a.Vigente(DateTime.UtcNow));

    /// <summary>A sale request as the till's own sale on the snapshot: prices come from the snapshot.</summary>
    public static VentaLocal VentaDe(CobrarVentaRequest r, Guid id, PosSnapshot s) => new()
    {
        Id = id, SnapshotId = s.Id, Fecha = DateTime.UtcNow, ClienteId = r.ClienteId, TotalCreditoConfirmado = r.TotalCreditoConfirmado,
        FechaVencimientoCredito = r.FechaVencimientoCredito,
        Items = r.Items.Select(i => new LineaLocal { ProductoId = i.ProductoId, Cantidad = i.Cantidad, Descuento = i.Descuento, Cortesia = i.Cortesia, MotivoAjuste = i.MotivoAjuste }).ToList(),
        Pagos = r.Pagos.Select(p => new PagoLocal { Forma = p.Forma, Monto = p.Monto, MontoRecibido = p.MontoRecibido }).ToList()
    };

    /// <summary>
    /// Cancels a sale: what it took from its warehouse goes back, a credit sale frees the
    /// customer's credit, and the register's shift no longer counts it.
    /// </summary>
    public Ticket CancelarVentaPos(VentaPosDatos venta, string motivo)
    {
        venta.MotivoCancelacion = motivo;
        MoverExistencias(venta, +1);
        if (Contactos["clientes"].FirstOrDefault(c => c.Id == venta.ClienteId) is { } cliente)
            cliente.CreditoDisponible += venta.Ticket.Total;
        TurnoAbierto(venta.CajaId)?.Ventas.RemoveAll(v => v.VentaId == venta.Id);
        return venta.Ticket;
    }

    /// <summary>The customer of a credit sale, when the company sells on credit and the customer's credit covers the total.</summary>
    ContactoCompleto ClienteCredito(Guid? clienteId, decimal total)
    {
        if (!ConfiguracionCredito.ManejaCredito) throw new InvalidOperationException("La empresa no vende a crédito.");
        var cliente = Contactos["clientes"].FirstOrDefault(c => c.Id == clienteId && c.Activo)
            ?? throw new InvalidOperationException("Selecciona el cliente de la venta a crédito.");
        return cliente.CreditoDisponible >= total ? cliente
            : throw new InvalidOperationException($"El crédito disponible de {cliente.Nombre} no cubre la venta.");
    }

    /// <summary>
    /// Charges a confirmed pick-up order at a register of its branch, at the prices it was ordered
    /// with; its products leave the branch's warehouse and the order is delivered.
    /// </summary>
    public Ticket CobrarPedidoRecoger(PedidoQrRecogerDto pedido, CajaInfo caja, UsuarioDatos usuario, List<CobrarComandaPagoRequest> pagos)
    {
        if (pagos.Count is < 1 or > 3 || pagos.Any(p => p.Forma is not ("EFECTIVO" or "TARJETA" or "TRANSFERENCIA") || p.Monto <= 0
            || p.Forma == "EFECTIVO" && p.MontoRecibido < p.Monto) || Math.Abs(pagos.Sum(p => p.Monto) - pedido.Total) > 0.01m)
            throw new InvalidOperationException("Los pagos deben cubrir el total del pedido; el efectivo recibido, su importe.");
        var sucursal = Sucursales.First(s => s.Id == caja.SucursalId);
        var almacen = Almacenes.Where(a => a.SucursalId == sucursal.Id && a.Activo).OrderByDescending(a => a.EsPredeterminado).First();
        decimal Neto(PedidoQrRecogerLineaDto l) => Math.Round(l.Cantidad * l.PrecioUnitario, 2);
        var ticket = new Ticket
        {
            VentaId = Guid.NewGuid(), Folio = FolioPos(caja), Fecha = DateTime.UtcNow, Empresa = Empresa.Nombre, RfcEmpresa = Empresa.Rfc,
            Sucursal = sucursal.Nombre, DireccionSucursal = sucursal.Direccion, Cajero = usuario.Nombre, MensajeTicket = sucursal.MensajeTicket,
            ModoPrueba = Empresa.ModoPrueba, Cliente = pedido.NombreCliente, Subtotal = pedido.Productos.Sum(Neto),
            Impuestos = pedido.Total - pedido.Productos.Sum(Neto), Total = pedido.Total,
            Lineas = pedido.Productos.Select(l => new TicketLinea
            {
                Producto = l.Producto, Cantidad = l.Cantidad, Precio = l.PrecioUnitario, Importe = l.Importe,
                UnidadMedida = Unidades.FirstOrDefault(u => u.Id == Productos.FirstOrDefault(p => p.Id == l.ProductoId)?.UnidadMedidaId)?.Nombre ?? "Sin unidad"
            }).ToList(),
            ImpuestosPorTasa = pedido.Productos.GroupBy(l => l.TasaIva).OrderBy(g => g.Key)
                .Select(g => new TicketImpuesto { TasaIva = g.Key, Importe = g.Sum(l => l.Importe - Neto(l)) }).ToList(),
            FormaPago = pagos.Count > 1 ? "MIXTO" : pagos[0].Forma!, PagoRecibido = pagos.Sum(p => p.Forma == "EFECTIVO" ? p.MontoRecibido : p.Monto),
            Cambio = pagos.Where(p => p.Forma == "EFECTIVO").Sum(p => p.MontoRecibido - p.Monto),
            Pagos = pagos.Select(p => new TicketPago { Forma = p.Forma!, Monto = p.Monto }).ToList()
        };
        GuardarVentaPos(new VentaPosDatos { Id = ticket.VentaId, CajaId = caja.Id, SucursalId = sucursal.Id, AlmacenId = almacen.Id, UsuarioId = usuario.Id, PedidoId = pedido.Id, Ticket = ticket },
            pedido.Productos.GroupBy(l => l.ProductoId).ToDictionary(g => g.Key, g => g.Sum(l => l.Cantidad)));
        PedidosRecoger[PedidosRecoger.IndexOf(pedido)] = pedido with { Estado = "ENTREGADO", EstadoOperativo = "Entregado", EstadoPago = "Pagado" };
        return ticket;
    }
}

public sealed class AutorizacionAjusteDatos
{
    public Guid Id { get; } = Guid.NewGuid();
    public Guid CajaId { get; set; }
    public Guid? ReferenciaId { get; set; }
    public string Origen { get; set; } = "POS";
    public decimal Importe { get; set; }
    public bool CortesiaTotal { get; set; }
    public string Motivo { get; set; } = "";
    public Guid SolicitanteId { get; set; }
    /// <summary>PENDIENTE, APROBADA or RECHAZADA.</summary>
    public string Estado { get; set; } = "PENDIENTE";
    public string? Supervisor { get; set; }
    public string? Comentario { get; set; }
    public DateTime VenceEn { get; set; }
    /// <summary>The sale that used the authorisation.</summary>
    public Guid? VentaId { get; set; }

    public bool Vigente(DateTime ahora) => VentaId == null && Estado is "PENDIENTE" or "APROBADA" && VenceEn > ahora;

    /// <summary>The state as the till reads it: an open one past its time has expired.</summary>
    public string EstadoActual(DateTime ahora) => Estado is "PENDIENTE" or "APROBADA" && VentaId == null && VenceEn <= ahora ? "VENCIDA" : Estado;
}

public sealed class CheckoutVentaDatos
{
    public Guid Id { get; } = Guid.NewGuid();
    public Guid CajaId { get; set; }
    public CobrarVentaRequest Venta { get; set; } = new();
    public decimal Total { get; set; }
    /// <summary>The payment stand-in never pays, so a checkout stays PENDIENTE.</summary>
    public string Estado { get; set; } = "PENDIENTE";
}
