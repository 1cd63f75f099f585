using System;

namespace SelneVik.Contracts;

/// <summary>
/// Configuración de cortesías automáticas por venta.
/// </summary>

public sealed record PoliticaCortesias(
    bool Activa = false,
    decimal Porcentaje = 3m,
    decimal AlertaPorcentaje = 80m,
    bool PermitirExcepcionAdministrador = false
);

/// <summary>
/// Saldo mensual del pool de cortesías.
/// </summary>
public sealed record SaldoCortesias(
    bool Activa,
    string Mes,
    decimal Porcentaje,
    decimal VentasNetas,
    decimal Presupuesto,
    decimal Aplicado,
    decimal Reservado,
    decimal Disponible,
    bool Alerta
);

/// <summary>
/// Resumen de una venta marcada como cortesía para reporte.
/// </summary>
public sealed record CortesiaMovimiento(
    Guid VentaId,
    string Folio,
    DateTime Fecha,
    string Sucursal,
    string Solicitante,
    string Autoriza,
    string Motivo,
    decimal ImporteNeto
);
