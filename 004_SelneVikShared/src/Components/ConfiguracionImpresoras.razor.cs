/*
 * Backs a Blazor printer-setup screen: it loads the stored print configuration and the available
 * printers through the injected printing service, then fetches active branches, capabilities, cash
 * registers and kitchen zones from the API client. User actions edit the in-memory _config and the
 * _printers and _mobilePrinters lists, and those edits reach storage only when Save or Test
 * persists _config; AgregarUsb is the exception and writes at once. Load runs at initialization,
 * or after the first render when EsNavegador is set, and never when SoloDiagnostico is set. The
 * _loading, _busy and _zonesLoading flags, with _error and _notice, report progress and outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SelneVik.Contracts;
using SelneVik.Shared.Clients;
using SelneVik.Shared.Dto;
using SelneVik.Shared.Printing;
using Microsoft.AspNetCore.Components;

namespace SelneVik.Shared.Components;

public partial class ConfiguracionImpresoras : ComponentBase
{
    /// <summary>
    /// Entry placed first in _printers after a Bluetooth scan, standing for the operating system's
    /// print dialog.
    /// </summary>
    private const string SystemPrinter = "Diálogo de impresión del sistema";

    [Inject] private PosApiClient Api { get; set; } = null!;
    [Inject] private IImpresionPos Impresion { get; set; } = null!;

    [Parameter] public bool EsWindows { get; set; }

    [Parameter] public bool EsAndroid { get; set; }

    [Parameter] public bool SoloDiagnostico { get; set; }

    [Parameter] public bool EsNavegador { get; set; }

    private string _tipoNavegador = "WEBUSB";
    private ConfiguracionImpresionPos _config = new();
    private List<string> _printers = new();
    private List<ZonaImpresion> _zones = new();
    private List<Sucursal> _sucursales = new();
    private List<CajaInfo> _cajasTerminal = new();
    /// <summary>
    /// After Load this is the same list instance as _config.ImpresorasMoviles, so adding or
    /// removing here also changes what Save writes.
    /// </summary>
    private List<ImpresoraMovil> _mobilePrinters = new();
    private string? _error;
    private string? _notice;
    private bool _busy;
    private bool _loading = true;
    private bool _zonesLoading;
    private bool _restauranteHabilitado;
    private bool showNetworkPrinterForm;
    private string _mobileName = "";
    private string _mobileType = "RED";
    private string _mobileAddress = "";
    /// <summary>
    /// Used only for "RED" printers; any other type gets port 0 in AddMobilePrinter.
    /// </summary>
    private int _mobilePort = 9100;

    /// <summary>
    /// Zones are fetched per branch, so each one carries its branch name for display.
    /// </summary>
    private sealed record ZonaImpresion(string Sucursal, ZonaCocinaDto Zona);

    private async Task AgregarUsb(ImpresoraMovil printer)
    {
        // Reads the stored configuration rather than _config, so other unsaved edits on screen are
        // not written by this call.
        var config = await Impresion.ObtenerConfiguracion();
        config.ImpresorasMoviles ??= new();
        // Reemplazar cualquier guardada para el mismo dispositivo (VID/PID, serie e interfaz)
        var existente = config.ImpresorasMoviles.FirstOrDefault(x =>
            x.Tipo == printer.Tipo &&
            x.Usb?.VendorId == printer.Usb?.VendorId &&
            x.Usb?.ProductId == printer.Usb?.ProductId &&
            x.Usb?.SerialNumber == printer.Usb?.SerialNumber &&
            x.Usb?.Interface == printer.Usb?.Interface);
        // Taking the stored entry's Id makes the RemoveAll below drop that entry, so a reconnected
        // device is listed once and keeps any selection that references its Id.
        if (existente is not null) printer.Id = existente.Id;
        config.ImpresorasMoviles.RemoveAll(x => x.Id == printer.Id);
        config.ImpresorasMoviles.Add(printer);
        await Impresion.GuardarConfiguracion(config);
        _mobilePrinters.RemoveAll(x => x.Id == printer.Id);
        _mobilePrinters.Add(printer);
        // Points _config at the on-screen list so a later Save or Test keeps the USB printer.
        _config.ImpresorasMoviles = _mobilePrinters;
        if (!_printers.Contains(printer.Id)) _printers.Add(printer.Id);
        _notice = "Impresora USB guardada. Selecciónala para tickets o cocina y guarda los destinos.";
    }

    /// <summary>
    /// Separator width follows the paper: 58 mm gives 32 dashes, any other width gives 44.
    /// </summary>
    private string TicketPreview =>
        "SELNEVIK\n" + new string('-', _config.PapelTicketMm == 58 ? 32 : 44) +
        "\nFolio: V-000123\n2 x Producto\nTOTAL                 $120.00\n¡Gracias por su compra!";

    private string KitchenPreview =>
        "COMANDA DE PRUEBA\nMESA 4 · 12:30\n" + new string('-', _config.PapelCocinaMm == 58 ? 32 : 44) +
        "\n2 x Producto de ejemplo\nSin cebolla";

    protected override async Task OnInitializedAsync()
    {
        // In browser mode loading waits for OnAfterRenderAsync instead.
        if (!SoloDiagnostico && !EsNavegador) await Load();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Algunas impresoras USB requieren una abstracción del cliente y no pueden consultarse durante el
        // pre-renderizado servidor de Blazor.
        if (firstRender && EsNavegador && !SoloDiagnostico)
        {
            await Load();
            // Data loaded after a render is not shown until a re-render is requested.
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// A blank or whitespace name deletes the zone's entry instead of storing an empty printer.
    /// </summary>
    private void SetZonePrinter(Guid zoneId, string? printer)
    {
        _config.ImpresorasPorZonaCocina ??= new();
        if (string.IsNullOrWhiteSpace(printer))
            _config.ImpresorasPorZonaCocina.Remove(zoneId);
        else
            _config.ImpresorasPorZonaCocina[zoneId] = printer;
    }

    /// <summary>
    /// The size level from ResolverTamanoLetra is turned into a CSS pixel size for the preview.
    /// </summary>
    private string PreviewFont(string destino) => $"font-size:{DocumentoImpresionHtml.Pixeles(FontSizeFor(destino))}px";

    private int FontSizeFor(string destino) => _config.ResolverTamanoLetra(destino);

    /// <summary>
    /// Mobile printers are shown by Nombre, matched on Id ignoring case; any other entry is shown
    /// as its own text.
    /// </summary>
    private string PrinterLabel(string printer) =>
        _mobilePrinters.FirstOrDefault(x => x.Id.Equals(printer, StringComparison.OrdinalIgnoreCase))?.Nombre ?? printer ?? "";

    private void SetFontSize(string destino, string? value)
    {
        // Non-numeric input is ignored and the previous size stays; numbers are clamped, so "5"
        // becomes 3 and "0" becomes 1. Any destination other than "COCINA" sets the ticket size.
        if (!int.TryParse(value, out var tamano)) return;
        var normalizado = Math.Clamp(tamano, 1, 3);
        if (destino == "COCINA") _config.TamanoLetraCocina = normalizado;
        else _config.TamanoLetraTicket = normalizado;
    }

    private void SetZoneFont(Guid zona, string? value)
    {
        _config.TamanoLetraPorZonaCocina ??= new();
        // Unlike SetFontSize there is no clamping: "5" or an empty value removes the zone override
        // instead.
        if (int.TryParse(value, out var tamano) && tamano is >= 1 and <= 3)
            _config.TamanoLetraPorZonaCocina[zona] = tamano;
        else
            _config.TamanoLetraPorZonaCocina.Remove(zona);
    }

    private void SetZoneGrouping(Guid zona, string? value)
    {
        _config.ZonasCocinaImpresionPorPersona ??= new();
        // Only the value "persona" marks the zone for per-person printing; any other value unmarks
        // it.
        if (value == "persona") _config.ZonasCocinaImpresionPorPersona.Add(zona);
        else _config.ZonasCocinaImpresionPorPersona.Remove(zona);
    }

    /// <summary>
    /// Test recognizes the "COCINA:" prefix and reports the result as a zone test.
    /// </summary>
    private Task TestZone(Guid zoneId) => Test("COCINA:" + zoneId);

    private async Task Load()
    {
        _loading = true; _error = _notice = null;
        try
        {
            var printers = await Impresion.ObtenerImpresoras();
            _printers = printers.ToList();
            _config = await Impresion.ObtenerConfiguracion();
            _mobilePrinters = _config.ImpresorasMoviles ?? (_config.ImpresorasMoviles = new List<ImpresoraMovil>());
            _config.ImpresorasPorZonaCocina ??= new();
            // A saved ticket or kitchen printer missing from the list (compared ignoring case) is
            // replaced by the first listed printer, or by "" when there are none.
            if (!_printers.Contains(_config.ImpresoraTicket, StringComparer.OrdinalIgnoreCase))
                _config.ImpresoraTicket = _printers.FirstOrDefault() ?? "";
            if (!_printers.Contains(_config.ImpresoraCocina, StringComparer.OrdinalIgnoreCase))
                _config.ImpresoraCocina = _printers.FirstOrDefault() ?? "";
            var branches = await Api.GetSucursales();
            _sucursales = branches.Where(x => x.Activa).ToList();
            var capacidades = await Api.GetCapacidades();
            _restauranteHabilitado = capacidades.Any(x => x.Clave.Equals("RESTAURANTE", StringComparison.OrdinalIgnoreCase) && x.Disponible);
            // Only when no branch was saved: the principal active branch, otherwise the first
            // active one.
            if (_config.SucursalCajaId is null && _sucursales.Count > 0)
                _config.SucursalCajaId = (_sucursales.FirstOrDefault(x => x.EsPrincipal) ?? _sucursales[0]).Id;
            // Must follow the branch default above, because the registers are fetched for
            // SucursalCajaId.
            await LoadCajasTerminal();
            // Zones are fetched only when the RESTAURANTE capability is present and available.
            if (_restauranteHabilitado) await LoadZones();
            else _zones.Clear();
        }
        catch (Exception ex) { _error = ex.Message; }
        finally { _loading = false; }
    }

    private void AddMobilePrinter()
    {
        if (string.IsNullOrWhiteSpace(_mobileName) || string.IsNullOrWhiteSpace(_mobileAddress))
        {
            _error = "Captura nombre y dirección de la impresora.";
            return;
        }
        // Only "RED" printers keep the entered port.
        var printer = new ImpresoraMovil { Nombre = _mobileName.Trim(), Tipo = _mobileType, Direccion = _mobileAddress.Trim(), Puerto = _mobileType == "RED" ? _mobilePort : 0 };
        _mobilePrinters.Add(printer);
        // Adds the active mobile printer Ids to the list, dropping duplicates ignoring case, and
        // then selects the new printer for tickets.
        _printers = [.. _printers.Concat(_mobilePrinters.Where(x => x.Activa).Select(x => x.Id)).Distinct(StringComparer.OrdinalIgnoreCase)];
        _config.ImpresoraTicket = printer.Id;
        _notice = "Impresora agregada. Guarda la configuración para activarla.";
    }

    private void ToggleNetworkPrinterForm() => showNetworkPrinterForm = !showNetworkPrinterForm;

    private void RemovePrinter(ImpresoraMovil printer)
    {
        _mobilePrinters.Remove(printer);
        _config.ImpresorasMoviles = _mobilePrinters;
        _printers.RemoveAll(x => string.Equals(x, printer.Id, StringComparison.OrdinalIgnoreCase));

        // A selection may hold either the printer's Id or its Nombre, so both count as a match.
        bool Selects(string? value) =>
            string.Equals(value, printer.Id, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, printer.Nombre, StringComparison.OrdinalIgnoreCase);

        if (Selects(_config.ImpresoraTicket)) _config.ImpresoraTicket = "";
        if (Selects(_config.ImpresoraCocina)) _config.ImpresoraCocina = "";
        // The keys are copied to a list first because the dictionary cannot be changed while it is
        // being enumerated.
        foreach (var zona in _config.ImpresorasPorZonaCocina.Where(x => Selects(x.Value)).Select(x => x.Key).ToList())
            _config.ImpresorasPorZonaCocina.Remove(zona);
        foreach (var clave in _config.TamanoLetraPorImpresora.Keys.Where(Selects).ToList())
            _config.TamanoLetraPorImpresora.Remove(clave);

        _error = null;
        // Only memory has changed so far; nothing is stored until Save.
        _notice = $"Impresora «{printer.Nombre}» retirada. Selecciona otra si corresponde y guarda la configuración. Para deshacer, pulsa Actualizar lista antes de guardar.";
    }

    private async Task FindBluetooth()
    {
        // Returns without a message when the printing service does not implement
        // IImpresionDirecta.
        if (Impresion is not IImpresionDirecta directa) return;
        try
        {
            var printers = await directa.ObtenerBluetoothEmparejadas();
            // Devices whose address is already listed (ignoring case) are skipped, so repeated
            // scans add no duplicates.
            foreach (var printer in printers.Where(x => !_mobilePrinters.Any(y => y.Direccion.Equals(x.Direccion, StringComparison.OrdinalIgnoreCase))))
                _mobilePrinters.Add(printer);
            // Replaces the whole list with the system dialog entry followed by the active mobile
            // printers, dropping any other entries.
            _printers = [SystemPrinter, .. _mobilePrinters.Where(x => x.Activa).Select(x => x.Id)];
            _notice = printers.Count == 0 ? "No hay impresoras Bluetooth emparejadas. Empareja la impresora desde Ajustes de Android." : $"Se encontraron {printers.Count} dispositivos Bluetooth emparejados.";
        }
        catch (Exception ex) { _error = ex.Message; }
    }

    private async Task SucursalCajaCambio()
    {
        // A register chosen under the previous branch is cleared before that branch's registers
        // are reloaded.
        _config.CajaFisicaId = null;
        await LoadCajasTerminal();
    }

    private async Task LoadCajasTerminal()
    {
        // With no branch selected the register list is empty.
        _cajasTerminal = _config.SucursalCajaId is { } sucursalId
            ? await Api.GetCajas(sucursalId)
            : [];
    }

    private async Task LoadZones()
    {
        _zonesLoading = true;
        try
        {
            var zones = new List<ZonaImpresion>();
            // One request per branch in sequence; a failure on any branch discards every zone,
            // including those already fetched.
            foreach (var branch in _sucursales)
            {
                var response = await Api.GetZonasCocina(branch.Id);
                zones.AddRange(response.Select(zone => new ZonaImpresion(branch.Nombre, zone)));
            }
            _zones = zones;
        }
        catch (Exception ex)
        {
            _zones = [];
            _error = "No se pudieron cargar las zonas de cocina. Revisa la conexión e intenta actualizar la lista. " + ex.Message;
        }
        finally { _zonesLoading = false; }
    }

    private async Task Save()
    {
        _busy = true; _error = _notice = null;
        try
        {
            // Refuses to save a register that is not among the registers loaded for the selected
            // branch.
            if (_config.CajaFisicaId is { } cajaId &&
                !_cajasTerminal.Any(x => x.Id == cajaId))
                throw new InvalidOperationException("Selecciona una caja disponible en la sucursal elegida.");
            // Congelar los tamaños visibles para que el ticket se imprima con la misma altura vista en pantalla.
            _config.TamanoLetraTicket ??= _config.ResolverTamanoLetra("TICKET");
            // Fills only sizes that are still null.
            _config.TamanoLetraCocina ??= _config.ResolverTamanoLetra("COCINA");
            await Impresion.GuardarConfiguracion(_config);
            _notice = _config.CajaFisicaId is null
                ? "Impresoras guardadas. Si asignas una caja física, el POS la recordará automáticamente."
                : "Impresoras y caja física guardadas en este equipo.";
        }
        catch (Exception ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    private async Task Test(string destino)
    {
        _busy = true; _error = _notice = null;
        try
        {
            _config.TamanoLetraTicket ??= _config.ResolverTamanoLetra("TICKET");
            _config.TamanoLetraCocina ??= _config.ResolverTamanoLetra("COCINA");
            // Saving first makes the test print use the selections currently on screen.
            await Impresion.GuardarConfiguracion(_config);
            // Only "COCINA" gets the kitchen sample; every other destination, including "CAJON"
            // and "COCINA:" zone targets, gets the ticket lines.
            LineaImpresionPos[] texto = destino == "COCINA"
                ?
                [
                    new LineaImpresionPos("COMANDA DE PRUEBA", true, true),
                    new LineaImpresionPos("MESA 4 · 12:30"),
                    new LineaImpresionPos("2 x Café con piña y limón"),
                    new LineaImpresionPos("Sin cebolla")
                ]
                :
                [
                    new LineaImpresionPos("SELNEVIK", true, true),
                    new LineaImpresionPos("PRUEBA DE IMPRESIÓN", true, true),
                    new LineaImpresionPos("Folio: V-000123"), new LineaImpresionPos("Café, piña, limón, jalapeño"),
                    new LineaImpresionPos("áéíóú ÁÉÍÓÚ ñÑ ¿¡"), new LineaImpresionPos("TOTAL                 $120.00"),
                    new LineaImpresionPos("¡Gracias por su compra!", false, true)
                ];
            await Impresion.Imprimir(destino, texto);
            // "CAJON" reports a drawer command, the "COCINA:" prefix reports a zone test, and any
            // other destination reports a kitchen or ticket test.
            _notice = destino == "CAJON" ? "Comando de apertura enviado. Verifica el cajón. No se imprimió otro documento."
                : destino.StartsWith("COCINA:", StringComparison.OrdinalIgnoreCase) ? "Prueba enviada a la impresora configurada para esa zona."
                : "Prueba enviada a la impresora de " + (destino == "COCINA" ? "cocina" : "tickets y cuentas") + ". Verifica físicamente el papel.";
        }
        catch (Exception ex) { _error = ex.Message; }
        finally { _busy = false; }
    }
}
