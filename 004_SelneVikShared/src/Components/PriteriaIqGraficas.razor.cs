/*
 * Backs a Razor component that shows charts from an analysis result: it decides which sections
 * appear and turns the result's figures into display strings. Mostrar checks each section against
 * the analysis's permission flags and then against the optional topic. The Max properties give
 * per-series maxima, and Porcentaje turns a value and a maximum into a percentage string clamped
 * to 0–100.
 */
using SelneVik.Contracts;
using SelneVik.Shared.Clients;
using Microsoft.AspNetCore.Components;
using System.Globalization;

namespace SelneVik.Shared.Components;

public partial class PriteriaIqGraficas
{
    /// <summary>
    /// Maps each topic to the sections it keeps; a topic missing from this map filters nothing.
    /// </summary>
    private static readonly Dictionary<string, string[]> SeccionesPorTema = new()
    {
        ["ventas"] = ["kpis", "dias", "horas", "productos", "pagos", "proyeccion"],
        ["rentabilidad"] = ["kpis", "resultado", "productos", "gastos"],
        ["inventario"] = ["inventario", "abasto", "productos"],
        ["gastos"] = ["gastos", "resultado"]
    };

    [Inject] private PosApiClient Api { get; set; } = default!;
    [Parameter, EditorRequired] public PriteriaIqAnalisis Analisis { get; set; } = new();
    [Parameter] public string? Tema { get; set; }

    /// <summary>
    /// A section shows only if permitted. With Tema "gastos", "gastos" can show but "kpis" cannot;
    /// with a null or unmapped Tema, every permitted section shows.
    /// </summary>
    private bool Mostrar(string seccion) =>
        PermitidaPorUsuario(seccion) &&
        (Tema is null || !SeccionesPorTema.TryGetValue(Tema, out var incluidas) || incluidas.Contains(seccion));

    /// <summary>
    /// "resultado" needs both the sales and expense permissions; unrecognised section names are
    /// always allowed.
    /// </summary>
    private bool PermitidaPorUsuario(string seccion) => seccion switch
    {
        "kpis" or "dias" or "horas" or "pagos" or "productos" or "proyeccion" => Analisis.VentasPermitidas,
        "inventario" => Analisis.InventarioPermitido,
        "abasto" => Analisis.PlaneacionPermitida,
        "resultado" => Analisis.VentasPermitidas && Analisis.GastosPermitidos,
        "gastos" => Analisis.GastosPermitidos,
        _ => true
    };

    /// <summary>
    /// Lists denied areas in this fixed order; the list is empty when every flag is true.
    /// </summary>
    private List<string> SinPermiso =>
        new (bool Permitida, string Nombre)[] { (Analisis.VentasPermitidas, "ventas"), (Analisis.InventarioPermitido, "inventario"), (Analisis.PlaneacionPermitida, "planeación"), (Analisis.GastosPermitidos, "gastos") }
            .Where(x => !x.Permitida).Select(x => x.Nombre).ToList();

    /// <summary>
    /// DefaultIfEmpty keeps Max from throwing on an empty list and yields 0, as does a null Gastos.
    /// </summary>
    private decimal MaxGasto => Analisis.Gastos?.Categorias.Select(c => c.Importe).DefaultIfEmpty().Max() ?? 0;

    private string VariacionGastos
    {
        get
        {
            var g = Analisis.Gastos;
            // A zero previous total would divide by zero, so a fixed text is returned instead.
            if (g is null || g.TotalAnterior == 0) return "sin base porcentual comparable";
            var variacion = (g.Total - g.TotalAnterior) / g.TotalAnterior * 100;
            // The three format sections print a sign for gains and losses: 110 against 100 gives
            // "+10.0% frente al anterior".
            return $"{variacion:+0.0;-0.0;0.0}% frente al anterior";
        }
    }

    private string CorteOperacion
    {
        get
        {
            if (!Analisis.OperacionConsultadaEnUtc.HasValue) return "consulta reciente";
            try
            {
                // An unknown or invalid zone id falls back to the same text as a missing
                // timestamp.
                var zona = TimeZoneInfo.FindSystemTimeZoneById(Analisis.ZonaHoraria);
                // Marking the value as UTC keeps ConvertTimeFromUtc from rejecting a Local-kind
                // value.
                var utc = DateTime.SpecifyKind(Analisis.OperacionConsultadaEnUtc.Value, DateTimeKind.Utc);
                var local = TimeZoneInfo.ConvertTimeFromUtc(utc, zona);
                return local.ToString("dd/MM/yyyy HH:mm", Cultura);
            }
            catch (TimeZoneNotFoundException) { return "consulta reciente"; }
            catch (InvalidTimeZoneException) { return "consulta reciente"; }
        }
    }

    /// <summary>
    /// Takes the larger of current and previous income per day, so both stay within one scale.
    /// </summary>
    private decimal MaxDia => Analisis.Dias.Select(d => Math.Max(d.Ingresos, d.IngresosAnteriores)).DefaultIfEmpty().Max();
    private decimal MaxHora => Analisis.Horas.Select(h => h.Ingresos).DefaultIfEmpty().Max();
    private decimal MaxPago => Analisis.Pagos.Select(p => p.Monto).DefaultIfEmpty().Max();

    private string Variacion
    {
        get
        {
            if (Analisis.IngresosAnteriores == 0) return "Sin base porcentual comparable";
            var valor = (Analisis.Ingresos - Analisis.IngresosAnteriores) / Analisis.IngresosAnteriores * 100;
            return $"{valor:+0.0;-0.0;0.0}% frente al anterior";
        }
    }

    private static string Dinero(decimal n) => n.ToString("C2", Cultura) + " MXN";
    /// <summary>
    /// A zero or negative max gives "0"; 50 against 200 gives "25".
    /// </summary>
    private static string Porcentaje(decimal n, decimal max) =>
        (max <= 0 ? 0 : Math.Clamp(n / max * 100, 0, 100)).ToString("0.##", CultureInfo.InvariantCulture);
    /// <summary>
    /// Text that is not a yyyy-MM-dd date is returned unchanged.
    /// </summary>
    private static string Fecha(string s) => DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var f) ? f.ToString("dd/MM") : s;
    private static readonly CultureInfo Cultura = CultureInfo.GetCultureInfo("es-MX");
}
