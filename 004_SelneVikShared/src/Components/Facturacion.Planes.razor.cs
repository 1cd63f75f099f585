/*
 * Drives the subscription screen: it loads the plan catalogue and the company's subscription
 * summary, keeps a working selection of plan, add-ons and extra branches, and prices that
 * selection. The pricing properties form a chain from PlanesDisponibles and ModulosOpcionales to
 * the per-item prices, SumaMensual and Total, which then feed the upgrade rules and the checkout
 * request. Actions such as ElegirPlan, CotizarInmediata, ConciliarStripe and Actualizar go through
 * Ejecutar, and every action except ElegirPlan ends with Cargar, which refreshes resumen. Tab
 * switching rewrites DOM visibility through JavaScript interop.
 */
using System.Net.Http.Json;
using SelneVik.Contracts.Facturacion;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace SelneVik.Shared.Components;

public partial class Facturacion
{
    private ResumenSuscripcion? resumen;
    private PagoEfectivoRequest efectivo = new();
    private SeleccionSuscripcion contratacion = new();
    private string? error, aviso, confirmacion, enlace;
    private bool busy, irCotizacion;
    private string? identificadorStripe;
    private PlanComercial? planDetalle;
    [Parameter] public string? Objetivo { get; set; }
    [Parameter] public string? ModuloObjetivo { get; set; }
    [Parameter] public bool ActualizarAlEntrar { get; set; }
    [Parameter] public Guid? EmpresaId { get; set; }
    /// <summary>
    /// Requires both a platform-admin session and an explicit EmpresaId, so an admin viewing their
    /// own account with no EmpresaId follows the customer rules.
    /// </summary>
    private bool EsAdministrador => Api.Sesion?.EsAdminPlataforma == true && EmpresaId.HasValue;
    private bool TienePaqueteAsignado => resumen?.PlanId is not null;
    private bool EnGracia => resumen is not null && PresentacionSuscripcion.EnGracia(resumen, DateTime.UtcNow);
    private AplicacionCambio Aplicacion => PresentacionSuscripcion.Aplicacion(resumen, SeleccionDistinta, PuedeActualizarAhora, DateTime.UtcNow);
    /// <summary>
    /// Shows the recomputed Total whenever the selection differs or a new contract is needed, and
    /// otherwise shows the contracted monthly amount.
    /// </summary>
    private decimal MensualidadResumen => resumen is null || SeleccionDistinta || Aplicacion.Contratacion ? Total : resumen.Mensualidad;
    private static string FechaPlan(DateTime? fecha) => fecha?.ToLocalTime().ToString("dd MMM yyyy", System.Globalization.CultureInfo.GetCultureInfo("es-MX")) ?? "Sin fecha confirmada";
    private Task RevisarSeleccion()
    {
        // Does nothing while busy, when the change is not enabled, or when Stripe is unavailable.
        // Otherwise it opens a new contract, quotes an immediate upgrade or falls back to a
        // regular quote.
        if (busy || !Aplicacion.Habilitado || resumen?.StripeDisponible != true) return Task.CompletedTask;
        if (Aplicacion.Contratacion)
        {
            Preparar();
            return Task.CompletedTask;
        }
        return PuedeActualizarAhora
            ? CotizarInmediata()
            : Cotizar();
    }
    /// <summary>
    /// The company's current plan is kept even if it is inactive or not public, so an existing
    /// subscriber can still see and keep it.
    /// </summary>
    private IEnumerable<PlanComercial> PlanesDisponibles => planes.Where(p => p.Id == resumen?.PlanId || (p.Activo && (EsAdministrador || p.VentaPublica)));
    /// <summary>
    /// PLANEACION and FACTURACION are excluded because they are priced on their own through
    /// PrecioPlaneacion and PrecioFacturacion.
    /// </summary>
    private IEnumerable<ModuloContratableInfo> ModulosOpcionales => modulosContratables.Where(m => m.DisponibleVentaOnline && !m.IncluidoEnPlan && m.Clave is not ("PLANEACION" or "FACTURACION") && (EsAdministrador || m.VentaPublica));
    private ModuloContratableInfo? ModuloEspecial(string clave) => modulosContratables.FirstOrDefault(m => m.Clave == clave);
    private bool ConservaPrecioActual => resumen?.PuedeOperar == true && resumen.PlanId == solicitud.PlanId;
    /// <summary>
    /// Keeps the contracted base price only when the company is operating on the same plan and that
    /// price is positive; otherwise the plan's current list price applies.
    /// </summary>
    private decimal PrecioBaseSeleccionado => ConservaPrecioActual && resumen?.PrecioBaseContratado is > 0 ? resumen.PrecioBaseContratado!.Value : Plan?.PrecioVigente ?? 0;
    private decimal PrecioSucursalSeleccionada => ConservaPrecioActual && resumen?.PrecioSucursalContratada is > 0 ? resumen.PrecioSucursalContratada!.Value : Plan?.PrecioSucursal ?? 0;
    /// <summary>
    /// Precedence: the contracted price if kept, then an online module price above zero, then the
    /// contracted price for the same plan, then the plan's own price.
    /// </summary>
    private decimal PrecioPlaneacion => ConservaPrecioActual && resumen?.Planeacion == true ? resumen.PrecioPlaneacion : ModuloEspecial("PLANEACION") is { DisponibleVentaOnline: true, PrecioMensual: > 0 } modulo ? modulo.PrecioMensual : resumen?.Planeacion == true && resumen.PlanId == solicitud.PlanId ? resumen.PrecioPlaneacion : Plan?.PrecioPlaneacion ?? 0;
    /// <summary>
    /// Same precedence as PrecioPlaneacion, but when nothing matches it falls back to a fixed
    /// amount instead of a plan field.
    /// </summary>
    private decimal PrecioFacturacion => ConservaPrecioActual && resumen?.FacturacionElectronica == true ? resumen.PrecioFacturacionElectronica : ModuloEspecial("FACTURACION") is { DisponibleVentaOnline: true, PrecioMensual: > 0 } modulo ? modulo.PrecioMensual : resumen?.FacturacionElectronica == true && resumen.PlanId == solicitud.PlanId ? resumen.PrecioFacturacionElectronica : 199;
    private PlanComercial? Plan => PlanesDisponibles.FirstOrDefault(p => p.Id == solicitud.PlanId);
    private PlanComercial? PaqueteActual => PlanesDisponibles.FirstOrDefault(p => p.Id == resumen?.PlanId);
    /// <summary>
    /// An unknown state is shown as its raw code, and a missing summary shows the loading text.
    /// </summary>
    private string EstadoTexto => resumen?.Estado switch
    {
        "PAGADO" => resumen.Hasta > DateTime.UtcNow ? "PAGO CONFIRMADO" : "REVISAR RENOVACIÓN",
        "active" => "SUSCRIPCIÓN ACTIVA EN STRIPE",
        "EN_GRACIA" => resumen?.PuedeOperar == true ? "PENDIENTE DE PAGO · en periodo de gracia" : "PENDIENTE DE PAGO · gracia vencida",
        "PENDIENTE" => "PAGO PENDIENTE · checkout Stripe iniciado",
        "SIN PAGO REGISTRADO" => "SIN PAGO REGISTRADO",
        "VENCIDO" or "VENCIDA" => "VENCIDO · requiere pago",
        "SUSPENDIDA" => "SUSPENDIDA",
        "SIN CONTRATAR" => "SIN PLAN ASIGNADO",
        "ACTIVA" => "LICENCIA ACTIVA · revisa los pagos registrados",
        _ => resumen?.Estado ?? "Cargando estado"
    };
    /// <summary>
    /// A current PAGADO period whose selection matches exactly, with the requested module ids
    /// deduplicated and both sides sorted, reuses the billed monthly amount. Any difference
    /// triggers a full recalculation.
    /// </summary>
    private decimal Total => resumen?.Estado == "PAGADO" && resumen.Hasta is { } pagadoHasta && pagadoHasta > DateTime.UtcNow
        && resumen.PlanId == solicitud.PlanId && resumen.Planeacion == solicitud.Planeacion
        && resumen.FacturacionElectronica == solicitud.FacturacionElectronica
        && resumen.SucursalesExtra == solicitud.SucursalesExtra
        && resumen.ModulosAdicionales.Select(m => m.Id).Order().SequenceEqual(solicitud.ModulosAdicionalesIds.Distinct().Order())
        ? resumen.Mensualidad
        : Plan is null ? 0
        : SumaMensual(PrecioBaseSeleccionado, PrecioSucursalSeleccionada);
    /// <summary>
    /// The selection's monthly sum at a plan's base and per-branch prices, with the add-ons chosen.
    /// </summary>
    private decimal SumaMensual(decimal precioBase, decimal precioSucursal) => precioBase
        + (solicitud.Planeacion && ModuloEspecial("PLANEACION")?.IncluidoEnPlan != true ? PrecioPlaneacion : 0)
        + (precioSucursal * solicitud.SucursalesExtra)
        + (solicitud.FacturacionElectronica && ModuloEspecial("FACTURACION")?.IncluidoEnPlan != true ? PrecioFacturacion : 0)
        + ModulosOpcionales.Where(m => solicitud.ModulosAdicionalesIds.Contains(m.Id)).Sum(m => m.PrecioMensual);
    /// <summary>
    /// Upgrade and extension charges are skipped, so the latest period-bearing payment wins,
    /// ordered by end date and then by payment date.
    /// </summary>
    private PagoLicenciaInfo? UltimoPago => resumen?.Pagos
        .Where(p => p.Metodo is not "STRIPE_ACTUALIZACION" and not "STRIPE_AMPLIACION")
        .OrderByDescending(p => p.Hasta)
        .ThenByDescending(p => p.Fecha)
        .FirstOrDefault();
    private PlanComercial? Recomendado => RecomendacionPaquete.Siguiente(PaqueteActual, PlanesDisponibles);
    /// <summary>
    /// False while no summary is loaded. Module ids are compared sorted but not deduplicated,
    /// unlike in Total.
    /// </summary>
    private bool SeleccionDistinta => resumen is not null && (solicitud.PlanId != resumen.PlanId
        || solicitud.Planeacion != resumen.Planeacion || solicitud.FacturacionElectronica != resumen.FacturacionElectronica
        || solicitud.SucursalesExtra != resumen.SucursalesExtra || !solicitud.ModulosAdicionalesIds.OrderBy(x => x)
        .SequenceEqual(resumen.ModulosAdicionales.Select(m => m.Id).OrderBy(x => x)));

    /// <summary>
    /// An immediate upgrade is offered only to non-admins with a current, operating, non-cancelling
    /// active or PAGADO subscription whose new total is higher. The new plan must also fit the
    /// current registers per branch and branches; e.g. MaxSucursales 3 plus 1 extra covers 4
    /// existing branches.
    /// </summary>
    private bool PuedeActualizarAhora => !EsAdministrador && resumen is { PuedeOperar: true, CancelarAlFinal: false, Hasta: { } resumenVigente } && resumenVigente > DateTime.UtcNow && resumen.Estado is "active" or "PAGADO"
        && SeleccionDistinta && Plan is not null && Total > resumen.Mensualidad
        && Plan.MaxCajas >= resumen.CajasPorSucursal && Plan.MaxSucursales + solicitud.SucursalesExtra >= resumen.Sucursales;
    private async Task CambiarTab(string tab)
    {
        // Every section is hidden first and the tab's set is shown afterwards, so selectors in
        // both lists end up visible.
        string[] ocultos = [
            ".kpis", ".billing-state", ".subscription-section-heading", ".subscription-journey", ".upgrade-steps",
            "#checkout-actualizacion", ".billing-section-title", ".billing-payment-method", ".subscription-payment-guide", ".billing-customer form", ".billing-breakdown", ".billing-included-modules", ".billing-modules", ".billing-admin-settings",
            ".billing-admin-cancel", ".billing-next-step", ".billing-admin-history"];
        string[] visible = tab switch
        {
            "cambio" => ["#suscripcion-cambio", "#checkout-actualizacion", ".billing-section-heading:not(.history-heading)", ".billing-section-title",
                ".billing-payment-method", ".subscription-payment-guide", ".billing-customer form", ".billing-breakdown",
                ".billing-included-modules", ".billing-modules", ".billing-admin-settings", ".billing-admin-cancel", ".billing-next-step"],
            "historial" => ["#suscripcion-historial", ".billing-admin-history"],
            _ => [".subscription-section-heading:not(.history-heading)", ".kpis", ".billing-state", ".subscription-journey", ".upgrade-steps"]
        };
        var script = string.Join("", ocultos.Select(s => $"document.querySelectorAll('{s}').forEach(e=>e.hidden=true);"))
            + string.Join("", visible.Select(s => $"document.querySelectorAll('{s}').forEach(e=>e.hidden=false);"))
            + $"document.querySelectorAll('.subscription-tab').forEach((b,i)=>b.classList.toggle('active',['resumen','cambio','historial'][i]==='{tab}'));";
        await JS.InvokeVoidAsync("eval", script);
    }

    private async Task IrAlHistorial()
    {
        await JS.InvokeVoidAsync("eval",
            "document.getElementById('suscripcion-historial')?.scrollIntoView({ behavior: 'smooth', block: 'start' });");
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!irCotizacion) return;
        irCotizacion = false;
    }

    private async Task RevisarRecomendacion()
    {
        // The recommendation is read once, before ElegirPlan changes the selection it depends on.
        var recomendado = Recomendado;
        if (recomendado is null || busy) return;
        await ElegirPlan(recomendado.Id);
        // Quotes straight away only if choosing the plan left no error and the new selection
        // qualifies for an immediate upgrade.
        if (error is null && PuedeActualizarAhora && resumen?.StripeDisponible == true) await CotizarInmediata();
    }

    private Task CotizarInmediata() => Ejecutar(async () =>
    {
        try
        {
            // Sends a copy of the module ids together with the Total the user saw as the confirmed
            // amount.
            await Api.CotizarAmpliacion(new AmpliacionRequest
            {
                Inmediata = true, PlanId = solicitud.PlanId, Planeacion = solicitud.Planeacion,
                FacturacionElectronica = solicitud.FacturacionElectronica, ModulosAdicionalesIds = [.. solicitud.ModulosAdicionalesIds],
                SucursalesExtra = solicitud.SucursalesExtra, TotalConfirmado = Total
            });
            irCotizacion = true;
        }
        finally
        {
            // Reloads in finally, so the summary refreshes even when the quote call throws.
            await Cargar();
        }
    });

    /// <summary>
    /// Counts only payments whose period is still running and that are not courtesy, upgrade or
    /// extension charges.
    /// </summary>
    private bool TienePeriodoManualPagado => resumen?.Pagos.Any(p => p.Metodo is not "CORTESIA"
        and not "STRIPE_ACTUALIZACION" and not "STRIPE_AMPLIACION" && p.Hasta > DateTime.UtcNow) == true;
    private bool PeriodoManualVigente => resumen is { RenovacionStripe: false, PuedeOperar: true }
        && TienePeriodoManualPagado && resumen.Hasta > DateTime.UtcNow;

    /// <summary>
    /// An unparsable value becomes Guid.Empty, which CargarModulos treats as no plan and answers
    /// with an empty module list.
    /// </summary>
    private Task CambiarPlan(ChangeEventArgs e) => ElegirPlan(Guid.TryParse(e.Value?.ToString(), out var id) ? id : Guid.Empty);
    private Task FiltrarPlanes(string tipo)
    {
        planTipo = tipo;
        return Task.CompletedTask;
    }

    private void MostrarDetalles(PlanComercial plan) => planDetalle = plan;
    private void CerrarDetalles() => planDetalle = null;
    private async Task ElegirDesdeDetalles()
    {
        if (planDetalle is null) return;
        var id = planDetalle.Id;
        // Closes the details panel before the selection starts.
        planDetalle = null;
        await ElegirPlan(id);
    }

    private Task ElegirPlan(Guid id) => Ejecutar(async () =>
    {
        // Clears the previous confirmation and payment link, since they describe the old
        // selection.
        confirmacion = enlace = null;
        solicitud.PlanId = id;
        if (!EsAdministrador && Plan is { } plan)
            solicitud.SucursalesExtra = Math.Max(0, (resumen?.Sucursales ?? plan.MaxSucursales) - plan.MaxSucursales);
        await CargarModulos();
    });

    private void CambiarModulo(Guid id, bool incluir)
    {
        // Adding an id is idempotent, and removing an absent id has no effect.
        if (incluir && !solicitud.ModulosAdicionalesIds.Contains(id)) solicitud.ModulosAdicionalesIds.Add(id);
        else if (!incluir) solicitud.ModulosAdicionalesIds.Remove(id);
    }

    private async Task CargarModulos()
    {
        // Must run after solicitud.PlanId changes, because the module list and their prices depend
        // on the plan.
        modulosContratables = solicitud.PlanId == Guid.Empty ? [] : await Api.ModulosContratables(solicitud.PlanId, EmpresaId);
        // Modules included in the plan are forced on, so SumaMensual counts them at zero cost.
        if (ModuloEspecial("PLANEACION")?.IncluidoEnPlan == true) solicitud.Planeacion = true;
        if (ModuloEspecial("FACTURACION")?.IncluidoEnPlan == true) solicitud.FacturacionElectronica = true;
        var disponibles = ModulosOpcionales.Select(m => m.Id).ToHashSet();
        // Drops add-ons the new plan no longer offers, plus duplicates, so stale ids cannot reach
        // the total or the requests.
        solicitud.ModulosAdicionalesIds = solicitud.ModulosAdicionalesIds.Where(disponibles.Contains).Distinct().ToList();
    }

    private async Task Cargar()
    {
        planes = await Api.PlanesComerciales();
        resumen = await Api.Suscripcion(EmpresaId);
        // Admins always mirror the contracted plan. A customer's selection is kept only while it
        // is still among the available plans.
        if (EsAdministrador) solicitud.PlanId = resumen.PlanId ?? Guid.Empty;
        else if (!PlanesDisponibles.Any(p => p.Id == solicitud.PlanId))
            solicitud.PlanId = PresentacionSuscripcion.SeleccionInicial(resumen.PlanId, PlanesDisponibles);
    }

    private async Task ConciliarStripe() => await Ejecutar(async () =>
    {
        // Needs EmpresaId and a Stripe identifier set beforehand; the identifier is trimmed before
        // sending.
        await Api.ConciliarPagoStripe(EmpresaId!.Value, identificadorStripe!.Trim());
        identificadorStripe = null;
        await Cargar();
        // Set after the reload, so the message reflects the refreshed summary.
        aviso = "Pago de Stripe conciliado. Revisa la vigencia y la próxima renovación.";
    });

    private async Task Actualizar() => await Ejecutar(async () =>
    {
        await Api.ActualizarSuscripcion(EmpresaId);
        await Cargar();
        aviso = "Estado actualizado.";
    });
    private void Preparar()
    {
        error = aviso = null;
        enlace = null;
        // Both requests snapshot the selection and copy the module list, so later edits on screen
        // do not change what is submitted.
        contratacion = new SeleccionSuscripcion { PlanId = solicitud.PlanId, Planeacion = solicitud.Planeacion, FacturacionElectronica = solicitud.FacturacionElectronica,
            ModulosAdicionalesIds = [.. solicitud.ModulosAdicionalesIds], SucursalesExtra = solicitud.SucursalesExtra, TotalConfirmado = Total };
        efectivo = new PagoEfectivoRequest { PlanId = solicitud.PlanId, Planeacion = solicitud.Planeacion, FacturacionElectronica = solicitud.FacturacionElectronica,
            ModulosAdicionalesIds = [.. solicitud.ModulosAdicionalesIds], SucursalesExtra = solicitud.SucursalesExtra, TotalConfirmado = Total, Referencia = referencia, Nota = nota };
        // Customers get the recurring Stripe charge wording, while admins get a one-month cash
        // registration message.
        confirmacion = !EsAdministrador
            ? $"Al completar el pago en Stripe, se cobrará ${Total:N2} MXN por {Plan?.Nombre}. Después se cobrará esa mensualidad automáticamente cada mes hasta que canceles la renovación en Stripe. Incluye {(solicitud.Planeacion ? "Planeación" : "sin Planeación")}, {(solicitud.FacturacionElectronica ? "facturación electrónica" : "sin facturación electrónica")}, {string.Join(", ", ModulosOpcionales.Where(m => solicitud.ModulosAdicionalesIds.Contains(m.Id)).Select(m => m.Nombre))} y {solicitud.SucursalesExtra} sucursal(es) adicional(es)."
            : $"Registrarás ${Total:N2} MXN recibidos en efectivo para {Plan?.Nombre}. El pago cubre un mes; el servicio se renueva al terminar ese periodo si se registra el siguiente pago.";
    }
}
