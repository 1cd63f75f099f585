namespace SelneVik.Shared.Dto;

/// <summary>A supply-network provider as the platform administers it; saved back by Id.</summary>
public sealed record ProveedorAbastoAdmin(Guid Id, string Nombre, string Email, bool Activo);

/// <summary>A provider's offer as the platform administers it; saved back by Id.</summary>
public sealed record OfertaAbastoAdmin(Guid Id, Guid ProveedorRedId, string Nombre, string Unidad, decimal PrecioUnitario, bool Activo);

/// <summary>A commission charged to a provider, as the platform reviews it.</summary>
public sealed record CargoAbastoAdmin(Guid Id, Guid ProveedorRedId, string Proveedor, decimal Importe, string Estado, DateTime CreadoEn);
