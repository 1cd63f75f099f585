/*
 * Tablet-view event handlers that unpack the tablet's event arguments and forward them to the
 * component's existing category, note, product and mobile-order methods. Quantity changes are
 * skipped while a mobile operation is running or the mobile order is locked.
 */
using System.Globalization;
using SelneVik.Contracts;
using SelneVik.Shared.Dto;
using SelneVik.Shared.Services;
using Microsoft.AspNetCore.Components;

namespace SelneVik.Shared.Components;

public partial class RestauranteOperativo : ComponentBase, IDisposable
{
    private Task CategoriaTablet(RestauranteTabletVista.FiltroCategoria filtro) =>
        ChooseProductCategory(filtro.Modo, filtro.Id);

    private Task NotaTablet(RestauranteTabletVista.CambioNota cambio) =>
        NotaMovil(cambio.Linea, cambio.Nota);

    private Task AgregarTablet(Guid id) =>
        AddProduct(id, products.FirstOrDefault(p => p.Id == id)?.Nombre ?? "Producto");

    private async Task RestarLineaTablet(LineaPedidoMovil linea)
    {
        if (OperacionMovilOcupada || pedidoMovil?.Bloqueado == true) return;

        // A quantity of 1 or less is removed rather than decremented to zero.
        if (linea.Cantidad <= 1)
        {
            await QuitarLineaMovil(linea);
            return;
        }

        await CambiarCantidadMovil(linea, (linea.Cantidad - 1).ToString(CultureInfo.InvariantCulture));
    }

    private async Task AumentarLineaTablet(LineaPedidoMovil linea)
    {
        if (OperacionMovilOcupada || pedidoMovil?.Bloqueado == true) return;
        await CambiarCantidadMovil(linea, (linea.Cantidad + 1).ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// With no selected order, only the mobile estimate counts; e.g. 12.50 plus 3.00 gives 15.50.
    /// </summary>
    private decimal EstimadoTablet =>
        (selectedOrder is null ? 0m : TotalRedondeado) + (pedidoMovil?.Estimado ?? 0m);
}
