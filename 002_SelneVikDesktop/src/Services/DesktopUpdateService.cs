using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace SelneVik.Desktop.Services;

/// <summary>A newer desktop version: its installer's address and the SHA-256 it must match.</summary>
public sealed record PosUpdateInfo(string Version, string Url, string Sha256);

/// <summary>Stage of an install; Porcentaje is null while the size is unknown.</summary>
public sealed record PosUpdateProgress(string Etapa, int? Porcentaje);

/// <summary>
/// Asks the API server (servidor.txt) whether a version newer than the installed one is published,
/// downloads its installer with progress, checks its integrity and starts it. Android updates
/// through the app store instead (PlayUpdateService).
/// </summary>
public sealed class DesktopUpdateService
{
    private HttpClient? http;

    private HttpClient Http => http ??= new()
    {
        BaseAddress = new Uri(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "servidor.txt")).Trim().TrimEnd('/') + "/"),
        Timeout = TimeSpan.FromMinutes(30)
    };

    /// <summary>Null when nothing newer is published (204 or 404 from the server).</summary>
    public async Task<PosUpdateInfo?> CheckAsync(CancellationToken ct)
    {
        if (OperatingSystem.IsAndroid()) return null;
        var instalada = AppInfo.Current.Version;
        using var respuesta = await Http.GetAsync($"api/actualizaciones/escritorio?version={instalada}", ct);
        if (respuesta.StatusCode is HttpStatusCode.NoContent or HttpStatusCode.NotFound) return null;
        respuesta.EnsureSuccessStatusCode();
        var update = await respuesta.Content.ReadFromJsonAsync<PosUpdateInfo>(ct);
        return update is not null && Version.TryParse(update.Version, out var nueva) && Completa(nueva) > Completa(instalada) ? update : null;
    }

    /// <summary>"1.2" and "1.2.0.0" are the same version.</summary>
    private static Version Completa(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    /// <summary>
    /// The installer closes and reopens the POS; a file that doesn't match the published hash is
    /// deleted and never started.
    /// </summary>
    public async Task DownloadAndInstallAsync(PosUpdateInfo update, CancellationToken ct, IProgress<PosUpdateProgress>? progress = null)
    {
        var origen = new Uri(Http.BaseAddress!, update.Url);
        var archivo = Path.Combine(FileSystem.CacheDirectory, Path.GetFileName(origen.LocalPath));
        using (var respuesta = await Http.GetAsync(origen, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            respuesta.EnsureSuccessStatusCode();
            var total = respuesta.Content.Headers.ContentLength;
            await using var entrada = await respuesta.Content.ReadAsStreamAsync(ct);
            await using var salida = File.Create(archivo);
            var buffer = new byte[81920];
            long leidos = 0;
            int n, ultimo = -2;
            while ((n = await entrada.ReadAsync(buffer, ct)) > 0)
            {
                await salida.WriteAsync(buffer.AsMemory(0, n), ct);
                leidos += n;
                var porcentaje = total > 0 ? (int)(leidos * 100 / total.Value) : -1;
                // Reports each whole percent once; an unknown size (-1) reports once, with no percent.
                if (porcentaje != ultimo) progress?.Report(new("Descargando actualización", porcentaje < 0 ? null : porcentaje));
                ultimo = porcentaje;
            }
        }
        progress?.Report(new("Verificando integridad", 100));
        string hash;
        await using (var leer = File.OpenRead(archivo))
            hash = Convert.ToHexString(await SHA256.HashDataAsync(leer, ct));
        if (!hash.Equals(update.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(archivo);
            throw new InvalidOperationException("el instalador descargado no coincide con la versión publicada.");
        }
        // The installer is a Windows program: elsewhere the update ends once it is verified.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("el instalador solo se ejecuta en Windows.");
        progress?.Report(new("Iniciando instalador", 100));
        Process.Start(new ProcessStartInfo(archivo) { UseShellExecute = true });
    }
}
