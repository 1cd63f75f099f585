using System;

namespace SelneVik.Contracts.Crecimiento;

/// <summary>Información de marketing de un cliente.</summary>
public sealed record ClienteMarketingInfo(
    Guid Id,
    string? Nombre,
    string? Email,
    bool AceptaMarketing,
    DateTime? ConsentimientoEn,
    string? OrigenConsentimiento);
