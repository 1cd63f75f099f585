namespace SelneVik.Shared.Printing;

/// <summary>
/// USB host diagnostics of the Android printing service: list the devices, ask Android for
/// permission and send the ESC/POS test ticket to one bulk OUT endpoint. Clave is the key Android
/// gives the device.
/// </summary>
public interface IDiagnosticoUsbAndroid
{
    Task<InventarioUsbAndroid> EnumerarUsb(CancellationToken ct);
    Task<bool> SolicitarPermisoUsb(string clave, CancellationToken ct);
    Task<ResultadoPruebaUsbAndroid> ProbarUsb(string clave, int interfaz, int alternativa, int endpoint, CancellationToken ct);
}

public sealed class InventarioUsbAndroid
{
    /// <summary>Whether the app declares the android.hardware.usb.host feature.</summary>
    public bool HostUsbDeclarado { get; set; }
    public List<DispositivoUsbAndroid> Dispositivos { get; set; } = [];
}

public sealed class DispositivoUsbAndroid
{
    public string Clave { get; set; } = "";
    public string? Nombre { get; set; }
    public string? Fabricante { get; set; }
    public string? Modelo { get; set; }
    public int VendorId { get; set; }
    public int ProductId { get; set; }
    public bool TienePermiso { get; set; }
    public List<InterfazUsbAndroid> Interfaces { get; set; } = [];
}

public sealed class InterfazUsbAndroid
{
    public int Id { get; set; }
    public int Alternativa { get; set; }
    public int Clase { get; set; }
    public int Subclase { get; set; }
    public int Protocolo { get; set; }
    /// <summary>A printer (class 7) or vendor-specific (255) interface with a bulk OUT endpoint.</summary>
    public bool PermitePrueba { get; set; }
    public List<EndpointUsbAndroid> Endpoints { get; set; } = [];
}

public sealed class EndpointUsbAndroid
{
    public int Direccion { get; set; }
    public bool Salida { get; set; }
    /// <summary>USB transfer type: 0 control, 1 isochronous, 2 bulk, 3 interrupt.</summary>
    public int Tipo { get; set; }
    public int TamanoPaquete { get; set; }
}
