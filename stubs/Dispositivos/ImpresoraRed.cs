// Stand-in for a network ESC/POS receipt printer: listens on 127.0.0.1 for raw TCP print jobs (what a
// printer does on port 9100) and appends every byte it receives to a file instead of printing.
using System.Net;
using System.Net.Sockets;

namespace SelneVik.Dispositivos;

public sealed class ImpresoraRed : IAsyncDisposable
{
    readonly TcpListener escucha;
    readonly CancellationTokenSource fin = new();
    readonly Task atender;
    readonly object archivoLock = new();

    public int Puerto { get; }
    /// <summary>The file that holds every byte received, job after job.</summary>
    public string Archivo { get; }

    ImpresoraRed(TcpListener escucha, string archivo)
    {
        this.escucha = escucha;
        Archivo = archivo;
        Puerto = ((IPEndPoint)escucha.LocalEndpoint).Port;
        atender = Atender();
    }

    /// <summary>Starts the printer on 127.0.0.1 at the given port (0 takes a free one).</summary>
    public static ImpresoraRed Iniciar(string archivo, int puerto = 0)
    {
        var escucha = new TcpListener(IPAddress.Loopback, puerto);
        escucha.Start();
        File.WriteAllBytes(archivo, []);
        return new ImpresoraRed(escucha, archivo);
    }

    /// <summary>What the printer has received so far.</summary>
    public byte[] Recibido()
    {
        lock (archivoLock) return File.ReadAllBytes(Archivo);
    }

    async Task Atender()
    {
        while (!fin.IsCancellationRequested)
        {
            TcpClient cliente;
            try { cliente = await escucha.AcceptTcpClientAsync(fin.Token); }
            // Stopping the listener may fail the pending accept with a socket error instead of the cancellation.
            catch (Exception ex) when (ex is OperationCanceledException || fin.IsCancellationRequested) { return; }
            _ = Recibir(cliente);
        }
    }

    /// <summary>A job ends when the sender closes the connection; it is written as one piece.</summary>
    async Task Recibir(TcpClient cliente)
    {
        using var _ = cliente;
        using var trabajo = new MemoryStream();
        try { await cliente.GetStream().CopyToAsync(trabajo, fin.Token); }
        catch (Exception ex) when (ex is IOException or OperationCanceledException) { }
        lock (archivoLock)
            using (var salida = new FileStream(Archivo, FileMode.Append)) trabajo.WriteTo(salida);
    }

    public async ValueTask DisposeAsync()
    {
        fin.Cancel();
        escucha.Stop();
        await atender;
    }
}
