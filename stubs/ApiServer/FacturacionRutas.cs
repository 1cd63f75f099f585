// Stand-in API server: the subscription billing routes (api/facturacion/*) and a plain stand-in of
// the card payment processor. Its checkout and portal addresses point at a page of this server
// whose payment never completes, so the company stays unpaid: only a test's own call of
// DatosApi.MarcarPagada marks it paid.
using SelneVik.Contracts.Facturacion;

namespace SelneVik.ApiServer;

public static class FacturacionRutas
{
    public static void MapFacturacion(this IEndpointRouteBuilder app)
    {
        var f = app.MapGroup("api/facturacion");

        f.MapGet("planes", (DatosApi datos) => { lock (datos) return datos.Planes.ToList(); });

        f.MapGet("resumen", (DatosApi datos) => { lock (datos) return Resumen(datos); });

        f.MapGet("modulos", (Guid planId, DatosApi datos) =>
        {
            lock (datos)
            {
                var plan = datos.Planes.FirstOrDefault(p => p.Id == planId);
                if (plan == null) return Licencia.Error(StatusCodes.Status404NotFound, "PLAN_NO_ENCONTRADO", "El plan no existe.");
                return Results.Json(datos.Modulos.Where(m => m.Activo).Select(m => new ModuloContratableInfo(m.Id, m.Clave, m.Nombre, m.Descripcion,
                    m.PrecioMensual, m.DisponibleVentaOnline, plan.ModulosIncluidos.Any(i => i.Clave == m.Clave))).ToList());
            }
        });

        // Card checkout of a new contract: the link leads to the processor stand-in, which never pays.
        f.MapPost("checkout", (SeleccionSuscripcion s, HttpContext contexto, DatosApi datos) =>
        {
            lock (datos)
            {
                var plan = datos.Planes.FirstOrDefault(p => p.Id == s.PlanId);
                if (plan is not { Activo: true, VentaPublica: true })
                    return Licencia.Error(StatusCodes.Status400BadRequest, "PLAN_NO_DISPONIBLE", "El plan elegido no está disponible.");
                var total = Mensualidad(datos, s)!.Value;
                if (Math.Abs(total - s.TotalConfirmado) > 0.01m)
                    return Licencia.Error(StatusCodes.Status409Conflict, "TOTAL_DISTINTO", $"El importe es de ${total:N2} MXN. Revisa la contratación antes de pagar.");
                datos.Empresa.CheckoutPendiente = Guid.NewGuid();
                return Results.Json(new EnlaceCobro(Pago(contexto, datos.Empresa.CheckoutPendiente.Value)));
            }
        });

        f.MapPost("cancelar-checkout", (DatosApi datos) =>
        {
            lock (datos) datos.Empresa.CheckoutPendiente = null;
            return Results.NoContent();
        });

        f.MapPost("portal", (HttpContext contexto) => new EnlaceCobro(Pago(contexto, null)));

        f.MapPost("mora/{id:guid}/checkout", (Guid id, HttpContext contexto, DatosApi datos) =>
        {
            lock (datos)
                return datos.Empresa.Cargos.Any(c => c.Id == id && c.Estado == "PENDIENTE")
                    ? Results.Json(new EnlaceCobro(Pago(contexto, id)))
                    : Licencia.Error(StatusCodes.Status404NotFound, "CARGO_NO_ENCONTRADO", "No hay un cargo pendiente con ese identificador.");
        });

        // Asks the processor for news; the stand-in processor never reports a payment.
        f.MapPost("actualizar", () => Results.NoContent());

        // An extension quotes on a paid period; an immediate one is charged through the processor.
        f.MapPost("ampliaciones/cotizar", (AmpliacionRequest s, DatosApi datos) =>
        {
            lock (datos)
            {
                var e = datos.Empresa;
                if (!datos.LicenciaVigente)
                    return Licencia.Error(StatusCodes.Status409Conflict, "SIN_PERIODO_VIGENTE", "Primero contrata un plan: la ampliación se aplica sobre un periodo pagado.");
                if (e.Ampliacion != null)
                    return Licencia.Error(StatusCodes.Status409Conflict, "AMPLIACION_PENDIENTE", "Ya hay una actualización pendiente.");
                var plan = datos.Planes.FirstOrDefault(p => p.Id == s.PlanId);
                if (plan is not { Activo: true })
                    return Licencia.Error(StatusCodes.Status400BadRequest, "PLAN_NO_DISPONIBLE", "El plan elegido no está disponible.");
                var nueva = Mensualidad(datos, s)!.Value;
                var diferencia = nueva - (Mensualidad(datos, SeleccionActual(datos)) ?? 0);
                var vence = datos.PagadaHasta!.Value;
                var cargo = s.Inmediata ? Math.Round(Math.Max(0, diferencia) * (decimal)(vence - DateTime.UtcNow).TotalDays / 30m, 2) : 0m;
                e.Ampliacion = new AmpliacionInfo(Guid.NewGuid(), "COTIZADA", nueva, diferencia, vence, null!, plan.Nombre,
                    plan.MaxSucursales + s.SucursalesExtra, plan.MaxCajas, s.Inmediata, cargo, DateTime.UtcNow.AddDays(1));
                return Results.Json(e.Ampliacion);
            }
        });

        f.MapPost("ampliaciones/{id:guid}/confirmar", (Guid id, HttpContext contexto, DatosApi datos) =>
        {
            lock (datos)
            {
                var e = datos.Empresa;
                if (e.Ampliacion?.Id != id || e.Ampliacion.Estado != "COTIZADA")
                    return Licencia.Error(StatusCodes.Status404NotFound, "AMPLIACION_NO_ENCONTRADA", "No hay una cotización pendiente con ese identificador.");
                // An immediate change waits on a payment that never completes; a later one waits on
                // a renewal.
                e.Ampliacion = e.Ampliacion.Inmediata
                    ? e.Ampliacion with { Estado = "PENDIENTE", Url = Pago(contexto, id) }
                    : e.Ampliacion with { Estado = "PROGRAMADA" };
                return Results.Json(e.Ampliacion);
            }
        });

        f.MapPost("ampliaciones/{id:guid}/descartar", (Guid id, DatosApi datos) =>
        {
            lock (datos)
            {
                if (datos.Empresa.Ampliacion?.Id != id)
                    return Licencia.Error(StatusCodes.Status404NotFound, "AMPLIACION_NO_ENCONTRADA", "No hay una cotización pendiente con ese identificador.");
                datos.Empresa.Ampliacion = null;
                return Results.NoContent();
            }
        });

        // The processor stand-in's page: no payment can be made here.
        app.MapGet("pago/{*referencia}", () => Results.Content(
            "<!doctype html><html lang=\"es\"><meta charset=\"utf-8\"><title>Pago no disponible</title>" +
            "<body><h1>Pago no disponible</h1><p>Este servidor sustituto no procesa pagos: el cobro nunca se completa " +
            "y la suscripción sigue sin pagar.</p></body></html>", "text/html; charset=utf-8"));
    }

    static string Pago(HttpContext contexto, Guid? referencia) =>
        $"{contexto.Request.Scheme}://{contexto.Request.Host}/pago/{referencia?.ToString() ?? "portal"}";

    static SeleccionSuscripcion SeleccionActual(DatosApi datos) => new()
    {
        PlanId = datos.Empresa.PlanId ?? Guid.Empty,
        Planeacion = datos.ModulosContratados.Contains("PLANEACION"),
        FacturacionElectronica = datos.ModulosContratados.Contains("FACTURACION"),
        SucursalesExtra = datos.Empresa.SucursalesExtra,
        ModulosAdicionalesIds = datos.Modulos.Where(m => datos.ModulosContratados.Contains(m.Clave)).Select(m => m.Id).ToList()
    };

    /// <summary>
    /// Monthly fee of a selection: the plan's price, its extra branches, and planning, e-invoicing
    /// and add-on modules that the plan does not include. Null for an unknown plan.
    /// </summary>
    static decimal? Mensualidad(DatosApi datos, SeleccionSuscripcion s)
    {
        var plan = datos.Planes.FirstOrDefault(p => p.Id == s.PlanId);
        if (plan == null) return null;
        bool Incluido(string clave) => plan.ModulosIncluidos.Any(m => m.Clave == clave);
        decimal Extra(string clave, bool pedido) =>
            pedido && !Incluido(clave) ? datos.Modulos.FirstOrDefault(m => m.Clave == clave)?.PrecioMensual ?? 0 : 0;
        return plan.PrecioVigente + plan.PrecioSucursal * s.SucursalesExtra
            + Extra("PLANEACION", s.Planeacion) + Extra("FACTURACION", s.FacturacionElectronica)
            + datos.Modulos.Where(m => m.DisponibleVentaOnline && s.ModulosAdicionalesIds.Contains(m.Id) && !Incluido(m.Clave)
                && m.Clave is not ("PLANEACION" or "FACTURACION")).Sum(m => m.PrecioMensual);
    }

    static ResumenSuscripcion Resumen(DatosApi datos)
    {
        var e = datos.Empresa;
        var plan = datos.PlanEmpresa;
        var vigente = datos.LicenciaVigente;
        var actual = SeleccionActual(datos);
        decimal Precio(string clave) => datos.Modulos.FirstOrDefault(m => m.Clave == clave)?.PrecioMensual ?? 0;
        return new ResumenSuscripcion
        {
            Estado = vigente ? "PAGADO" : e.CheckoutPendiente != null ? "PENDIENTE" : plan == null ? "SIN CONTRATAR" : "SIN PAGO REGISTRADO",
            Plan = plan?.Nombre ?? "",
            PlanId = plan?.Id,
            PrecioBaseContratado = vigente ? plan?.PrecioVigente : null,
            PrecioSucursalContratada = vigente ? plan?.PrecioSucursal : null,
            Ampliacion = e.Ampliacion,
            AccesoHasta = datos.PagadaHasta,
            Hasta = datos.PagadaHasta,
            StripeDisponible = true,
            PuedeOperar = vigente,
            Planeacion = actual.Planeacion || datos.IncluidoEnPlan("PLANEACION"),
            FacturacionElectronica = actual.FacturacionElectronica || datos.IncluidoEnPlan("FACTURACION"),
            PrecioPlaneacion = Precio("PLANEACION"),
            PrecioFacturacionElectronica = Precio("FACTURACION"),
            ModulosAdicionales = datos.Modulos.Where(m => actual.ModulosAdicionalesIds.Contains(m.Id) && m.Clave is not ("PLANEACION" or "FACTURACION"))
                .Select(m => new ModuloContratadoInfo(m.Id, m.Clave, m.Nombre, m.PrecioMensual)).ToList(),
            Sucursales = datos.Sucursales.Count(s => s.Activa),
            CajasPorSucursal = datos.Sucursales.Where(s => s.Activa).Select(s => datos.Cajas.Count(c => c.SucursalId == s.Id && c.Activa)).DefaultIfEmpty().Max(),
            SucursalesExtra = e.SucursalesExtra,
            Mensualidad = Mensualidad(datos, actual) ?? 0,
            Cargos = e.Cargos
        };
    }
}
