/*
 * Blazor code-behind taking a ticket and status as parameters, with an injected API client and
 * helpers for display text.
 */
using SelneVik.Contracts;
using SelneVik.Shared.Clients;
using SelneVik.Shared.Dto;
using Microsoft.AspNetCore.Components;

namespace SelneVik.Shared.Components;

public partial class TicketView : ComponentBase
{
    [Parameter] public Ticket? Ticket { get; set; }
    [Parameter] public string? Estatus { get; set; }

    [Inject] private PosApiClient Api { get; set; } = default!;

    /// <summary>
    /// Always two decimals, e.g. 12.5 gives "12.50".
    /// </summary>
    static string Fmt(decimal n) => n.ToString("0.00");

    /// <summary>
    /// Unknown payment codes are shown as given.
    /// </summary>
    static string NombreForma(string forma) => forma switch
    {
        "EFECTIVO" => "Efectivo",
        "TARJETA" => "Tarjeta",
        "TRANSFERENCIA" => "Transferencia",
        "MIXTO" => "Combinado",
        _ => forma
    };
}
