namespace SelneVik.Shared.Dto;

/// <summary>
/// Módulo incluido en el plan.
/// </summary>
public sealed record ModuloPlanInfo(
    Guid Id,
    string Clave,
    string Nombre,
    string? Descripcion,
    bool Asignado);

/// <summary>
/// Disponible is its own field: this record never derives it from the plan, company and branch
/// flags it carries.
/// </summary>
public sealed record CapacidadModulo(
    string Clave,
    string Nombre,
    string? Descripcion,
    bool IncluidoEnPlan,
    bool AdicionalEmpresa,
    bool HabilitadoSucursal,
    bool Disponible);

/// <summary>
/// Módulo en el contexto de una empresa.
/// </summary>
public sealed record ModuloEmpresaInfo(
    Guid Id,
    string Clave,
    string Nombre,
    string? Descripcion,
    bool IncluidoEnPlan,
    bool Concedido,
    DateTime? VigenteDesde,
    DateTime? VigenteHasta);
