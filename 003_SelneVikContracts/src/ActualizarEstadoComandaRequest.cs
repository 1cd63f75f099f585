/*
 * Positional record carrying a single Estado string, compared by value like any record.
 */
using System.Text.Json.Serialization;

namespace SelneVik.Contracts;

public sealed record ActualizarEstadoComandaRequest(
    string Estado);
