/*
 * Immutable profile snapshot: name, email, active flag and an optional email-confirmation
 * timestamp.
 */
namespace SelneVik.Shared.Dto;

public sealed record PerfilProveedorRedDto(Guid Id, string Nombre, string Email, bool Activo, DateTime? EmailConfirmadoEn);
