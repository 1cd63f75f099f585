using System;

namespace SelneVik.Contracts;

/// <summary>
/// Estado no sensible de la clave de empresa.
/// </summary>
public sealed record EstadoClaveGroqEmpresa(
    bool Configurada,
    string? Terminacion,
    DateTime? ActualizadaEn,
    bool Legible,
    bool ClaveGeneralDisponible);

/// <summary>
/// Holds the full key, unlike EstadoClaveGroqEmpresa, which exposes only Terminacion.
/// </summary>
public sealed record GuardarClaveGroqEmpresa(string ApiKey);
