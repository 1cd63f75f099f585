using System;

namespace SelneVik.Contracts.Facturacion;

/// <summary>
/// Módulo contratable del catálogo comercial, con precio mensual, visibilidad en venta online y si viene
/// incluido en el plan.
/// </summary>
public sealed record ModuloContratableInfo(
    Guid Id,
    string Clave,
    string Nombre,
    string? Descripcion,
    decimal PrecioMensual,
    bool DisponibleVentaOnline,
    bool IncluidoEnPlan)
{
    /// <summary>
    /// The same flag as DisponibleVentaOnline, under the name plans use for it.
    /// </summary>
    public bool VentaPublica => DisponibleVentaOnline;
}

/// <summary>
/// A module already contracted: only identity, key, name and monthly price, without the catalog's
/// description or sale flags.
/// </summary>
public sealed record ModuloContratadoInfo(
    Guid Id,
    string Clave,
    string Nombre,
    decimal PrecioMensual);

/// <summary>
/// Item del catálogo de módulos comerciales, con Activo / DisponibleVentaOnline / PrecioMensual.
/// </summary>
public sealed record ModuloComercialInfo(
    Guid Id,
    string Clave,
    string Nombre,
    string? Descripcion,
    bool Activo,
    bool DisponibleVentaOnline,
    decimal PrecioMensual);

/// <summary>
/// Item del historial de pagos / periodos de cobertura del titular.
/// </summary>
public sealed record PagoLicenciaInfo(
    Guid Id,
    DateTime Fecha,
    string Metodo,
    decimal Monto,
    string? Referencia,
    DateTime Desde,
    DateTime Hasta,
    string? Plan,
    string? Nota);

/// <summary>
/// Respuesta al pedir un enlace de cobro (hosted checkout).
/// </summary>
public sealed record EnlaceCobro(string Url);

/// <summary>
/// Request to add modules, now or later. Every new instance gets a fresh OperacionId, so a resent
/// request keeps its original id only if the caller sets it explicitly. Inmediata stays false
/// unless set, so an omitted flag means not immediate.
/// </summary>
public sealed class AmpliacionRequest : SeleccionSuscripcion
{
    /// <summary>
    /// Identificador de la operación; por defecto un Guid nuevo.
    /// </summary>
    public Guid OperacionId { get; set; } = Guid.NewGuid();
    /// <summary>
    /// true → ampliación inmediata; false (default) → no inmediata.
    /// </summary>
    public bool Inmediata { get; set; }
}
