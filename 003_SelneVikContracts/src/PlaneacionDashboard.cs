namespace SelneVik.Contracts;

// ── Dashboard de planeación (PIE·G / PIE·E) ──────────────────────────
// Resumen operativo consumido por el Home del cliente. Cuando el
// inquilino no tiene el módulo, Disponible=false y el cliente muestra
// la tarjeta bloqueada y difuminada (nivel módulo), sin bloquear Home.
// Los conteos de PIE·G salen 0 si solo está PIE·E contratado; los de
// PIE·E salen 0 si solo está PIE·G.
public sealed class PlaneacionDashboard
{
    // False = el inquilino no ha contratado ni PIE·G ni PIE·E.
    public bool Disponible { get; set; }
    // Ambos paquetes activos (PIE·G + PIE·E).
    public bool Contratado { get; set; }

    // ── Compras (PIE·G)
    public int ComprasPendientes { get; set; }     // draft+confirmed+parcial
    /// <summary>
    /// These partial receptions are already counted inside ComprasPendientes, so adding the two
    /// values would count them twice.
    /// </summary>
    public int RecepcionesParciales { get; set; }  // subconjunto parcial

    // ── Producción (PIE·E)
    public int ProduccionesPendientes { get; set; }  // abierta+en_proceso

    // ── Órdenes unificadas (PIE·E)
    public int OrdenesVencidas { get; set; }        // abiertas con FechaPrometida < hoy

    // ── Proactivo (PIE·E → aprecia PIE·G)
    public int ComprasSinProveedor { get; set; }    // requisición sin cotización
}
