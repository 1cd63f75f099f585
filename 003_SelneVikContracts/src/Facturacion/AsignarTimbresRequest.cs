/*
 * Immutable request record carrying a timbre quantity; Tipo defaults to "COMPRA".
 */
using System;

namespace SelneVik.Contracts.Facturacion;

public sealed record AsignarTimbresRequest(
    int Cantidad,
    string Tipo = "COMPRA",
    string? Referencia = null,
    string? Nota = null,
    DateTime? VigenciaHasta = null);
