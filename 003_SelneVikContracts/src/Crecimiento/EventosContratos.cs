/*
 * Immutable records describing event data: a company's options nest branches that hold resources
 * with a capacity, an event's full details, and a quote request with total, deposit, validity
 * limit and optional conditions.
 */
namespace SelneVik.Contracts.Crecimiento;

public sealed record EventoOpciones(Guid EmpresaId,string Empresa,string ZonaHoraria,IReadOnlyList<SucursalEvento>Sucursales);
public sealed record SucursalEvento(Guid Id,string Nombre,IReadOnlyList<RecursoEvento>Recursos);
public sealed record RecursoEvento(Guid Id,string Nombre,int Capacidad);
/// <summary>
/// Inicio and Fin are plain DateTime values, and the zone name travels beside them as a separate
/// string.
/// </summary>
public sealed record EventoInfo(Guid Id,Guid SucursalId,Guid RecursoId,string ClienteNombre,string? Email,string Servicio,DateTime Inicio,DateTime Fin,int Invitados,string Estado,int VersionCotizacion,decimal TotalCotizado,decimal AnticipoRequerido,string? StripeCheckoutUrl,string ZonaHoraria,string CorreoEstadoCotizacion,string? ErrorCorreoCotizacion);
public sealed record CotizarEventoRequest(decimal Total,decimal Anticipo,DateTime VigenteHasta,string? Condiciones);
