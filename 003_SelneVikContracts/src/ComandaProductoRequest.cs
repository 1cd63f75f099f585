/*
 * Positional record for one ProductoId with Cantidad and nullable Nota; NumeroComensal and the
 * nested ComandaModificadorRequest list default to null, so callers may leave them out.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SelneVik.Contracts;

public sealed record ComandaProductoRequest(
    Guid ProductoId,
    decimal Cantidad,
    string? Nota,
    int? NumeroComensal = null,
    List<ComandaModificadorRequest>? Modificadores = null);
