/*
 * Lists the sales saved on this device, newest first, and lets the user send pending ones to the
 * server and view or print a sale's local or central ticket. Refrescar copies Local.Ventas into
 * ventas when the page starts and after each successful sync. Enviar runs the sync and puts any
 * failure message in error. The ticket field is set by the row buttons and read by the render,
 * which shows it with a print button.
 */
using SelneVik.Offline;
using SelneVik.Shared.Clients;
using SelneVik.Shared.Components;
using SelneVik.Shared.Dto;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace SelneVik.Desktop.Components.Pages;

[Route("/sincronizacion")]
public class Sincronizacion : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private LocalPos Local { get; set; } = default!;
    [Inject] private PosApiClient Api { get; set; } = default!;
    /// <summary>
    /// Set only while Enviar awaits the sync; it disables the sync button so a second click cannot
    /// start another run.
    /// </summary>
    private bool enviando;
    /// <summary>
    /// Message from the last failed sync, shown in an alert paragraph; Enviar clears it when a new
    /// attempt starts.
    /// </summary>
    private string? error;
    private List<VentaGuardada> ventas = new();
    /// <summary>
    /// Ticket shown above the table; it stays null until a row button is pressed, and Refrescar
    /// leaves it unchanged.
    /// </summary>
    private Ticket? ticket;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<h1>Ventas guardadas en este equipo</h1>\r\n");
        builder.AddMarkupContent(1, "<p><a href=\"sincronizacion/restaurante\">Cotejar cuentas de Restaurante →</a></p>\r\n");
        builder.AddMarkupContent(2, "<p>Las ventas pendientes y con conflicto permanecen en SQLite. No vuelvas a cobrarlas. Sincroniza con la misma cuenta que las registró antes del cierre de caja.</p>\r\n");
        builder.AddMarkupContent(3, "<p>El folio L- identifica el ticket local. El servidor asigna otro folio al confirmar la sincronización.</p>\r\n");

        builder.OpenElement(4, "button");
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Refrescar));
        builder.AddContent(6, "Actualizar lista");
        builder.CloseElement();
        builder.AddMarkupContent(7, "\r\n");

        builder.OpenElement(8, "button");
        // Blazor re-renders when Enviar first yields, so the button is disabled for the whole
        // await.
        builder.AddAttribute(9, "disabled", enviando);
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Enviar));
        builder.AddContent(11, "Sincronizar pendientes");
        builder.CloseElement();

        if (error is not null)
        {
            builder.OpenElement(12, "p");
            builder.AddAttribute(13, "role", "alert");
            builder.AddContent(14, error);
            builder.CloseElement();
        }

        if (ticket is not null)
        {
            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Imprimir));
            builder.AddContent(17, "Imprimir");
            builder.CloseElement();
            builder.OpenComponent<TicketView>(18);
            builder.AddComponentParameter(19, "Ticket", ticket);
            builder.CloseComponent();
        }

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "table-scroll");
        builder.OpenElement(22, "table");
        builder.AddMarkupContent(23, "<thead><tr><th>Fecha</th><th>Folio local</th><th>Pago</th><th>Total</th><th>Estado</th><th>Detalle</th><th></th></tr></thead>");
        builder.OpenElement(24, "tbody");
        foreach (var v in ventas)
        {
            builder.OpenElement(25, "tr");

            builder.OpenElement(26, "td");
            // Converts the stored date to the machine's time zone and formats it with the current
            // culture's short date and time pattern.
            builder.AddContent(27, v.Ticket.Fecha.ToLocalTime().ToString("g"));
            builder.CloseElement();

            builder.OpenElement(28, "td");
            builder.AddContent(29, v.Ticket.Folio);
            builder.AddMarkupContent(30, "<br>Central: ");
            // While Central is null, the cell shows the local folio followed by "Pendiente" in
            // place of a server folio.
            builder.AddContent(31, v.Central?.Folio ?? "Pendiente");
            builder.CloseElement();

            builder.OpenElement(32, "td");
            builder.AddContent(33, v.Ticket.FormaPago);
            builder.CloseElement();

            builder.OpenElement(34, "td");
            builder.AddContent(35, v.Ticket.Total.ToString("C"));
            builder.CloseElement();

            builder.OpenElement(36, "td");
            builder.AddContent(37, v.Estado);
            builder.CloseElement();

            builder.OpenElement(38, "td");
            builder.AddContent(39, v.Error);
            builder.CloseElement();

            builder.OpenElement(40, "td");
            builder.OpenElement(41, "button");
            // Each iteration captures its own v, so this button selects that row's local ticket.
            builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ticket = v.Ticket; }));
            builder.AddContent(43, "Ticket local");
            builder.CloseElement();
            // The central ticket button appears only for sales that already have a Central ticket.
            if (v.Central is not null)
            {
                builder.OpenElement(44, "button");
                builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ticket = v.Central; }));
                builder.AddContent(46, "Ticket central");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }
        // When there are no saved sales, a single row spanning all seven header columns explains
        // the empty table.
        if (ventas.Count == 0)
        {
            builder.AddMarkupContent(47, "<tr><td colspan=\"7\">No hay ventas locales para esta cuenta y servidor.</td></tr>");
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The list is reloaded only after a successful sync. If Sincronizar throws, the message goes
    /// to error and the table keeps its previous rows. The finally block re-enables the button in
    /// both cases.
    /// </summary>
    private async Task Enviar()
    {
        enviando = true; error = null;
        try
        {
            await Local.Sincronizar(true);
            Refrescar();
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        finally
        {
            enviando = false;
        }
    }

    /// <summary>
    /// Prints the whole browser page, including the TicketView that is currently shown.
    /// </summary>
    private Task Imprimir() => JS.InvokeVoidAsync("window.print").AsTask();
    protected override void OnInitialized() => Refrescar();

    /// <summary>
    /// Takes a sorted snapshot of Local.Ventas. Later changes to Local.Ventas do not appear until
    /// this runs again.
    /// </summary>
    private void Refrescar() => ventas = Local.Ventas
        .OrderByDescending(x => x.Ticket.Fecha)
        .ToList();
}
