/*
 * Immutable records for confirming an email code and for registering; the registration result
 * carries only a Guid.
 */
namespace SelneVik.Shared.Dto;

public sealed record ConfirmarCorreoProveedorRedRequest(
    Guid ProveedorId,
    string Codigo);

public sealed record RegistroProveedorRedRequest(
    string Nombre,
    string Rfc,
    string Administrador,
    string Email,
    string Password);

public sealed record RegistroProveedorRedResultado(Guid ProveedorId);
