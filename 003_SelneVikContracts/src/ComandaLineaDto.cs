namespace SelneVik.Contracts;

/// <summary>
/// Línea de artículo ligada a la comanda de una mesa.
/// </summary>
public sealed record ComandaLineaDto(
    Guid Id,
    Guid ProductoId,
    string Producto,
    decimal Cantidad,
    decimal PrecioUnitario,
    decimal Importe,
    string Nota,
    string Estado,
    DateTime AgregadoEn,
    decimal TasaIva = 0m,
    // Sprint 102: dup INTENCIONAL para routing cocina/bar/barra sin lookup del producto. Puede
    // ser null en líneas legacy o si el producto no tiene zona ligada.
    Guid? ZonaCocinaId = null,
    // Sprint 197: Unidad de medida del producto al momento de cargar la línea.
    string UnidadMedida = "Sin unidad")
{
    /// <summary>
    /// Sprint 175 (T192-5): descripción de la promoción que aplicó al momento de POST /pedidos
    /// (Combo / 2x1 / %). Null si no aplicó ninguna.
    /// </summary>
    public string? PromocionAplicada { get; init; }

    /// <summary>
    /// Sprint 175 (T192-6): si esta línea fue agregada desde un pedido previo del Portal del
    /// Cliente (QR-mesa), guarda el <c>PedidoPortal.Id</c> origen. Null para líneas de meseros.
    /// </summary>
    public Guid? PedidoPortalId { get; init; }

    /// <summary>
    /// Sprint 197 (T197 - confirmacion del mesero tras entrega): timestamp en que el mesero marco la
    /// línea como entregada en mesa. Null si el mesero aun no confirma.
    /// </summary>
    public DateTime? MeseroEnteradoEn { get; init; }

    /// <summary>
    /// T210: número de comensal de la mesa al que corresponde la línea (1..NumComensales). Null o 0 =
    /// compartido (entrada/postre/café o cualquier plato sin repartir).
    /// </summary>
    public int? NumeroComensal { get; init; }

    /// <summary>
    /// Service area the line was taken for. Null when none was recorded.
    /// </summary>
    public Guid? AreaServicioId { get; init; }

    /// <summary>
    /// The record's value equality compares this list by reference, so two lines with the same
    /// modifiers in different list instances are not equal, and the generated ToString shows the
    /// list type rather than its items. It starts as an empty list, but an initializer can still
    /// set it to null.
    /// </summary>
    public List<ComandaModificadorDto> Modificadores { get; init; } = [];
}
