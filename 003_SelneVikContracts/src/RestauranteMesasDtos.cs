namespace SelneVik.Contracts;

public sealed record ZonaCocinaDto(Guid Id, string Nombre, int Orden, int ProductosAsignados);
public sealed record ProductoZonaCocinaDto(Guid ProductoId, string Producto, Guid ZonaCocinaId, string ZonaCocina);

/// <summary>
/// CodigoQr defaults to null, so callers may omit it; ComandaId and AbiertaEn are nullable.
/// </summary>
public sealed record MesaRestauranteDto(Guid Id, Guid AreaId, string Area, string Nombre, int Capacidad, int Orden, string Estado, Guid? ComandaId, int Cubiertos, decimal Total, DateTime? AbiertaEn, string? CodigoQr = null)
{
    /// <summary>
    /// Open accounts at the table, its main one included. Zero when the server does not send it.
    /// </summary>
    public int CuentasActivas { get; init; }
}
