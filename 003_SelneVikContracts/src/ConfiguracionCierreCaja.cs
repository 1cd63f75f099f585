/*
 * Immutable record holding a single flag, PermitirConCuentasAbiertas, compared by value.
 */
namespace SelneVik.Contracts;

public sealed record ConfiguracionCierreCaja(
    bool PermitirConCuentasAbiertas);
