// Stand-in API server: the assistant (PRITERIA IQ, api/iq/*): the analysis of the period a question
// asks about, worked out from the sales held, and the answer the outside AI service would word,
// composed here from those figures (DatosApi.Iq.cs).
using SelneVik.Contracts;

namespace SelneVik.ApiServer;

public static class IqRutas
{
    public static void MapIq(this IEndpointRouteBuilder app)
    {
        var iq = app.MapGroup("api/iq").RequiereModulo("PRITERIA_IQ");
        // A follow-up question is answered the same way: the stand-in keeps no conversation.
        foreach (var ruta in new[] { "analisis", "consultar" })
            iq.MapPost(ruta, (PriteriaIqRequest r, HttpContext contexto, DatosApi datos) => RestauranteRutas.Leer(datos, () => datos.AnalizarIq(r, contexto.Usuario())));
    }
}
