// Stand-in for a network scale: listens on 127.0.0.1 and serves the weight it is given, in the
// protocol it is set to. MT_SICS answers each "S" request with one stable-weight line; ASCII_ST
// streams a stable gross-weight frame every 100 ms, unasked, while the client stays connected.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SelneVik.Dispositivos;

public sealed class BasculaTcp : IAsyncDisposable
{
    readonly TcpListener escucha;
    readonly CancellationTokenSource fin = new();
    readonly Task atender;

    public int Puerto { get; }
    /// <summary>"MT_SICS" or "ASCII_ST".</summary>
    public string Protocolo { get; }
    /// <summary>The stable weight on the plate, in Unidad.</summary>
    public decimal Peso { get; set; }
    public string Unidad { get; set; } = "kg";

    BasculaTcp(TcpListener escucha, string protocolo, decimal peso)
    {
        this.escucha = escucha;
        Protocolo = protocolo;
        Peso = peso;
        Puerto = ((IPEndPoint)escucha.LocalEndpoint).Port;
        atender = Atender();
    }

    /// <summary>Starts the scale on 127.0.0.1 at the given port (0 takes a free one).</summary>
    public static BasculaTcp Iniciar(decimal peso, string protocolo = "MT_SICS", int puerto = 0)
    {
        if (protocolo is not ("MT_SICS" or "ASCII_ST")) throw new ArgumentException("Protocolo MT_SICS o ASCII_ST.", nameof(protocolo));
        var escucha = new TcpListener(IPAddress.Loopback, puerto);
        escucha.Start();
        return new BasculaTcp(escucha, protocolo, peso);
    }

    string Valor => Peso.ToString("0.000", CultureInfo.InvariantCulture);

    async Task Atender()
    {
        while (!fin.IsCancellationRequested)
        {
            TcpClient cliente;
            try { cliente = await escucha.AcceptTcpClientAsync(fin.Token); }
            // Stopping the listener may fail the pending accept with a socket error instead of the cancellation.
            catch (Exception ex) when (ex is OperationCanceledException || fin.IsCancellationRequested) { return; }
            _ = Protocolo == "MT_SICS" ? Sics(cliente) : Continua(cliente);
        }
    }

    /// <summary>MT_SICS: "S" (or "SI") gives "S S" and the weight; any other command "ES" (syntax error).</summary>
    async Task Sics(TcpClient cliente)
    {
        using var _ = cliente;
        try
        {
            var stream = cliente.GetStream();
            using var lector = new StreamReader(stream, Encoding.ASCII);
            while (await lector.ReadLineAsync(fin.Token) is { } orden)
            {
                var respuesta = orden.Trim() is "S" or "SI" ? $"S S {Valor,10} {Unidad}" : "ES";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(respuesta + "\r\n"), fin.Token);
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException) { }
    }

    async Task Continua(TcpClient cliente)
    {
        using var _ = cliente;
        try
        {
            var stream = cliente.GetStream();
            while (true)
            {
                await stream.WriteAsync(Encoding.ASCII.GetBytes($"ST,GS,+{Valor,9}{Unidad}\r\n"), fin.Token);
                await Task.Delay(100, fin.Token);
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException) { }
    }

    public async ValueTask DisposeAsync()
    {
        fin.Cancel();
        escucha.Stop();
        await atender;
    }
}
