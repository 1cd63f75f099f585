// Stand-in API server entry: dotnet run --project stubs/ApiServer [-- port]
// Listens on http://127.0.0.1:5080/ unless a port is given (0 takes a free one).
using SelneVik.ApiServer;

var puerto = args.Length > 0 && int.TryParse(args[0], out var p) ? p : ServidorApi.PuertoPredeterminado;
await using var servidor = await ServidorApi.Iniciar(puerto);
Console.WriteLine($"API sustituta escuchando en {servidor.Direccion}");
await servidor.App.WaitForShutdownAsync();
