namespace SelneVik.Contracts;

/// <summary>
/// Una línea al “repetir otra vez” a partir de un ticket existente.
/// </summary>
public sealed record RepetirLineaDto(
    Guid ProductoId,
    string Nombre,
    decimal Cantidad,
    decimal Precio,
    string? Nota);

/// <summary>
/// Respuesta al “repetir otra vez”: la ruta, las líneas del pedido a repetir
/// y los avisos que haya que mostrar.
/// </summary>
public sealed record RepetirPedidoDto(
    string Ruta,
    List<RepetirLineaDto> Productos,
    List<string> Avisos);
