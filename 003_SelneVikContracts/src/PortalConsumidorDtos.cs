/*
 * Immutable positional records for the consumer portal: inputs carry email, name, code or token as
 * plain strings, while outputs carry Guid ids, a DateTime expiry and availability flags.
 */
using System;

namespace SelneVik.Contracts;

public sealed record ConsumidorDto(Guid Id, string Nombre, string Email);

public sealed record SolicitarAccesoConsumidor(string Email, string Nombre);

public sealed record VerificarAccesoConsumidor(Guid SolicitudId, string Codigo);

public sealed record SolicitudAccesoDto(Guid Id, string Mensaje);

/// <summary>
/// Nests a full ConsumidorDto, so a session result also delivers the consumer's id, name and email.
/// </summary>
public sealed record SesionConsumidorDto(string Token, DateTime ExpiraEn, ConsumidorDto Consumidor);

public sealed record PortalDisponibleDto(bool Habilitado, bool CorreoDisponible);

public sealed record FavoritoRequest(string Token, string Modalidad);
