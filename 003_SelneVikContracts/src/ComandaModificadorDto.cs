/*
 * Positional record pairing an OpcionId with Nombre and Cantidad; PrecioAdicional defaults to zero
 * when omitted.
 */
using System;
using System.Text.Json.Serialization;

namespace SelneVik.Contracts;

public sealed record ComandaModificadorDto(
    Guid OpcionId,
    string Nombre,
    decimal Cantidad,
    decimal PrecioAdicional = 0);
