// Stand-in API server: the restaurant's set-up (api/restaurante: areas, tables, kitchen zones and
// their products, kitchen tracking and kitchen-QR settings) and the pause of a product for a branch.
// Each change is announced to the branch's restaurant screens, which read the same lists.
using SelneVik.Contracts;

namespace SelneVik.ApiServer;

public static class RestauranteConfiguracionRutas
{
    public static void MapRestauranteConfiguracion(this IEndpointRouteBuilder app)
    {
        var r = app.MapGroup("api/restaurante").RequiereModulo("RESTAURANTE");

        r.MapPost("areas/{sucursal:guid}", (Guid sucursal, CrearAreaRestauranteRequest q, HttpContext h, DatosApi datos) =>
            RestauranteRutas.Cambio(h, datos, sucursal, () => datos.CrearArea(sucursal, q)));
        r.MapDelete("areas/{sucursal:guid}/{area:guid}", (Guid sucursal, Guid area, HttpContext h, DatosApi datos) =>
            RestauranteRutas.Cambio(h, datos, sucursal, () => { datos.EliminarArea(sucursal, area); return new { }; }));
        r.MapPost("areas/{sucursal:guid}/{area:guid}/mesas", (Guid sucursal, Guid area, CrearMesaRestauranteRequest q, HttpContext h, DatosApi datos) =>
            RestauranteRutas.Cambio(h, datos, sucursal, () => datos.CrearMesa(sucursal, area, q)));
        r.MapPut("mesas/{sucursal:guid}/{mesa:guid}", (Guid sucursal, Guid mesa, ActualizarMesaRestauranteRequest q, HttpContext h, DatosApi datos) =>
            RestauranteRutas.Cambio(h, datos, sucursal, () => datos.ActualizarMesa(sucursal, mesa, q)));
        r.MapDelete("mesas/{sucursal:guid}/{mesa:guid}", (Guid sucursal, Guid mesa, HttpContext h, DatosApi datos) =>
            RestauranteRutas.Cambio(h, datos, sucursal, () => { datos.EliminarMesa(sucursal, mesa); return new { }; }));

        r.MapPost("zonas-cocina/{sucursal:guid}", (Guid sucursal, CrearZonaCocinaRequest q, HttpContext h, DatosApi datos) =>
            RestauranteRutas.Cambio(h, datos, sucursal, () => datos.CrearZona(sucursal, q)));
        r.MapDelete("zonas-cocina/{sucursal:guid}/{zona:guid}", (Guid sucursal, Guid zona, HttpContext h, DatosApi datos) =>
            RestauranteRutas.Cambio(h, datos, sucursal, () => { datos.EliminarZona(sucursal, zona); return new { }; }));
        r.MapGet("zonas-cocina/{sucursal:guid}/productos", (Guid sucursal, DatosApi datos) =>
            RestauranteRutas.Leer(datos, () => datos.ProductosZonas(sucursal)));
        r.MapPut("zonas-cocina/{sucursal:guid}/productos", (Guid sucursal, AsignarProductosZonaCocinaRequest q, HttpContext h, DatosApi datos) =>
            RestauranteRutas.Cambio(h, datos, sucursal, () => { datos.AsignarZona(sucursal, q); return new { }; }));
        r.MapDelete("zonas-cocina/{sucursal:guid}/productos/{producto:guid}", (Guid sucursal, Guid producto, HttpContext h, DatosApi datos) =>
            RestauranteRutas.Cambio(h, datos, sucursal, () => { datos.QuitarZona(sucursal, producto); return new { }; }));

        r.MapPut("seguimiento-cocina/{sucursal:guid}", (Guid sucursal, SeguimientoCocinaConfig q, HttpContext h, DatosApi datos) =>
            RestauranteRutas.Cambio(h, datos, sucursal, () =>
            {
                if (q.MesasHabilitadas == false && q.CuentasPersonasHabilitadas == false) throw new InvalidOperationException("Activa al menos una modalidad de atención.");
                datos.SeguimientoCocina[sucursal] = q;
                return datos.Seguimiento(sucursal);
            }));
        r.MapPut("ordenes-qr/config/{sucursal:guid}", (Guid sucursal, CocinaQrConfig q, HttpContext h, DatosApi datos) =>
            RestauranteRutas.Cambio(h, datos, sucursal, () => datos.CocinaQr[sucursal] = q));

        r.MapPut("productos/{producto:guid}/pausa", (Guid producto, Guid sucursalId, PausarProductoRestauranteRequest q, HttpContext h, DatosApi datos) =>
            RestauranteRutas.Cambio(h, datos, sucursalId, () => { datos.Pausar(sucursalId, producto, q); return new { }; }));
    }
}
