/*
 * Positional record holding an OpcionId and a Cantidad that defaults to one when the caller omits
 * it.
 */
using System;
using System.Text.Json.Serialization;

namespace SelneVik.Contracts;

public sealed record ComandaModificadorRequest(
    Guid OpcionId,
    decimal Cantidad = 1);
