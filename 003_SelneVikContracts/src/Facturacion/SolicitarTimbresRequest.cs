/*
 * Records for a client asking for timbres by quantity or package, the stored request's state and
 * timestamps, an admin resolution driven by an Accion string, and a payment URL.
 */
using System;

namespace SelneVik.Contracts.Facturacion;

public sealed record SolicitarTimbresRequest(
    int Cantidad,
    string? Nota = null,
    Guid? PaqueteId = null,
    decimal? TotalConfirmado = null);

public sealed record SolicitudTimbresInfo(
    Guid Id,
    int Cantidad,
    string Estado,
    string? NotaCliente,
    string? NotaAdmin,
    DateTime CreadoEn,
    DateTime? ResueltaEn);

public sealed record ResolverSolicitudTimbresRequest(
    string Accion,
    string? Nota = null,
    DateTime? VigenciaHasta = null);

public sealed record PagoTimbresEnlace(string Url);
