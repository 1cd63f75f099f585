/*
 * Immutable positional records carrying consent choices, campaign summaries, previews and send
 * counts, and event requests, comparing by value.
 */
using System;

namespace SelneVik.Contracts.Crecimiento;

public sealed record ConsentimientoRequest(bool Acepta, string Origen);

public sealed record CampanaInfo(Guid Id, string Nombre, string Asunto, string Estado,
    int Destinatarios, int Aceptados, int Fallidos, DateTime CreadoEn);

public sealed record CampanaDisenoPreview(string Asunto, string Html);
public sealed record CampanaPreview(int Elegibles, int YaEnviados);
public sealed record EnviarCampanaResult(int Elegibles, int Aceptados, int Fallidos);

/// <summary>
/// Invitados defaults to 1 when a caller omits it, while Email, Telefono, Servicio and Notas are
/// nullable.
/// </summary>
public sealed record SolicitudEventoRequest(
    Guid EmpresaId, Guid SucursalId, Guid RecursoId,
    string ClienteNombre, string? Email, string? Telefono,
    string? Servicio, string? Notas, DateTime Inicio, DateTime Fin, int Invitados = 1);
