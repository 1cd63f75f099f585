/*
 * Keeps scale settings as JSON in the app data folder and reads one weight over TCP. Leer allows
 * one reading at a time, reloads and validates the settings, and connects with a four-second
 * limit. For MT_SICS it first sends a request line, then collects bytes up to the first non-empty
 * newline-terminated line and hands it to ProtocoloBascula.Parse. Timeouts not requested by the
 * caller and socket failures become InvalidOperationException with user-facing messages.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using SelneVik.Shared.Scales;

namespace SelneVik.Desktop.Services;
public sealed class BasculaService : IBasculaPos
{
    private readonly string path = Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory,"bascula-pos.json");
    private readonly SemaphoreSlim gate = new(1,1);
    /// <summary>
    /// A missing file or a JSON null yields default settings; malformed JSON is not caught here.
    /// </summary>
    public async Task<ConfiguracionBascula> Configuracion()=>System.IO.File.Exists(path)?System.Text.Json.JsonSerializer.Deserialize<ConfiguracionBascula>(await System.IO.File.ReadAllTextAsync(path))??new():new();
    public async Task Guardar(ConfiguracionBascula config){config.Validar();await System.IO.File.WriteAllTextAsync(path,System.Text.Json.JsonSerializer.Serialize(config));}
    public async Task<LecturaBascula> Leer(CancellationToken ct=default)
    {
        // Waits zero time, so a second concurrent call fails at once instead of queuing; the
        // finally block releases the slot only after it was taken.
        if(!await gate.WaitAsync(0,ct)) throw new InvalidOperationException("Ya hay una lectura de báscula en curso.");
        try
        {
            // Settings are reloaded on every read, so saved changes apply to the next reading.
            var config=await Configuracion(); config.Validar();
            if(!config.Habilitada) throw new InvalidOperationException("Habilita y configura la báscula en Dispositivos → Báscula.");
            if(config.Transporte!="TCP") throw new InvalidOperationException("Esta báscula usa captura por teclado. Enfoca el campo de lectura y envía el peso desde la báscula.");
            // The linked token lets either the caller or the four-second limit cancel connect,
            // write and every read.
            using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(TimeSpan.FromSeconds(4));
            using var tcp=new TcpClient(); await tcp.ConnectAsync(config.Host.Trim(),config.Puerto,timeout.Token);
            await using var stream=tcp.GetStream();
            if(config.Protocolo=="MT_SICS") await stream.WriteAsync(Encoding.ASCII.GetBytes("S\r\n"),timeout.Token);
            var line=new StringBuilder(); var buffer=new byte[1]; var count=0;
            // Reads byte by byte: CR is dropped, LF ends a frame and blank lines are skipped. More
            // than 2048 bytes in total, skipped ones included, or a line over 256 characters
            // aborts the read.
            while(await stream.ReadAsync(buffer,timeout.Token)>0){ if(++count>2048) throw new InvalidOperationException("La báscula envía un formato no soportado."); var b=buffer[0]; if(b==10){ if(line.Length==0) continue; return ProtocoloBascula.Parse(line.ToString(),config.Protocolo);} if(b!=13) line.Append((char)b); if(line.Length>256) throw new InvalidOperationException("La trama de la báscula es demasiado larga.");}
            throw new InvalidOperationException("La báscula cerró la conexión sin enviar una lectura completa.");
        }
        catch(OperationCanceledException) when(!ct.IsCancellationRequested){ throw new InvalidOperationException("La báscula no respondió en cuatro segundos. Revisa conexión, puerto y estabilidad."); }
        catch(SocketException){ throw new InvalidOperationException("No se pudo conectar con la báscula. Revisa IP, puerto y que esté en la misma red."); }
        finally{ gate.Release(); }
    }
}
