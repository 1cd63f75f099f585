using SelneVik.Contracts.Offline;
using SelneVik.Shared.Services;

namespace SelneVik.Shared.Dto;

/// <summary>
/// Cierre de mesa LOCAL al estar offline: la venta local con su ticket, su estado,
/// el error si lo hubo y, opcionalmente, el ticket de Central.
/// </summary>
public sealed record VentaGuardada(VentaLocal Venta, Ticket Ticket, string Estado, string Error, Ticket? Central = null);
