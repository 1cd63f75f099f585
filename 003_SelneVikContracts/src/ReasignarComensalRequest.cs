/*
 * Single-value record whose NumeroComensal is nullable, so a request may carry null instead of a
 * number.
 */
using SelneVik.Contracts;

namespace SelneVik.Contracts;

public sealed record ReasignarComensalRequest(int? NumeroComensal);
