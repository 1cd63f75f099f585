/*
 * Prints POS tickets and kitchen orders on Windows, with settings kept in a JSON file in app data.
 * Imprimir picks the printer from the destination, where "COCINA:<guid>" can select a kitchen
 * zone. Configured network printers get ESC/POS bytes over TCP. Other printers go through
 * ImprimirInterno on a worker thread, which reloads the settings, wraps lines to a character width
 * and draws them with System.Drawing on a page sized to the thermal paper. ImprimirTicket formats
 * a ticket at the matching width and sends it as TICKET.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Text.Json;
using SelneVik.Shared.Printing;

namespace SelneVik.Desktop.Services;

public sealed class WindowsImpresionPos : IImpresionPos, IImpresionDirecta
{
    public bool EsNativa => true;

    /// <summary>
    /// Merges installed Windows printers with the ids of active network printers, deduplicated
    /// case-insensitively and sorted, so both kinds appear in one list.
    /// </summary>
    public async Task<IReadOnlyList<string>> ObtenerImpresoras()
    {
        var configurada = await ObtenerConfiguracion();
        // Without Windows (and its spooler) no installed printer is listed.
        var instaladas = await Task.Run(() => (OperatingSystem.IsWindows() ? PrinterSettings.InstalledPrinters.Cast<string>() : [])
            .ToList());
        return instaladas
            .Concat(configurada.ImpresorasMoviles
                .Where(x => x.Activa)
                .Select(x => x.Id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x)
            .ToList();
    }

    public async Task<ConfiguracionImpresionPos> ObtenerConfiguracion()
    {
        // With no settings file, both ticket and kitchen use the Windows default printer (none
        // without Windows). Nothing is written until the settings are saved.
        if (!File.Exists(_configPath))
        {
            var predeterminada = OperatingSystem.IsWindows() ? new PrinterSettings().PrinterName : "";
            return new ConfiguracionImpresionPos
            {
                ImpresoraTicket = predeterminada,
                ImpresoraCocina = predeterminada
            };
        }

        try
        {
            var json = await File.ReadAllTextAsync(_configPath);
            var configuracion = JsonSerializer.Deserialize<ConfiguracionImpresionPos>(json, Json) ?? new();
            // Null collections in the JSON are replaced, so later lookups and Any calls on this
            // object do not meet null.
            configuracion.ImpresorasPorZonaCocina ??= [];
            configuracion.TamanoLetraPorImpresora ??= new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            configuracion.ImpresorasMoviles ??= [];
            return configuracion;
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException("No se pudo leer la configuración de impresoras. Guarda de nuevo los ajustes para repararla.", ex);
        }
    }

    /// <summary>
    /// Validation runs before the folder is created and the file is written, so rejected settings
    /// leave the existing file unchanged.
    /// </summary>
    public async Task GuardarConfiguracion(ConfiguracionImpresionPos configuracion)
    {
        Validar(configuracion);
        var carpeta = Path.GetDirectoryName(_configPath)!;
        Directory.CreateDirectory(carpeta);
        await File.WriteAllTextAsync(_configPath, JsonSerializer.Serialize(configuracion, Json));
    }

    public async Task Imprimir(string destino, IReadOnlyList<LineaImpresionPos> lineas)
    {
        var configuracion = await ObtenerConfiguracion();
        var cocina = destino.StartsWith("COCINA", StringComparison.OrdinalIgnoreCase);
        var printer = cocina ? configuracion.ImpresoraCocina : configuracion.ImpresoraTicket;
        // A destination such as "COCINA:<guid>" uses that zone's printer when the zone maps to a
        // non-blank name. Plain "COCINA", an unparsable id or an unmapped zone keeps
        // ImpresoraCocina.
        if (cocina && destino.IndexOf(':') is > 0 and var sep && Guid.TryParse(destino[(sep + 1)..], out var zona) &&
            configuracion.ImpresorasPorZonaCocina.TryGetValue(zona, out var impresoraZona) && !string.IsNullOrWhiteSpace(impresoraZona))
            printer = impresoraZona;

        // A printer id that matches a network printer, ignoring case, bypasses the Windows
        // spooler.
        var direct = configuracion.ImpresorasMoviles.FirstOrDefault(x => x.Id.Equals(printer, StringComparison.OrdinalIgnoreCase));
        if (direct is not null)
        {
            if (configuracion.EsHoja(destino))
                throw new InvalidOperationException("El formato carta/A4 requiere una impresora instalada en Windows; una impresora de red ESC/POS solo admite ticket térmico.");
            var size = configuracion.ResolverTamanoLetra(destino);
            var copies = cocina ? configuracion.CopiasCocina : configuracion.CopiasTicket;
            // Each copy opens its own connection and resends the whole buffer, one after another.
            for (var copy = 0; copy < copies; copy++)
                await EnviarRedAsync(direct, lineas, size, cocina ? configuracion.PapelCocinaMm : configuracion.PapelTicketMm, CancellationToken.None);
            return;
        }
        // Runs on the thread pool because ImprimirInterno blocks on loading settings and on the
        // synchronous Print call.
        await Task.Run(() => ImprimirInterno(destino, lineas));
    }

    public async Task ImprimirTicket(SelneVik.Shared.Dto.Ticket ticket)
    {
        var cfg = await ObtenerConfiguracion();
        // Characters per line: 96 for sheet format, 32 for 58 mm paper and 44 otherwise.
        var anchoTicket = cfg.EsHoja("TICKET") ? 96 : cfg.PapelTicketMm == 58 ? 32 : 44;
        await Imprimir("TICKET", FormateadorTicket.FormatearTicket(ticket, anchoTicket));
    }

    private void ImprimirInterno(string destino, IReadOnlyList<LineaImpresionPos> lineas)
    {
        // Settings are loaded again and waited on synchronously; callers reach this method through
        // Task.Run.
        var configuracion = ObtenerConfiguracion().GetAwaiter().GetResult();
        var cocina = destino.StartsWith("COCINA", StringComparison.OrdinalIgnoreCase);
        var printer = cocina ? configuracion.ImpresoraCocina : configuracion.ImpresoraTicket;
        if (cocina && destino.IndexOf(':') is > 0 and var sep && Guid.TryParse(destino[(sep + 1)..], out var zona) &&
            configuracion.ImpresorasPorZonaCocina.TryGetValue(zona, out var impresoraZona) && !string.IsNullOrWhiteSpace(impresoraZona))
            printer = impresoraZona;
        var paper = cocina ? configuracion.PapelCocinaMm : configuracion.PapelTicketMm;
        var printerFontSize = configuracion.ResolverTamanoLetra(destino);
        var copies = cocina ? configuracion.CopiasCocina : configuracion.CopiasTicket;
        if (string.IsNullOrWhiteSpace(printer))
            throw new InvalidOperationException($"Selecciona una impresora para {(cocina ? "cocina" : "tickets y cuentas")} en Configuración → Impresoras.");

        // Empty without Windows, so every non-network printer then fails the installed check
        // below.
        var installed = (OperatingSystem.IsWindows() ? PrinterSettings.InstalledPrinters.Cast<string>() : []).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var network = configuracion.ImpresorasMoviles.FirstOrDefault(x => x.Id.Equals(printer, StringComparison.OrdinalIgnoreCase));
        if (network is not null)
        {
            for (var copy = 0; copy < copies; copy++)
                EnviarRed(network, lineas, printerFontSize, paper);
            return;
        }
        // Network printers are matched first, so only spooler printers must be installed.
        if (!installed.Contains(printer))
            throw new InvalidOperationException($"La impresora «{printer}» ya no está instalada. Selecciona otra en Configuración → Impresoras.");

        var hoja = configuracion.EsHoja(destino);
        // Thermal width shrinks by 3 characters per font step above 1. Example: 80 mm at size 2
        // gives 44 - 3 = 41, and 58 mm at size 3 gives 32 - 6 = 26. Sheet format ignores the font
        // size.
        var chars = hoja ? 96 : (paper == 58 ? 32 : 44) - (printerFontSize - 1) * 3;
        var wrapped = lineas.SelectMany(line => Envolver(line, chars)).ToList();
        // PaperSize takes hundredths of an inch: 80 mm gives round(314.96) = 315, and 58 mm gives
        // 228.
        var heightHundredths = (int)Math.Round(paper / 25.4 * 100);
        // Estimated height in hundredths of an inch: 18 per wrapped line, plus 175 per QR line, 70
        // per image line and 170 overall, with 490 as the minimum. Example: 20 plain lines give
        // max(490, 530) = 530.
        var estimatedHeight = Math.Max(490, wrapped.Count * 18 + wrapped.Count(l => l.QrData is not null) * 175 + wrapped.Count(l => l.ImagenDataUri is not null) * 70 + 170);
        for (var copy = 0; copy < copies; copy++)
        {
            // One document per copy with Copies = 1, so the copy count is applied here and not by
            // the driver. StandardPrintController prints without a progress dialog.
            using var document = new PrintDocument { DocumentName = cocina ? "Comanda SELNEVIK" : "Ticket SELNEVIK", PrintController = new StandardPrintController() };
            document.PrinterSettings.PrinterName = printer!;
            document.PrinterSettings.Copies = 1;
            document.DefaultPageSettings.Margins = new Margins(8, 8, 8, 8);
            // Sheet format keeps the printer's default paper; thermal formats get a custom width
            // and the estimated height.
            if (!hoja)
                document.DefaultPageSettings.PaperSize = new PaperSize($"PRITERIA {paper} mm", heightHundredths, estimatedHeight);
            // Every line goes on one page, since Dibujar always ends the job after the first page.
            document.PrintPage += (_, e) => Dibujar(e, wrapped, printerFontSize);
            document.Print();
        }
    }

    private static void Dibujar(PrintPageEventArgs e, IReadOnlyList<LineaImpresionPos> lineas, int printerFontSize)
    {
        // Size 2 turns 8.5 pt into about 10.4 pt and size 3 into about 12.6 pt; any other value
        // keeps scale 1.
        var scale = printerFontSize switch { 2 => 1.22F, 3 => 1.48F, _ => 1F };
        using var regular = new Font("Arial", 8.5F * scale, FontStyle.Regular, GraphicsUnit.Point);
        using var bold = new Font("Arial", 9F * scale, FontStyle.Bold, GraphicsUnit.Point);
        using var brush = new SolidBrush(Color.Black);
        using var format = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Near, Trimming = StringTrimming.Word };
        var graphics = e.Graphics ?? throw new InvalidOperationException("Windows no pudo abrir el contexto gráfico de la impresora.");
        // y moves down after each item, so items stack from the top margin in list order.
        var y = (float)e.MarginBounds.Top;
        foreach (var line in lineas)
        {
            if (line.ImagenDataUri is not null)
            {
                using var image = CargarImagen(line.ImagenDataUri);
                if (image is not null)
                {
                    const int maximoAlto = 62;
                    // The image fits both the margin width and 62 units of height. Example:
                    // 400×100 in a 270-wide margin gives min(0.675, 0.62) = 0.62, so it is drawn
                    // 248×62.
                    var ratio = Math.Min((float)e.MarginBounds.Width / image.Width, maximoAlto / (float)image.Height);
                    var width = image.Width * ratio;
                    var height = image.Height * ratio;
                    graphics.DrawImage(image, e.MarginBounds.Left + (e.MarginBounds.Width - width) / 2, y, width, height);
                    y += height + 5;
                }
                // An image-only line stops here; a line that also has text or QR data is drawn
                // below the image.
                if (string.IsNullOrEmpty(line.Texto) && line.QrData is null) continue;
            }
            if (!string.IsNullOrWhiteSpace(line.QrData))
            {
                using var qr = CargarImagen(ImagenQr.DataUri(line.QrData));
                if (qr is not null)
                {
                    var qrSize = Math.Min(e.MarginBounds.Width, 160);
                    graphics.DrawImage(qr, e.MarginBounds.Left + (e.MarginBounds.Width - qrSize) / 2, y, qrSize, qrSize);
                    y += qrSize + 8;
                }
                // A QR line never draws its text, even when the QR image fails to load.
                continue;
            }
            var font = line.Negrita ? bold : regular;
            var size = graphics.MeasureString(line.Texto, font, e.MarginBounds.Width);
            format.Alignment = line.Centrada ? StringAlignment.Center : StringAlignment.Near;
            graphics.DrawString(line.Texto, font, brush, new RectangleF(e.MarginBounds.Left, y, e.MarginBounds.Width, size.Height + 2), format);
            // Advances by at least one font line height, so empty text still leaves a gap.
            y += Math.Max(size.Height, font.GetHeight(graphics)) + 2;
        }
        e.HasMorePages = false;
    }

    /// <summary>
    /// Breaks text longer than max at the last space within the first max characters, and cuts at
    /// max when that space lies before max/2. Example: max 10 and "abcd efghijklmno" give space
    /// index 4 &lt; 5, so the pieces are "abcd efghi" and "jklmno". Each piece keeps the line's
    /// other properties.
    /// </summary>
    private static IEnumerable<LineaImpresionPos> Envolver(LineaImpresionPos line, int max)
    {
        if (line.Texto.Length <= max)
        {
            yield return line;
            yield break;
        }
        string restante = line.Texto;
        while (restante.Length > max)
        {
            var corte = restante.LastIndexOf(' ', max - 1, max);
            if (corte < max / 2) corte = max;
            yield return line with { Texto = restante[..corte].TrimEnd() };
            restante = restante[corte..].TrimStart();
        }
        if (restante.Length > 0) yield return line with { Texto = restante };
    }

    /// <summary>
    /// Accepts only base64 data URIs. Other input, bad base64 or unreadable image data returns
    /// null, so the caller skips the image. Copying into a new Bitmap lets the image outlive the
    /// disposed stream.
    /// </summary>
    private static Image? CargarImagen(string? dataUri)
    {
        if (string.IsNullOrWhiteSpace(dataUri)) return null;
        var coma = dataUri.IndexOf(',');
        if (coma < 0 || !dataUri[..coma].EndsWith(";base64", StringComparison.OrdinalIgnoreCase)) return null;
        try
        {
            using var ms = new MemoryStream(Convert.FromBase64String(dataUri[(coma + 1)..]));
            using var original = Image.FromStream(ms);
            return new Bitmap(original);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or OutOfMemoryException) { return null; }
    }

    /// <summary>
    /// Saved settings need TERMICO or CARTA, 58 or 80 mm paper, 1–5 copies, font sizes 1–3, and
    /// network printers with a name, an address, type RED and a port from 1 to 65535.
    /// </summary>
    private static void Validar(ConfiguracionImpresionPos c)
    {
        if (c.FormatoTicket is not "TERMICO" and not "CARTA" || c.FormatoCocina is not "TERMICO" and not "CARTA" ||
            c.PapelTicketMm is not 58 and not 80 || c.PapelCocinaMm is not 58 and not 80)
            throw new InvalidOperationException("Selecciona formato térmico o carta/A4 y un ancho térmico válido.");
        if (c.CopiasTicket is < 1 or > 5 || c.CopiasCocina is < 1 or > 5)
            throw new InvalidOperationException("Selecciona entre 1 y 5 copias.");
        // A null font-size map is replaced on the object being saved, so it is written as an empty
        // map.
        c.TamanoLetraPorImpresora ??= new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (c.TamanoLetraPorImpresora.Values.Any(x => x is < 1 or > 3))
            throw new InvalidOperationException("El tamaño de letra debe ser regular, mediano o grande.");
        if (c.ImpresorasMoviles.Any(x => string.IsNullOrWhiteSpace(x.Nombre) ||
                string.IsNullOrWhiteSpace(x.Direccion) || x.Tipo != "RED" || x.Puerto is < 1 or > 65535))
            throw new InvalidOperationException("Completa nombre, IP y puerto válido para cada impresora de red.");
    }

    /// <summary>
    /// No Bluetooth printers are offered here; the result is always empty.
    /// </summary>
    public Task<IReadOnlyList<ImpresoraMovil>> ObtenerBluetoothEmparejadas() =>
        Task.FromResult<IReadOnlyList<ImpresoraMovil>>(Array.Empty<ImpresoraMovil>());

    /// <summary>
    /// A port of 0 or less falls back to 9100. Lines are encoded to ESC/POS with the printer's text
    /// encoding and paper width, and the buffer is written on one connection.
    /// </summary>
    private static void EnviarRed(ImpresoraMovil printer, IEnumerable<LineaImpresionPos> lines, int size, int papel)
    {
        using var tcp = new System.Net.Sockets.TcpClient();
        tcp.Connect(printer.Direccion, printer.Puerto <= 0 ? 9100 : printer.Puerto);
        using var stream = tcp.GetStream();
        var buffer = CodificadorEscPos.Crear(lines, size, imagenNativa: ImagenEscPosNativa.Codificar, codificacionTexto: printer.CodificacionTexto, papelMm: papel);
        stream.Write(buffer);
        stream.Flush();
    }

    /// <summary>
    /// Works like EnviarRed but asynchronously, with one three-second limit shared by connect,
    /// write and flush.
    /// </summary>
    private static async Task EnviarRedAsync(ImpresoraMovil printer, IEnumerable<LineaImpresionPos> lines, int size, int papel, CancellationToken ct)
    {
        using var tcp = new System.Net.Sockets.TcpClient();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(3));
        await tcp.ConnectAsync(printer.Direccion, printer.Puerto <= 0 ? 9100 : printer.Puerto, timeout.Token);
        await using var stream = tcp.GetStream();
        var buffer = CodificadorEscPos.Crear(lines, size, imagenNativa: ImagenEscPosNativa.Codificar, codificacionTexto: printer.CodificacionTexto, papelMm: papel);
        await stream.WriteAsync(buffer, timeout.Token);
        await stream.FlushAsync(timeout.Token);
    }
    /// <summary>
    /// Read on every print call, so saved changes apply to the next job.
    /// </summary>
    private readonly string _configPath = Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "impresion-pos.json");
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reading; output is indented.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
}
