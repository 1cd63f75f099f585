namespace SelneVik.Contracts;

/// <summary>Comanda (orden) de una mesa/ticket.</summary>
public sealed record ComandaDto(
    Guid Id, Guid SucursalId, Guid? MesaId, string? Mesa, int Cubiertos, string Estado, DateTime AbiertaEn, string? Nota, decimal Total,
    List<ComandaLineaDto> Lineas,
    DateTime? CuentaSolicitadaEn = null,
    /// <summary>Todas las mesas integradas en la cuenta maestra cuando hay fusión/combinación operativa.</summary>
    List<Guid>? MesaIds = null,
    string? CodigoAccesoQr = null,
    List<CortesiaProductoLinea>? Cortesias = null,
    string? MotivoCortesias = null)
{
    /// <summary>Descuento comercial aplicado a la comanda. No sustituye a cortesías operativas.</summary>
    public decimal DescuentoPromocional { get; init; }

    /// <summary>Número diario visible en órdenes QR multitenant.</summary>
    public int? NumeroDiario { get; init; }

    /// <summary>Fecha operativa del número diario en zona horaria del negocio.</summary>
    public DateTime? FechaOperativa { get; init; }

    /// <summary>True cuando el número de la orden se asignó localmente como fallback.</summary>
    public bool NumeroLocal { get; init; }

    /// <summary>Canal comercial del pedido.</summary>
    public Guid? CanalPedidoId { get; init; }

    public string? CanalPedido { get; init; }

    /// <summary>
    /// When a payload omits them, these status strings keep their initializer values instead of
    /// null, so absent fields read as an open, unpaid table order.
    /// </summary>
    public string TipoAtencion { get; init; } = "MESA";

    public string EstadoCuenta { get; init; } = "ABIERTA";

    public string EstadoPago { get; init; } = "PENDIENTE";

    public string EstadoPreparacion { get; init; } = "PENDIENTE";

    public string EstadoOcupacion { get; init; } = "NO_APLICA";
}

public sealed record CortesiaProductoLinea(Guid LineaId, decimal Cantidad);

/// <summary>
/// One reason covers every listed product, matching the single MotivoCortesias carried on
/// ComandaDto.
/// </summary>
public sealed record CortesiasProductosRequest(List<CortesiaProductoLinea> Productos, string Motivo);

/// <summary>
/// Nothing here bounds Cubiertos, so zero or negative guest counts pass through.
/// </summary>
public sealed record AbrirMesaRequest(Guid SucursalId, Guid MesaId, int Cubiertos);
