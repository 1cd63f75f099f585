// Stand-in API server: the one licence/module gate that every module route of the stand-in goes
// through, and the error replies in the shape PosApiClient reads ({error, mensaje, modulo}).
namespace SelneVik.ApiServer;

public static class Licencia
{
    /// <summary>Error reply: status code plus JSON error, mensaje and modulo.</summary>
    public static IResult Error(int status, string error, string mensaje, string? modulo = null) =>
        Results.Json(new { error, mensaje, modulo }, statusCode: status);

    /// <summary>
    /// Null when the company may use the module; otherwise LICENCIA_VENCIDA while the licence is not
    /// in force, or MODULO_NO_CONTRATADO when neither the plan nor an add-on has the module. A null
    /// module asks for the licence alone.
    /// </summary>
    public static IResult? Revisar(DatosApi datos, string? modulo)
    {
        lock (datos)
        {
            if (!datos.LicenciaVigente)
                return Error(StatusCodes.Status403Forbidden, "LICENCIA_VENCIDA",
                    "La licencia de la empresa no está vigente. Renueva tu suscripción para continuar.", modulo);
            if (modulo != null && !datos.ModuloDisponible(modulo))
                return Error(StatusCodes.Status403Forbidden, "MODULO_NO_CONTRATADO",
                    $"Tu paquete no incluye el módulo {datos.Modulos.FirstOrDefault(m => m.Clave == modulo)?.Nombre ?? modulo}.", modulo);
            return null;
        }
    }

    /// <summary>Puts the routes of a group or a single route behind the gate.</summary>
    public static TBuilder RequiereModulo<TBuilder>(this TBuilder builder, string? modulo) where TBuilder : IEndpointConventionBuilder =>
        builder.AddEndpointFilter(async (contexto, siguiente) =>
            Revisar(contexto.HttpContext.RequestServices.GetRequiredService<DatosApi>(), modulo) ?? await siguiente(contexto));
}
