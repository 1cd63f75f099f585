// Device stand-ins entry: dotnet run --project stubs/Dispositivos -- [--impresora 9100] [--archivo ticket.bin]
//   [--bascula 8001] [--peso 1.250] [--protocolo MT_SICS|ASCII_ST]
// Starts the network printer and the scale on 127.0.0.1 (port 0 takes a free one) until Ctrl+C.
using System.Globalization;
using SelneVik.Dispositivos;

string Opcion(string nombre, string valor) => args.SkipWhile(x => x != nombre).Skip(1).FirstOrDefault() ?? valor;
await using var impresora = ImpresoraRed.Iniciar(Path.GetFullPath(Opcion("--archivo", "impresora.bin")), int.Parse(Opcion("--impresora", "9100")));
await using var bascula = BasculaTcp.Iniciar(decimal.Parse(Opcion("--peso", "1.250"), CultureInfo.InvariantCulture), Opcion("--protocolo", "MT_SICS"), int.Parse(Opcion("--bascula", "8001")));
Console.WriteLine($"Impresora de red en 127.0.0.1:{impresora.Puerto} → {impresora.Archivo}");
Console.WriteLine($"Báscula {bascula.Protocolo} en 127.0.0.1:{bascula.Puerto}, peso {bascula.Peso} {bascula.Unidad}");
var salir = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; salir.TrySetResult(); };
await salir.Task;
