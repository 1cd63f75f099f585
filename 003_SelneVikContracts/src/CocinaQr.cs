namespace SelneVik.Contracts;

// --- Gestión para despachadores ---

public sealed record CocinaQrConfig(bool Habilitado = false, string? Version = null);

/// <summary>
/// Points at a single order item: the order id plus the detail id inside it.
/// </summary>
public sealed record CocinaQrSolicitud(Guid ComandaId, Guid DetalleId);

public sealed record CocinaQrEnlace(string Url);

// --- Confirmación desde el teléfono ---

/// <summary>Confirmación enviada por el teléfono QR.</summary>
public sealed record CocinaQrConfirmacion(string Token);

/// <summary>Respuesta pública tras confirmar; sin precios.</summary>
public sealed record CocinaQrResultado(Guid EmpresaId, Guid SucursalId, string Producto, decimal Cantidad, bool YaEstabaLista);
