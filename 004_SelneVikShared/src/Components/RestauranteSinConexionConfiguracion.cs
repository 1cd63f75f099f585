/*
 * Renders a collapsible card that lets the user prepare this device to run the restaurant offline,
 * then switch to offline mode and go to the restaurant page. The status heading and the buttons
 * shown come from flags on PosApiClient. Preparing needs an open cash register for SucursalId,
 * found through the API. The results of both actions show up in the mensaje or error paragraphs.
 */
using SelneVik.Shared.Clients;
using SelneVik.Shared.Dto;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SelneVik.Shared.Components;

public class RestauranteSinConexionConfiguracion : ComponentBase
{
    /// <summary>
    /// Guards Preparar against running twice at once and disables both buttons while it runs.
    /// </summary>
    private bool preparando;
    /// <summary>
    /// Mensaje and error render only when non-null; Preparar clears both before it starts, but
    /// Continuar only sets error.
    /// </summary>
    private string? mensaje;
    private string? error;

    [Parameter] public Guid SucursalId { get; set; }

    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private PosApiClient Api { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals so Blazor's diff can match elements between renders,
        // including those inside conditional blocks.
        builder.OpenElement(0, "details");
        builder.AddAttribute(1, "class", "config-card");
        builder.AddAttribute(2, "style", "margin-bottom:18px");

        builder.OpenElement(3, "summary");
        builder.AddContent(4, "Operación sin conexión en este equipo");
        builder.CloseElement();

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "style", "padding-top:16px");

        builder.OpenElement(7, "strong");
        // The checks run in order, so a confirmed offline session outranks a merely available
        // local copy.
        builder.AddContent(8, Api.RestauranteSinConexionConfirmada
            ? "Restaurante sin conexión"
            : Api.RestauranteLocalDisponible
                ? "Restaurante preparado para operar sin conexión"
                : "Prepara este equipo antes de trabajar sin internet");
        builder.CloseElement();

        builder.OpenElement(9, "p");
        builder.AddContent(10, "El permiso dura hasta 72 horas, sin exceder la licencia. Las cuentas y cobros locales se conservan hasta sincronizar. Los pedidos QR de clientes y los pagos en línea requieren conexión.");
        builder.CloseElement();

        // Both action buttons are hidden while the API reports a local session.
        if (!Api.SesionLocal)
        {
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "type", "button");
            builder.AddAttribute(13, "disabled", preparando);
            // Because the callback is created with this as receiver, Blazor re-renders after each
            // await and when the handler ends, so the flag and messages appear without a manual
            // StateHasChanged.
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Preparar));
            builder.AddContent(15, preparando ? "Preparando…" : "Preparar / actualizar modo sin conexión");
            builder.CloseElement();

            if (Api.RestauranteLocalDisponible)
            {
                builder.OpenElement(16, "button");
                builder.AddAttribute(17, "type", "button");
                builder.AddAttribute(18, "class", "soft-button");
                builder.AddAttribute(19, "disabled", preparando);
                builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Continuar));
                builder.AddContent(21, "Continuar sin conexión");
                builder.CloseElement();
            }
        }

        if (mensaje != null)
        {
            builder.OpenElement(22, "p");
            builder.AddAttribute(23, "role", "status");
            builder.AddContent(24, mensaje);
            builder.CloseElement();
        }

        if (error != null)
        {
            builder.OpenElement(25, "p");
            builder.AddAttribute(26, "role", "alert");
            builder.AddContent(27, error);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private async Task Preparar()
    {
        if (preparando) return;
        preparando = true;
        error = null;
        mensaje = null;
        try
        {
            // Takes the first register whose status is exactly "ABIERTA". If there is none, the
            // thrown message ends up as the error text shown to the user.
            var caja = (await Api.GetCajas(SucursalId)).FirstOrDefault(x => x.Estatus == "ABIERTA")
                ?? throw new InvalidOperationException("Abre una caja con internet antes de preparar Restaurante.");
            await Api.PrepararRestauranteLocal(caja.Id);
            mensaje = "Restaurante guardado en este equipo. Disponible hasta 72 horas, limitado por la licencia.";
        }
        catch (Exception ex) { error = ex.Message; }
        finally { preparando = false; }
    }

    private void Continuar()
    {
        try
        {
            // Activation runs before navigation, so if it throws the user stays here and sees the
            // error.
            Api.ActivarRestauranteLocal();
            Navigation.NavigateTo("/restaurante");
        }
        catch (Exception ex) { error = ex.Message; }
    }
}
