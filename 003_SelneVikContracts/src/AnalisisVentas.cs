using System;
using System.Collections.Generic;

namespace SelneVik.Contracts;

/// <summary>
/// Datos para el panel de análisis de ventas de un rango de fechas.
/// </summary>
public sealed class AnalisisVentas
{
    /// <summary>Inicio del rango analizado (local, en <see cref="ZonaHoraria"/>).</summary>
    public DateTime Desde { get; set; }
    /// <summary>Fin del rango analizado (local, en <see cref="ZonaHoraria"/>).</summary>
    public DateTime Hasta { get; set; }

    /// <summary>Total vendido en el rango.</summary>
    public decimal Ventas { get; set; }
    /// <summary>Devoluciones en el rango.</summary>
    public decimal Devoluciones { get; set; }
    /// <summary>Descuentos aplicados en el rango.</summary>
    public decimal Descuentos { get; set; }
    /// <summary>Cortesías en el rango.</summary>
    public decimal Cortesias { get; set; }

    /// <summary>Neto del rango (ventas menos devoluciones).</summary>
    public decimal Neto => Ventas - Devoluciones;

    /// <summary>
    /// Neto del rango anterior equivalente, para calcular la variación.
    /// </summary>
    public decimal NetoAnterior { get; set; }
    /// <summary>Tickets en el rango.</summary>
    public int Tickets { get; set; }
    /// <summary>Ticket promedio del rango (Ventas / Tickets, 0 si no hay tickets).</summary>
    public decimal TicketPromedio => Tickets == 0 ? 0 : Ventas / Tickets;

    /// <summary>
    /// Zona horaria de la tienda en la que se expresan los límites del rango.
    /// </summary>
    public string ZonaHoraria { get; set; } = "";

    /// <summary>Ventas por día del rango.</summary>
    public List<DiaVentas> Dias { get; set; } = new();
    /// <summary>
    /// Top de productos del rango por importe.
    /// </summary>
    public List<ProductoVentas> Productos { get; set; } = new();
}

/// <summary>Una barra diaria para visualizar el ritmo de un rango.</summary>
public sealed record DiaVentas(DateTime Fecha, decimal Ventas, decimal Devoluciones, int Tickets)
{
    /// <summary>Neto del día (ventas menos devoluciones).</summary>
    public decimal Neto => Ventas - Devoluciones;
}

/// <summary>Una fila del top de productos del rango.</summary>
public sealed record ProductoVentas(string Nombre, decimal Cantidad, decimal Importe);
