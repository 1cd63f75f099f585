// Stand-in API server: the kitchen's routes (api/restaurante/...): a line's kitchen state, and the
// kitchen QR codes that tickets print and a reader confirms. Each change is announced to the branch
// through the restaurant hub; the kitchen and delivery queues are read in RestauranteRutas.
using SelneVik.Contracts;

namespace SelneVik.ApiServer;

public static class CocinaRutas
{
    public static void MapCocina(this IEndpointRouteBuilder app)
    {
        var r = app.MapGroup("api/restaurante").RequiereModulo("RESTAURANTE");

        // A charged account still takes the delivery of its ready lines.
        r.MapPut("comandas/{id:guid}/productos/{linea:guid}/estado", (Guid id, Guid linea, Guid sucursalId, ActualizarEstadoComandaRequest q, HttpContext h, DatosApi datos) =>
            RestauranteRutas.Cambio(h, datos, sucursalId, () =>
            {
                var c = datos.Comanda(id, sucursalId);
                if (c.PedidoQr || !DatosApi.Abierta(c.Cuenta) && !(c.Cuenta.Estado == "CERRADA" && q.Estado == "ENTREGADO"))
                    throw new InvalidOperationException("La cuenta ya está cerrada.");
                datos.EstadoCocina(c, linea, q.Estado);
                return c.Cuenta;
            }));
        r.MapPost("ordenes-qr/crear/{sucursal:guid}", (Guid sucursal, CocinaQrSolicitud q, HttpContext h, DatosApi datos) => RestauranteRutas.Leer(datos, () =>
            new CocinaQrEnlace($"https://{h.Request.Host}/restaurante/cocina-escanear?orden={datos.OrdenQr(sucursal, q)}")));
        r.MapPost("ordenes-qr/confirmar", (CocinaQrConfirmacion q, HttpContext h, DatosApi datos) =>
        {
            Guid sucursal;
            lock (datos) sucursal = datos.OrdenesQr.GetValueOrDefault(q.Token?.Trim() ?? "").Sucursal;
            return RestauranteRutas.Cambio(h, datos, sucursal, () => datos.ConfirmarOrdenQr(q.Token));
        });
    }
}
