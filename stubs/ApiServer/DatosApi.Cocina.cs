// Stand-in for the API server's data: the kitchen state of each account line as the kitchen and the
// waiters move it (in preparation → ready → delivered), and the kitchen QR codes printed on kitchen
// tickets, each pointing at one line that a scan marks ready.
using SelneVik.Contracts;

namespace SelneVik.ApiServer;

public sealed partial class DatosApi
{
    /// <summary>Kitchen QR token → the branch, account and line it marks ready.</summary>
    public Dictionary<string, (Guid Sucursal, Guid Comanda, Guid Linea)> OrdenesQr { get; set; } = [];

    /// <summary>
    /// Moves a line through the kitchen, only with tracking on: from preparation to ready and from
    /// ready to delivered. An open account is EN_COCINA while a kitchen line is in preparation and
    /// LISTA once all of them are ready or delivered.
    /// </summary>
    public void EstadoCocina(ComandaDatos c, Guid linea, string? estado)
    {
        var l = c.Cuenta.Lineas.FirstOrDefault(x => x.Id == linea) ?? throw new KeyNotFoundException("El producto ya no está en la cuenta.");
        if (!Seguimiento(c.Cuenta.SucursalId).Habilitado || (l.Estado, estado) is not (("EN_PREPARACION", "LISTO") or ("LISTO", "ENTREGADO")))
            throw new InvalidOperationException("Transición de cocina no válida.");
        c.Cuenta.Lineas[c.Cuenta.Lineas.IndexOf(l)] = l with { Estado = estado };
        var cocina = c.Cuenta.Lineas.Where(x => x.ZonaCocinaId is not null).ToList();
        if (Abierta(c.Cuenta))
            c.Cuenta = c.Cuenta with { Estado = cocina.Any(x => x.Estado == "EN_PREPARACION") ? "EN_COCINA" : cocina.All(x => x.Estado is "LISTO" or "ENTREGADO") ? "LISTA" : "ABIERTA" };
    }

    /// <summary>The token of a line's kitchen QR code, the same one each time the line is printed.</summary>
    public string OrdenQr(Guid sucursal, CocinaQrSolicitud q)
    {
        if (CocinaQr.GetValueOrDefault(sucursal)?.Habilitado != true) throw new InvalidOperationException("Las órdenes QR de cocina no están activas en esta sucursal.");
        if (Comanda(q.ComandaId, sucursal).Cuenta.Lineas.All(l => l.Id != q.DetalleId)) throw new KeyNotFoundException("El producto ya no está en la cuenta.");
        var orden = (sucursal, q.ComandaId, q.DetalleId);
        var token = OrdenesQr.FirstOrDefault(x => x.Value == orden).Key ?? Convert.ToHexString(Guid.NewGuid().ToByteArray());
        OrdenesQr[token] = orden;
        return token;
    }

    /// <summary>A scanned kitchen QR code marks its line ready, or says it already was.</summary>
    public CocinaQrResultado ConfirmarOrdenQr(string? token)
    {
        if (!OrdenesQr.TryGetValue(token?.Trim() ?? "", out var o)) throw new KeyNotFoundException("El código no corresponde a una orden de cocina.");
        var c = Comanda(o.Comanda, o.Sucursal);
        var l = c.Cuenta.Lineas.FirstOrDefault(x => x.Id == o.Linea) ?? throw new KeyNotFoundException("El producto ya no está en la cuenta.");
        var lista = l.Estado is "LISTO" or "ENTREGADO";
        if (!lista) EstadoCocina(c, l.Id, "LISTO");
        return new CocinaQrResultado(Empresa.Id, o.Sucursal, l.Producto, l.Cantidad, lista);
    }
}
