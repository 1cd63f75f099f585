namespace SelneVik.Contracts;

/// <summary>
/// Carta que ve un cliente de un QR de pedido para llevar: datos de la sucursal, productos
/// y, si aplica, el horario en que se toman pedidos.
/// </summary>
public sealed record PedidoQrRecogerMenuDto(
    string Empresa,
    string? LogotipoUrl,
    string Sucursal,
    string? Direccion,
    string? Telefono,
    string? Moneda, List<PedidoQrRecogerProductoDto> Productos,
    string? Pais = null,
    string? Estado = null,
    string? Ciudad = null,
    string? Fraccionamiento = null,
    string? CodigoPostal = null,
    string? FondoUrl = null,
    bool AceptaPedidos = true,
    string? MensajeHorario = null,
    HorarioPedidosQr? Horario = null);

/// <summary>Ventana semanal en que se toman pedidos para recoger.</summary>
public sealed class HorarioPedidosQr
{
    /// <summary>Cadena IANA de la zona horaria del restaurante (p. ej. America/Mexico_City).</summary>
    public string ZonaHoraria { get; set; } = "America/Mexico_City";

    /// <summary>Siete entradas, una por día (Dia de 0 a 6).</summary>
    public List<DiaPedidosQr> Dias { get; set; } =
        Enumerable.Range(0, 7).Select(d => new DiaPedidosQr { Dia = d }).ToList();

    /// <summary>
    /// Defaults to false, while Habilitado defaults to true.
    /// </summary>
    public bool RestringirHorario { get; set; }

    public bool Habilitado { get; set; } = true;
}

/// <summary>Horario de un día de la semana.</summary>
public sealed class DiaPedidosQr
{
    /// <summary>
    /// Ranges from 0 to 6. The default Dias list puts the entry for d at index d, so list position
    /// and Dia match only while that list is not replaced or reordered.
    /// </summary>
    public int Dia { get; set; }
    /// <summary>
    /// Each day defaults to open from 09:00 to 22:00, so a new HorarioPedidosQr starts with seven
    /// identical days.
    /// </summary>
    public bool Abierto { get; set; } = true;

    /// <summary>HH:mm (24h).</summary>
    public string Desde { get; set; } = "09:00";

    /// <summary>HH:mm (24h).</summary>
    public string Hasta { get; set; } = "22:00";
}
