// Stand-in API server: the desktop update feed that DesktopUpdateService asks without a session
// (api/actualizaciones/escritorio), the installers it publishes, and the subscription portal page
// that the app opens outside itself (suscripcion), which leads to the processor stand-in's page.
using System.Security.Cryptography;

namespace SelneVik.ApiServer;

public static class ActualizacionesRutas
{
    public static void MapActualizaciones(this IEndpointRouteBuilder app)
    {
        // The newest published version above the installed one, or 204 when there is none.
        app.MapGet("api/actualizaciones/escritorio", (string version, DatosApi datos) =>
        {
            lock (datos)
            {
                var instalada = Version.Parse(version);
                var nueva = datos.VersionesEscritorio.Where(v => Version.Parse(v.Version) > instalada).MaxBy(v => Version.Parse(v.Version));
                return nueva == null ? Results.NoContent() : Results.Json(new
                {
                    version = nueva.Version,
                    url = "api/actualizaciones/escritorio/" + Instalador(nueva),
                    sha256 = Convert.ToHexString(SHA256.HashData(nueva.Instalador))
                });
            }
        });

        app.MapGet("api/actualizaciones/escritorio/{archivo}", (string archivo, DatosApi datos) =>
        {
            lock (datos)
                return datos.VersionesEscritorio.FirstOrDefault(v => Instalador(v) == archivo) is { } publicada
                    ? Results.File(publicada.Instalador, "application/octet-stream")
                    : Licencia.Error(StatusCodes.Status404NotFound, "VERSION_NO_ENCONTRADA", "No hay un instalador publicado para esa versión.");
        });

        app.MapGet("suscripcion", () => Results.Redirect("/pago/portal"));
    }

    static string Instalador(VersionEscritorio v) => $"SelneVik-{v.Version}-setup.exe";
}
