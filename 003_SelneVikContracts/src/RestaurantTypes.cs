/*
 * Immutable records exchanged by a restaurant system: a kitchen-display order line, plus requests
 * to create areas and kitchen zones, assign products to a zone and update a table.
 */
namespace SelneVik.Contracts;

/// <summary>Línea para vista de cocina (KDS).</summary>
public sealed record CocinaLineaDto(
    Guid ComandaId,
    Guid DetalleId,
    Guid? MesaId,
    string Mesa,
    string Producto,
    decimal Cantidad,
    string Nota,
    DateTime EnviadoEn,
    string Estado,
    Guid? ZonaCocinaId = null,
    string ZonaCocina = "Cocina general")
{
    /// <summary>
    /// Init-only extras outside the positional constructor; a line built without setting them keeps
    /// zero, false or null.
    /// </summary>
    public decimal DescuentoPromocional { get; init; }
    public int? NumeroDiario { get; init; }
    public DateTime? FechaOperativa { get; init; }
    public bool NumeroLocal { get; init; }
    public int? NumeroComensal { get; init; }
    public string? ModificadoresTexto { get; init; }
}

public sealed record CrearAreaRestauranteRequest(string Nombre, int Orden = 0);

public sealed record CrearZonaCocinaRequest(string Nombre, int Orden = 0);

public sealed record AsignarProductoZonaCocinaRequest(Guid ZonaCocinaId);

/// <summary>
/// Batch form of the single assignment, pairing one kitchen zone with a list of product ids.
/// </summary>
public sealed record AsignarProductosZonaCocinaRequest(Guid ZonaCocinaId, List<Guid> ProductoIds);

public sealed record ActualizarMesaRestauranteRequest(int Capacidad, int Orden = 0);
