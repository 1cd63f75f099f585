using SelneVik.Shared.Dto;
using SelneVik.Shared.Printing;

namespace SelneVik.Shared.Reports;

/// <summary>The name under which the desktop app asks for FormateadorTicket.</summary>
public static class TicketFormatter
{
    public static IReadOnlyList<LineaImpresionPos> FormatearTicket(Ticket t, int width) => FormateadorTicket.FormatearTicket(t, width);
}
