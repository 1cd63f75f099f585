/*
 * Turns a subscription summary into the one change action shown to the user. That action carries a
 * title, an optional date, a note, a button label, whether the button is enabled and whether it
 * starts a new contract. Aplicacion tests conditions in a fixed priority order and returns at the
 * first match, so a contract notice, a pending upgrade or a cancelled renewal hides every later
 * option. SeleccionInicial picks the preselected plan, and EnGracia tells whether the subscription
 * is in its grace period.
 */
using SelneVik.Contracts.Facturacion;

namespace SelneVik.Shared;

public sealed record AplicacionCambio(
    string Titulo,
    DateTime? Fecha,
    string Nota,
    string Boton,
    bool Habilitado,
    bool Contratacion = false);

public static class PresentacionSuscripcion
{
    /// <summary>
    /// Returns the assigned plan id if there is one, otherwise the first available plan's id; an
    /// empty list yields Guid.Empty.
    /// </summary>
    public static Guid SeleccionInicial(Guid? asignado, IEnumerable<PlanComercial> disponibles) =>
        asignado ?? disponibles.Select(p => p.Id).FirstOrDefault();

    /// <summary>
    /// Grace holds either by explicit state or when operation is allowed, the paid period ended at
    /// or before now, and access still runs past now. For example, Hasta yesterday and AccesoHasta
    /// next week gives true.
    /// </summary>
    public static bool EnGracia(ResumenSuscripcion r, DateTime ahora) =>
        r.Estado == "EN_GRACIA" || (r.PuedeOperar && r.Hasta <= ahora && r.AccesoHasta > ahora);

    public static AplicacionCambio Aplicacion(
        ResumenSuscripcion r, bool distinta, bool inmediata, DateTime ahora)
    {
        if (!string.IsNullOrWhiteSpace(r.AvisoContrato))
            return new AplicacionCambio("Revisión del contrato por PRITERIA", null,
                r.AvisoContrato, "Requiere revisión del contrato", false);
        if (r.Ampliacion is not null)
            return new AplicacionCambio("Hay una actualización pendiente", null,
                "Revisa la cotización o el cambio pendiente antes de solicitar otro.",
                "Actualización pendiente", false);
        if (r.CancelarAlFinal)
            return new AplicacionCambio("Renovación automática cancelada", r.Hasta,
                "Revisa la renovación en el portal de pagos antes de solicitar otro cambio.",
                "Revisar renovación", false);
        // An immediate change is offered ahead of every renewal rule below, but only once the
        // three blocking checks above have passed.
        if (inmediata)
            return new AplicacionCambio("Activación al confirmar el pago", null,
                "Primero calcularemos el ajuste por el tiempo restante. Se conserva el vencimiento del periodo actual.",
                "Calcular ajuste de actualización", true);

        if (r.RenovacionStripe && r.Estado == "active")
        {
            if (!distinta) return new AplicacionCambio("Sin cambios solicitados", null,
                "El precio publicado no modifica automáticamente tu mensualidad contratada.",
                "Selecciona un cambio", false);
            // The date and the enabled flag share one test: if Hasta is null or not after now, the
            // date is dropped and the button is disabled.
            return new AplicacionCambio("Cambio en la próxima renovación",
                r.Hasta is { } ha && ha > ahora ? r.Hasta : null,
                "No se cobra ahora. El precio y la fecha se confirman en la cotización antes de programar el cambio.",
                "Revisar cambio para renovación", r.Hasta is { } hah && hah > ahora);
        }
        // With automatic renewal, any state other than "active" or "PENDIENTE" blocks the change;
        // "PENDIENTE" falls through to the paid-period check and the final contract option.
        if (r.RenovacionStripe && r.Estado != "PENDIENTE")
            return new AplicacionCambio("Suscripción pendiente de regularizar", null,
                "Actualiza el estado o revisa el portal de pagos antes de contratar otra suscripción.",
                "Revisar estado de Stripe", false);

        // Courtesy and upgrade-adjustment payments do not count as a paid period; only other
        // payments ending after now do.
        bool periodoPagado = r.Pagos.Any(p => p.Metodo is not ("CORTESIA" or "STRIPE_ACTUALIZACION" or "STRIPE_AMPLIACION")
                && p.Hasta > ahora);
        if (!r.RenovacionStripe && periodoPagado && r.PuedeOperar && r.Hasta is { } hasta && hasta > ahora)
            return new AplicacionCambio("Revisión al renovar con PRITERIA", r.Hasta,
                "Durante el periodo pagado solo se permiten ampliaciones elegibles. Para reducir el paquete o revisar su precio, contacta a PRITERIA al renovar.",
                "Cambio disponible al renovar", false);
        // This fallback is the only result that marks Contratacion as true.
        return new AplicacionCambio("Inicio al confirmar el pago", null,
            "Revisarás el importe antes de pagar. El periodo de gracia no es un periodo pagado ni confirma un cargo automático.",
            "Revisar contratación y pago", true, true);
    }
}
