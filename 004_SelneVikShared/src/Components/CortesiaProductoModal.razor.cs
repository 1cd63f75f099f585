/*
 * Blazor modal for editing a quantity and a reason on a product line. Parameters are copied into
 * local fields at initialization, checked on save, and passed back to the parent through OnSave.
 * OnClose hands closing to the parent.
 */
using SelneVik.Contracts;
using SelneVik.Shared.Clients;
using Microsoft.AspNetCore.Components;

namespace SelneVik.Shared.Components;

public partial class CortesiaProductoModal
{
    [Parameter] public decimal Maximo { get; set; }
    [Parameter] public string Producto { get; set; } = "";
    [Parameter] public decimal Precio { get; set; }
    [Parameter] public decimal Cantidad { get; set; }
    [Parameter] public string Motivo { get; set; } = "";
    [Parameter] public bool Busy { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public EventCallback<(decimal Cantidad, string Motivo)> OnSave { get; set; }

    [Inject] private PosApiClient Api { get; set; } = default!;
    /// <summary>
    /// The form edits these copies. They are set only in OnInitialized, so parameter updates from
    /// the parent after that do not overwrite the user's edits.
    /// </summary>
    private decimal cantidad;
    private string motivo = "";
    private string? error;
    protected override void OnInitialized()
    {
        cantidad = Cantidad;
        motivo = Motivo;
    }

    private async Task Cerrar()
    {
        // Closing is ignored while Busy is true.
        if (!Busy) await OnClose.InvokeAsync();
    }

    private async Task Guardar()
    {
        error = null;
        // Rejects negative values, values above Maximo and values with more than four decimals.
        // For example, 1.23456 rounds to 1.2346, which differs from the input, so it fails.
        if (cantidad < 0 || cantidad > Maximo || decimal.Round(cantidad, 4) != cantidad)
        {
            error = "Indica una cantidad válida, sin exceder las unidades del producto.";
            return;
        }
        // A zero quantity skips this check, so it saves with any reason, even an empty one.
        if (cantidad > 0 && (string.IsNullOrWhiteSpace(motivo) || Precio <= 0))
        {
            error = "Captura el motivo y verifica que el producto tenga precio.";
            return;
        }
        // The reason is trimmed before it is passed on.
        await OnSave.InvokeAsync((cantidad, motivo.Trim()));
    }
}
