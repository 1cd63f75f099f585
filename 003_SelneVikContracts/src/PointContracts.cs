/*
 * Immutable records wrapping an operation Guid, a URL and an order id.
 */
using System;

namespace SelneVik.Contracts;

public record PointOperation(Guid OperacionId);
public record PointLink(string Url);
public record PointRecovery(string OrderId);
