/*
 * Carries an answer text with its period, clarification and generation flags, and an optional
 * analysis. The analysis groups current and prior period figures, breakdowns by day, hour, product
 * and payment, plus stock, forecast, planning and expense sections. A separate record reports the
 * outcome of a Groq connection test.
 */
namespace SelneVik.Contracts;

public sealed class PriteriaIqResponse
{
    public string Respuesta { get; set; } = "";
    public string Periodo { get; set; } = "";
    public bool GeneradaPorIa { get; set; }
    public bool RequiereAclaracion { get; set; }
    /// <summary>
    /// Nullable, so consumers must check it before reading any figures.
    /// </summary>
    public PriteriaIqAnalisis? Analisis { get; set; }
    public List<string> RecursosConsultados { get; set; } = new();
    public List<PriteriaIqDato> Datos { get; set; } = new();
}

public sealed class PriteriaIqAnalisis
{
    public decimal Ingresos { get; set; }
    public decimal IngresosAnteriores { get; set; }
    public int Tickets { get; set; }
    public int TicketsAnteriores { get; set; }
    public decimal Descuentos { get; set; }
    public int TicketsCortesia { get; set; }
    public string PeriodoAnterior { get; set; } = "";
    /// <summary>
    /// Defaults to an IANA time zone id unless a caller overwrites it.
    /// </summary>
    public string ZonaHoraria { get; set; } = "America/Mexico_City";
    /// <summary>
    /// These three flags default to true, unlike GastosPermitidos, which defaults to false.
    /// </summary>
    public bool VentasPermitidas { get; set; } = true;
    public bool InventarioPermitido { get; set; } = true;
    public bool PlaneacionPermitida { get; set; } = true;
    /// <summary>
    /// These sections stay null until assigned; ErrorInventario and ErrorPlaneacion hold
    /// per-resource messages beside them.
    /// </summary>
    public PriteriaIqProyeccion? Proyeccion { get; set; }
    public PriteriaIqInventario? Inventario { get; set; }
    public PlaneacionDashboard? Planeacion { get; set; }
    /// <summary>
    /// Lists start empty rather than null, so callers can append directly.
    /// </summary>
    public List<PriteriaIqDia> Dias { get; set; } = new();
    public List<PriteriaIqHora> Horas { get; set; } = new();
    public List<PriteriaIqProducto> Productos { get; set; } = new();
    public List<PriteriaIqPago> Pagos { get; set; } = new();
    public List<string> Hallazgos { get; set; } = new();

    // Gastos (Egresos)
    public PriteriaIqGastos? Gastos { get; set; }
    public bool GastosPermitidos { get; set; }
    public string? ErrorGastos { get; set; }

    // Contexto de operación
    public DateTime? OperacionConsultadaEnUtc { get; set; }

    // Errores informativos de recursos individuales
    public string? ErrorInventario { get; set; }
    public string? ErrorPlaneacion { get; set; }
}

/// <summary>Resultado de la prueba de conexión con Groq.</summary>
public sealed record GroqConnectionTestResult(
    bool Configurada,
    bool ConexionExitosa,
    string? Modelo,
    string Mensaje
);
