// Stand-in for the API server's data: the cash registers' shifts (opening float, cash in and out,
// cuts, closing count), the sales each shift took, and the cash-closing settings. The summary and
// the cut are worked out from a shift's own sales and movements.
using System.Text.Json;
using SelneVik.Contracts;
using SelneVik.Contracts.Offline;
using SelneVik.Shared.Dto;

namespace SelneVik.ApiServer;

public sealed partial class DatosApi
{
    public List<TurnoCajaDatos> TurnosCaja { get; set; } = [];
    public ConfiguracionCierreCaja ConfiguracionCierre { get; set; } = new(false);

    /// <summary>Ids of the local cash operations already applied, so a repeated upload changes nothing.</summary>
    readonly HashSet<Guid> operacionesCajaAplicadas = [];

    public TurnoCajaDatos? TurnoAbierto(Guid cajaId) => TurnosCaja.FirstOrDefault(t => t.CajaId == cajaId && t.Cierre == null);

    public TurnoCajaDatos AbrirTurno(CajaInfo caja, decimal fondo, string? notas, DateTime fecha, Guid? id = null, string? codigo = null, Guid? usuarioId = null)
    {
        var turno = new TurnoCajaDatos
        {
            Id = id ?? Guid.NewGuid(), CajaId = caja.Id, FechaApertura = fecha, FondoInicial = fondo, Notas = notas, UsuarioId = usuarioId,
            CodigoAutorizacion = codigo ?? Random.Shared.Next(100_000, 1_000_000).ToString()
        };
        TurnosCaja.Add(turno);
        caja.Estatus = "ABIERTA";
        return turno;
    }

    /// <summary>
    /// What a shift holds now: the float plus cash sales and cash in, less cash out, is the cash
    /// expected in the drawer. Payments include the tip, which is split over a sale's payments.
    /// </summary>
    public ResumenCaja ResumenTurno(TurnoCajaDatos t)
    {
        var pagos = t.Ventas.SelectMany(v => v.Pagos).ToList();
        decimal Ventas(string forma) => pagos.Where(p => p.Forma == forma).Sum(p => p.Monto);
        var propinas = t.Ventas.Where(v => v.Propina > 0 && v.Pagos.Sum(p => p.Monto) > 0)
            .SelectMany(v => v.Pagos.Select(p => (p.Forma, Parte: v.Propina * p.Monto / v.Pagos.Sum(x => x.Monto)))).ToList();
        decimal Propinas(string forma) => Math.Round(propinas.Where(p => p.Forma == forma).Sum(p => p.Parte), 2);
        var entradas = t.Movimientos.Where(m => m.Tipo == "ENTRADA").Sum(m => m.Monto);
        var retiros = t.Movimientos.Where(m => m.Tipo == "RETIRO").Sum(m => m.Monto);
        return new ResumenCaja
        {
            AperturaCajaId = t.Id, CajaId = t.CajaId, Caja = Cajas.FirstOrDefault(c => c.Id == t.CajaId)?.Nombre ?? "",
            FechaApertura = t.FechaApertura, FondoInicial = t.FondoInicial,
            VentasEfectivo = Ventas("EFECTIVO"), VentasTarjeta = Ventas("TARJETA"), VentasTransferencia = Ventas("TRANSFERENCIA"),
            OtrosPagos = pagos.Where(p => p.Forma is not ("EFECTIVO" or "TARJETA" or "TRANSFERENCIA")).Sum(p => p.Monto),
            EntradasEfectivo = entradas, RetirosEfectivo = retiros,
            EfectivoEsperado = t.FondoInicial + Ventas("EFECTIVO") + entradas - retiros,
            TicketsVendidos = t.Ventas.Count, CodigoAutorizacion = t.CodigoAutorizacion,
            PropinasCobradas = t.Ventas.Sum(v => Math.Max(0, v.Propina)),
            PropinasEfectivo = Propinas("EFECTIVO"), PropinasTarjeta = Propinas("TARJETA"), PropinasTransferencia = Propinas("TRANSFERENCIA")
        };
    }

    /// <summary>Ends the shift with the counted cash; the difference is counted less expected.</summary>
    public CierreDiario CerrarTurno(TurnoCajaDatos t, decimal contado, string? notas, DateTime fecha)
    {
        var r = ResumenTurno(t);
        var caja = Cajas.First(c => c.Id == t.CajaId);
        t.Cierre = new CierreDiario
        {
            Id = Guid.NewGuid(), FechaCierre = fecha, Caja = caja.Nombre, Sucursal = Sucursales.FirstOrDefault(s => s.Id == caja.SucursalId)?.Nombre ?? "",
            FondoInicial = r.FondoInicial, Propinas = r.PropinasCobradas, VentasEfectivo = r.VentasEfectivo,
            EntradasEfectivo = r.EntradasEfectivo, RetirosEfectivo = r.RetirosEfectivo, EfectivoEsperado = r.EfectivoEsperado,
            EfectivoContado = contado, Diferencia = contado - r.EfectivoEsperado, Notas = notas
        };
        caja.Estatus = "CERRADA";
        return t.Cierre;
    }

    /// <summary>
    /// Records an uploaded sale's payments and tip in the open shift of its register; a register
    /// without an open shift takes none, and a sale already recorded is not counted twice.
    /// </summary>
    partial void RegistrarVentaCaja(Guid cajaId, Ticket ticket)
    {
        if (TurnoAbierto(cajaId) is { } turno && turno.Ventas.All(v => v.VentaId != ticket.VentaId))
            turno.Ventas.Add(new VentaCajaDatos { VentaId = ticket.VentaId, Pagos = ticket.Pagos.ToList(), Propina = ticket.Propina });
    }

    /// <summary>
    /// The cash part of a till's snapshot: the open shift's id, float, code and summary so far, or a
    /// closed register that the till may open on its own.
    /// </summary>
    partial void PrepararCajaSnapshot(PosSnapshot snapshot)
    {
        var turno = TurnoAbierto(snapshot.CajaId);
        snapshot.CajaCerradaLocal = turno == null;
        if (turno == null) return;
        var r = ResumenTurno(turno);
        snapshot.AperturaId = turno.Id;
        snapshot.FondoInicialCaja = turno.FondoInicial;
        snapshot.CodigoAutorizacionCaja = turno.CodigoAutorizacion;
        snapshot.ResumenCajaInicial = new CajaResumenLocal
        {
            FechaApertura = r.FechaApertura, FondoInicial = r.FondoInicial, VentasEfectivo = r.VentasEfectivo, VentasTarjeta = r.VentasTarjeta,
            VentasTransferencia = r.VentasTransferencia, OtrosPagos = r.OtrosPagos, EntradasEfectivo = r.EntradasEfectivo,
            RetirosEfectivo = r.RetirosEfectivo, EfectivoEsperado = r.EfectivoEsperado, TicketsVendidos = r.TicketsVendidos,
            PropinasCobradas = r.PropinasCobradas, PropinasEfectivo = r.PropinasEfectivo, PropinasTarjeta = r.PropinasTarjeta,
            PropinasTransferencia = r.PropinasTransferencia, CodigoAutorizacion = r.CodigoAutorizacion
        };
    }

    /// <summary>
    /// Applies a cash operation that a till made on its own, in the order it made them. Null when
    /// applied (or applied before); otherwise the reason it no longer fits the register's shift.
    /// </summary>
    public string? AplicarOperacionCaja(CajaLocalOperacion op)
    {
        if (operacionesCajaAplicadas.Contains(op.Id)) return null;
        if (Cajas.FirstOrDefault(c => c.Id == op.CajaId) is not { } caja) return "La caja no existe.";
        var turno = TurnoAbierto(op.CajaId);
        if (op.Tipo == "ABRIR")
        {
            if (turno != null) return "La caja ya tenía un turno abierto en el servidor.";
            AbrirTurno(caja, op.Monto, op.Nota, op.Fecha, op.AperturaId, op.CodigoAutorizacion, SnapshotPos(op.AutorizacionBaseId)?.UsuarioId);
            // A till that opened on its own sells on a copy of the snapshot it was prepared with,
            // within that preparation's permit.
            if (SnapshotPos(op.AutorizacionBaseId) is { } origen)
            {
                var copia = JsonSerializer.Deserialize<PosSnapshot>(JsonSerializer.Serialize(origen))!;
                (copia.Id, copia.AperturaId) = (op.SnapshotId, op.AperturaId);
                snapshotsPos[copia.Id] = copia;
            }
        }
        else if (turno == null || turno.Id != op.AperturaId) return "El turno de la caja cambió en el servidor.";
        else if (op.Tipo is "ENTRADA" or "RETIRO") turno.Movimientos.Add(new MovimientoCajaDatos { Tipo = op.Tipo, Monto = op.Monto, Nota = op.Nota, Fecha = op.Fecha });
        else if (op.Tipo == "CORTE") turno.Cortes.Add(op.Fecha);
        else if (op.Tipo == "CERRAR") CerrarTurno(turno, op.Monto, op.Nota, op.Fecha);
        else return "Operación de caja desconocida.";
        operacionesCajaAplicadas.Add(op.Id);
        return null;
    }
}

public sealed class TurnoCajaDatos
{
    public Guid Id { get; set; }
    public Guid CajaId { get; set; }
    /// <summary>Who opened it, when known.</summary>
    public Guid? UsuarioId { get; set; }
    public DateTime FechaApertura { get; set; }
    public decimal FondoInicial { get; set; }
    public string CodigoAutorizacion { get; set; } = "";
    public string? Notas { get; set; }
    public List<MovimientoCajaDatos> Movimientos { get; set; } = [];
    public List<VentaCajaDatos> Ventas { get; set; } = [];
    public List<DateTime> Cortes { get; set; } = [];
    public CierreDiario? Cierre { get; set; }
}

public sealed class MovimientoCajaDatos
{
    public string Tipo { get; set; } = "";
    public decimal Monto { get; set; }
    public string? Nota { get; set; }
    public DateTime Fecha { get; set; }
}

public sealed class VentaCajaDatos
{
    public Guid VentaId { get; set; }
    public List<TicketPago> Pagos { get; set; } = [];
    public decimal Propina { get; set; }
}
