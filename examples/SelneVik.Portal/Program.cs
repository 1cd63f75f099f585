// Example host of the company's web portal (a program not in the code): it renders the library's
// screens that the desktop app never shows, behind Acceso, against the API that the setting
// "ServidorApi" names. dotnet run --project examples/SelneVik.Portal
using System.Globalization;
using SelneVik.Portal;

// The company portal serves Mexican businesses: its sessions format in es-MX.
CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo("es-MX");

var app = Portal.Crear(args);
Console.WriteLine($"Portal de empresa en {app.Configuration["Urls"]}");
await app.RunAsync();
