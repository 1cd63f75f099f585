// Stand-in API server: planning's product profitability (api/planeacion/{almacen}/rentabilidad/*):
// the report, the additional variable costs and the price simulation (DatosApi.Planeacion.cs).
using SelneVik.Contracts.Planeacion;

namespace SelneVik.ApiServer;

/// <summary>
/// All three routes hand their DatosApi call to RestauranteRutas.Leer, behind the group's
/// PLANEACION module gate.
/// </summary>
public static class PlaneacionRutas
{
    public static void MapPlaneacion(this IEndpointRouteBuilder app)
    {
        var r = app.MapGroup("api/planeacion/{almacen:guid}/rentabilidad").RequiereModulo("PLANEACION");
        r.MapPost("consultar", (Guid almacen, ConsultaRentabilidad q, HttpContext contexto, DatosApi datos) =>
            RestauranteRutas.Leer(datos, () => datos.Rentabilidad(almacen, q, contexto.Usuario())));
        r.MapPost("costos", (Guid almacen, GuardarCostosFormula g, HttpContext contexto, DatosApi datos) =>
            RestauranteRutas.Leer(datos, () => { datos.GuardarCostosFormula(almacen, g, contexto.Usuario()); return new { guardado = true }; }));
        r.MapPost("simular", (Guid almacen, SolicitudSimulacionFormula s, HttpContext contexto, DatosApi datos) =>
            RestauranteRutas.Leer(datos, () => datos.SimularFormula(almacen, s, contexto.Usuario())));
    }
}
