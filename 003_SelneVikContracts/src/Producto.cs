namespace SelneVik.Contracts;

/// <summary>
/// Fusiona un producto duplicado dentro del producto principal.
/// </summary>
public sealed record FusionarProductosRequest(Guid ProductoPrincipalId, Guid ProductoDuplicadoId);

/// <summary>Cuántos registros se reasignaron al producto principal.</summary>
public sealed record FusionarProductosResponse(Guid ProductoPrincipalId, Guid ProductoDuplicadoId, int RegistrosReasignados);
