/*
 * This partial component manages subscription billing changes. On initialization it builds a
 * selection of plan, flags, extra branches and extra modules from the loaded summary, then adjusts
 * it for the requested target. Each user action runs through Ejecutar, which blocks overlapping
 * runs and stores any exception message in error. Actions quote, confirm or discard plan changes,
 * record cash payments, or fetch Stripe URLs into enlace. Most of them then reload state through
 * Cargar, and administrator paths call the admin endpoints keyed by EmpresaId.
 */
using SelneVik.Contracts.Facturacion;
using SelneVik.Shared.Clients;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace SelneVik.Shared.Components;

public partial class Facturacion
{
    private string planTipo = "RESTAURANTE";
    private List<PlanComercial> planes = new();
    private List<ModuloContratableInfo> modulosContratables = new();
    private SeleccionSuscripcion solicitud = new();
    private string referencia = "";
    private string nota = "";
    private bool confirmarCancelacion;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private PosApiClient Api { get; set; } = default!;
    /// <summary>
    /// Comparing with `!= true` makes a missing current package count as outside it, so every
    /// module is then treated as extra.
    /// </summary>
    private bool FueraDelPaquete(ModuloComercialDetalle m) => PaqueteActual?.ModulosIncluidos.Any(a => a.Id == m.Id) != true;
    /// <summary>
    /// Plan-included modules and the two keys covered by their own flags are excluded. A module
    /// already contracted as an add-on stays listed even when it is no longer sold online.
    /// </summary>
    private bool EsContratable(ModuloContratableInfo m) =>
        !m.IncluidoEnPlan && m.Clave is not "PLANEACION" and not "FACTURACION"
        && (m.DisponibleVentaOnline || resumen?.ModulosAdicionales.Any(a => a.Id == m.Id) == true);
    private async Task Confirmar() => await Ejecutar(async () =>
    {
        // Administrators record a cash payment directly. Everyone else only gets a Stripe checkout
        // URL, so no charge happens here.
        if (EsAdministrador)
        {
            var pago = await Api.PagoLicenciaEfectivo(EmpresaId!.Value, efectivo);
            aviso = $"Pago registrado. Vigencia hasta {pago.Hasta.ToLocalTime():dd/MM/yyyy}.";
            // Clears both the reference and the note after a successful payment, so they are not
            // reused.
            referencia = nota = "";
        }
        else
        {
            enlace = (await Api.ContratarStripe(contratacion)).Url;
        }
        confirmacion = null;
        await Cargar();
    });
    private async Task Cotizar() => await Ejecutar(async () =>
    {
        try
        {
            // The spread copies the module id list, so later edits to the selection do not alter a
            // request already sent. TotalConfirmado carries the total currently shown.
            var solicitudCambio = new AmpliacionRequest
            {
                PlanId = solicitud.PlanId,
                Planeacion = solicitud.Planeacion,
                FacturacionElectronica = solicitud.FacturacionElectronica,
                ModulosAdicionalesIds = [.. solicitud.ModulosAdicionalesIds],
                SucursalesExtra = solicitud.SucursalesExtra,
                TotalConfirmado = Total
            };
            // Without an EmpresaId, even an administrator falls back to the customer endpoint.
            if (EsAdministrador && EmpresaId != null) await Api.CotizarCambioPlanAdmin(EmpresaId.Value, solicitudCambio);
            else await Api.CotizarAmpliacion(solicitudCambio);
        }
        finally { await Cargar(); }
    });
    private async Task ConfirmarCambio(Guid id) => await Ejecutar(async () =>
    {
        try
        {
            var ampliacion = EsAdministrador && EmpresaId != null ? await Api.ConfirmarCambioPlanAdmin(EmpresaId.Value, id) : await Api.ConfirmarAmpliacion(id);
            // Only PROGRAMADA and APLICADA set a message. Any other state leaves the current
            // notice unchanged.
            if (ampliacion.Estado == "PROGRAMADA") aviso = $"Cambio programado. El nuevo importe se aplicará el {ampliacion.Vence.ToLocalTime():dd/MM/yyyy}.";
            if (ampliacion.Estado == "APLICADA") aviso = "El cambio de paquete ya fue aplicado.";
            // A full page load is needed because the URL points outside the app.
            if (ampliacion.Inmediata && ampliacion.Url is not null) Navigation.NavigateTo(ampliacion.Url, forceLoad: true);
        }
        finally { await Cargar(); }
    });
    private async Task DescartarCambio(Guid id) => await Ejecutar(async () =>
    {
        if (EsAdministrador && EmpresaId != null) await Api.DescartarCambioPlanAdmin(EmpresaId.Value, id);
        else await Api.DescartarAmpliacion(id);
        await Cargar();
    });
    private async Task PagarRecargo(Guid id) => await Ejecutar(async () => { enlace = (await Api.PagarMoraStripe(id)).Url; });
    private async Task Portal() => await Ejecutar(async () => { enlace = (await Api.PortalStripe()).Url; });
    /// <summary>
    /// Clearing enlace hides the pending checkout link once the server-side checkout is cancelled.
    /// </summary>
    private async Task Cancelar() => await Ejecutar(async () => { await Api.CancelarCheckout(); enlace = null; await Cargar(); });
    private async Task CancelarRenovacionAdmin() => await Ejecutar(async () =>
    {
        await Api.CancelarRenovacionStripeAdmin(EmpresaId!.Value);
        confirmarCancelacion = false;
        await Cargar();
        // The notice is built after Cargar so it reads the refreshed Hasta date.
        aviso = resumen?.Hasta is { } h
            ? $"Renovación cancelada. El acceso se conserva hasta {h.ToLocalTime():dd/MM/yyyy}."
            : "Renovación cancelada en Stripe.";
    });
    protected override async Task OnInitializedAsync()
    {
        // The regresoConciliado flag keeps the Stripe status query from repeating on later
        // initializations.
        if (ActualizarAlEntrar && !regresoConciliado)
        {
            regresoConciliado = true;
            await Api.ActualizarSuscripcion(EmpresaId);
            aviso = "Estado consultado en Stripe. Revisa el historial de pagos.";
        }
        await Cargar();
        // Any package type other than RESTAURANTE, including none, maps to POS.
        planTipo = PaqueteActual?.Tipo switch { "RESTAURANTE" => "RESTAURANTE", _ => "POS" };
        // Administrators keep the current plan, or Guid.Empty if there is none. Other users get
        // the initial selection derived from the available plans.
        solicitud.PlanId = EsAdministrador ? resumen?.PlanId ?? Guid.Empty : PresentacionSuscripcion.SeleccionInicial(resumen?.PlanId, PlanesDisponibles);
        solicitud.Planeacion = resumen?.Planeacion == true;
        solicitud.FacturacionElectronica = resumen?.FacturacionElectronica == true;
        solicitud.SucursalesExtra = resumen?.SucursalesExtra ?? 0;
        // Copia de las ya contratadas; la mutable se desprende de la entidad cargada.
        solicitud.ModulosAdicionalesIds = resumen?.ModulosAdicionales.Select(m => m.Id).ToList() ?? [];
        // Un incremento añade al número ya contratado y conserva el plan.
        if (Objetivo == "sucursales") solicitud.SucursalesExtra++;
        // Agregar una caja exige pasar a un plan que ya soporte cajas adicionales:
        // se preselecciona el primero con cupo, sin confirmar nada.
        if (Objetivo == "cajas")
        {
            // Picks the first plan, in list order, whose box limit exceeds the current boxes per
            // branch.
            var cupo = PlanesDisponibles.FirstOrDefault(p => p.MaxCajas > (resumen?.CajasPorSucursal ?? 0));
            if (cupo is not null)
            {
                solicitud.PlanId = cupo.Id;
                // Only branches beyond the new plan's limit are billed as extra. For example, 5
                // branches on a plan allowing 3 gives 2, and a plan allowing 6 gives 0.
                solicitud.SucursalesExtra = Math.Max(0, (resumen?.Sucursales ?? 0) - cupo.MaxSucursales);
            }
        }
        // The modules must be loaded before the ModuloObjetivo lookup can find its target.
        await CargarModulos();
        if (!string.IsNullOrWhiteSpace(ModuloObjetivo))
        {
            var objetivo = modulosContratables.FirstOrDefault(x => x.Clave.Equals(ModuloObjetivo, StringComparison.OrdinalIgnoreCase));
            // The target is preselected only if it is sold online, has a positive price and is not
            // already in the plan.
            if (objetivo is { DisponibleVentaOnline: true } && objetivo.PrecioMensual > 0 && !objetivo.IncluidoEnPlan)
            {
                // La pantalla de contratación solo selecciona; nada aquí confirma un cargo.
                if (objetivo.Clave == "PLANEACION") solicitud.Planeacion = true;
                else if (objetivo.Clave == "FACTURACION") solicitud.FacturacionElectronica = true;
                else CambiarModulo(objetivo.Id, true);
                aviso = $"Seleccionaste {objetivo.Nombre} por ${objetivo.PrecioMensual:N2} MXN al mes. Revisa el resumen y confirma la contratación; aún no se ha realizado ningún cargo.";
            }
        }
    }
    private async Task Ejecutar(Func<Task> action)
    {
        // A call made while another action is busy returns silently, without running and without
        // touching error.
        if (busy) return;
        busy = true;
        error = null;
        try { await action(); }
        catch (Exception ex) { error = ex.Message; }
        finally { busy = false; }
    }
}
