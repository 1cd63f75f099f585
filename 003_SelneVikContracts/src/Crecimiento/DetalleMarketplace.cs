namespace SelneVik.Contracts.Crecimiento;

/// <summary>Empresa publica, con sus comentarios.</summary>
public sealed record DetalleMarketplace(
    NegocioMarketplace Negocio,
    IReadOnlyList<ComentarioMarketplaceInfo> Comentarios);
