namespace SelneVik.Contracts.Crecimiento;

/// <summary>Solicitud publica para dejar un comentario en el marketplace.</summary>
public sealed record ComentarioMarketplaceRequest(string Nombre, string Texto, string? SitioWeb = null);

/// <summary>Resumen de un comentario hecho a una empresa del marketplace.</summary>
public sealed record ComentarioMarketplaceInfo(
    Guid Id,
    string Nombre,
    string Texto,
    DateTime CreadoEn,
    string Estado,
    string? Respuesta);

/// <summary>Aprobacion o respuesta que da la propia empresa a un comentario recibido.</summary>
public sealed record ModerarComentarioMarketplaceRequest(string Estado, string? Respuesta);
