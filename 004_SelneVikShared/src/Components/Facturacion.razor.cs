using SelneVik.Contracts.Facturacion;
using Microsoft.AspNetCore.Components;

namespace SelneVik.Shared.Components;

public partial class Facturacion : ComponentBase
{
    private bool regresoConciliado;

    private PlanComercial? planDetalle;
    private ResumenSuscripcion? resumen;
    /// <summary>
    /// Created up front so these non-nullable request models exist before the user enters anything.
    /// </summary>
    private PagoEfectivoRequest efectivo = new();
    private SeleccionSuscripcion contratacion = new();
    private string? error, aviso, confirmacion, enlace;
    private bool busy, confirmarCancelacion, irCotizacion;
    private string? identificadorStripe;
}
