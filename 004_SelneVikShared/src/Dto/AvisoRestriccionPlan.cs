/*
 * Immutable notice record with a code and message, plus an optional module and a licence-expired
 * flag that defaults to false.
 */
namespace SelneVik.Shared.Dto;

public sealed record AvisoRestriccionPlan(
    string Codigo,
    string Mensaje,
    bool LicenciaVencida = false,
    string? Modulo = null);
