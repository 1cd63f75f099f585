/*
 * Blazor component code-behind for a two-way bindable count; Cambiar clamps the requested count
 * and raises CantidadChanged, and the parent then passes the new Cantidad back in.
 */
using SelneVik.Shared.Clients;
using Microsoft.AspNetCore.Components;

namespace SelneVik.Shared.Components;

public partial class SucursalesAdicionales : ComponentBase
{
    [Inject]
    private PosApiClient Api { get; set; } = default!;

    [Parameter]
    public int Incluidas { get; set; }

    [Parameter]
    public decimal PrecioMensual { get; set; }

    [Parameter]
    public int Cantidad { get; set; }

    [Parameter]
    public EventCallback<int> CantidadChanged { get; set; }

    /// <summary>
    /// Clamps to 0–999 before notifying, so Cambiar(1500) sends 999 and Cambiar(-3) sends 0.
    /// </summary>
    private Task Cambiar(int cantidad)
        => CantidadChanged.InvokeAsync(Math.Clamp(cantidad, 0, 999));
}
