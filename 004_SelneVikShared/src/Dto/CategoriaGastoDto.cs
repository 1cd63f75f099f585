namespace SelneVik.Shared.Dto;

/// <summary>
/// Expense category offered when a purchase is paid; only active ones are listed for new
/// purchases.
/// </summary>
public sealed record CategoriaGastoDto(Guid Id, string Nombre, bool Activa);
