/*
 * Turns a revenue projection into chart coordinates for a 600-unit-wide plot. Dates from the
 * history and the estimated days are spaced linearly from X 75. Revenue is scaled against the
 * largest value so that it reaches Y 20 over a baseline at 180. Two point strings are built: one
 * for the real line and one for the estimated line.
 */
using SelneVik.Contracts;
using SelneVik.Shared.Clients;
using Microsoft.AspNetCore.Components;
using System.Globalization;

namespace SelneVik.Shared.Components;

public partial class PriteriaIqProyeccionGrafica
{
    private static readonly CultureInfo Cultura = CultureInfo.GetCultureInfo("es-MX");
    [Inject] private PosApiClient Api { get; set; } = default!;
    [Parameter, EditorRequired] public PriteriaIqProyeccion Proyeccion { get; set; } = new();
    private static DateTime Fecha(string s) => DateTime.ParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture);
    private static string N(decimal n) => n.ToString("0.##", CultureInfo.InvariantCulture);
    private static string Dinero(decimal n) => n.ToString("C2", Cultura) + " MXN";
    /// <summary>
    /// The floor of 1 keeps Y from dividing by zero when there are no points or every value is
    /// zero.
    /// </summary>
    private decimal Maximo => Math.Max(1, Proyeccion.Historia.Select(x => x.Ingresos).Concat(Proyeccion.Dias.Select(x => x.IngresoEstimado)).DefaultIfEmpty(0).Max());
    private List<string> Fechas => Proyeccion.Historia.Select(x => x.Fecha).Concat(Proyeccion.Dias.Select(x => x.Fecha)).ToList();
    /// <summary>
    /// Labels the first and last date plus every (Count/5)-th one, so 12 dates give a step of 2 and
    /// label indices 0, 2, 4, 6, 8, 10 and 11.
    /// </summary>
    private IEnumerable<string> FechasRotuladas => Fechas.Where((x, i) => i == 0 || i == Fechas.Count - 1 || i % Math.Max(1, Fechas.Count / 5) == 0);
    /// <summary>
    /// Fechas must not be empty, or Fechas[0] throws. Over a 10-day span, a date 5 days in maps to
    /// 75 + 5*600/10 = 375.
    /// </summary>
    private decimal X(string fecha) => 75 + (decimal)(Fecha(fecha) - Fecha(Fechas[0])).Days * 600 / Math.Max(1, (Fecha(Fechas[^1]) - Fecha(Fechas[0])).Days);
    /// <summary>
    /// Negative values are clamped to the baseline 180, and a value equal to Maximo maps to 20.
    /// </summary>
    private decimal Y(decimal n) => 180 - (Math.Max(0, n) / Maximo * 160);
    private string PuntosReales => string.Join(" ", Proyeccion.Historia.Select(x => N(X(x.Fecha)) + "," + N(Y(x.Ingresos))));
    /// <summary>
    /// Starting with the last historical point makes the estimated polyline continue from where the
    /// real one ends.
    /// </summary>
    private string PuntosEstimados => string.Join(" ", Proyeccion.Historia.TakeLast(1).Select(x => N(X(x.Fecha)) + "," + N(Y(x.Ingresos))).Concat(Proyeccion.Dias.Select(x => N(X(x.Fecha)) + "," + N(Y(x.IngresoEstimado)))));
}
