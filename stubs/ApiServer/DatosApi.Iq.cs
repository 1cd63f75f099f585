// Stand-in for the API server's data: what the assistant (PRITERIA IQ) reads — the analysis of a
// period's sales, worked out from the sales the tills uploaded, against the previous period of the
// same length, with a projection. The outside AI service that would word the answer can't be
// reached: a plain stand-in composes it from those figures and the question (GeneradaPorIa false).
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using SelneVik.Contracts;
using SelneVik.Shared.Dto;

namespace SelneVik.ApiServer;

public sealed partial class DatosApi
{
    /// <summary>The zone the company's days and hours are counted in.</summary>
    public static readonly TimeZoneInfo ZonaEmpresa = TimeZoneInfo.FindSystemTimeZoneById("America/Mexico_City");
    static readonly CultureInfo Pesos = CultureInfo.GetCultureInfo("es-MX");

    static DateTime Local(DateTime utc) => TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), ZonaEmpresa);
    static string Dinero(decimal n) => n.ToString("C2", Pesos) + " MXN";
    static string Dia(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    static string Rango(DateTime desde, DateTime hasta) => $"{desde:dd/MM/yyyy} – {hasta:dd/MM/yyyy}";

    /// <summary>Sales not cancelled, of the branch asked for and one the user may see, made between two local dates.</summary>
    IEnumerable<VentaPosDatos> VentasVisibles(UsuarioDatos usuario, Guid? sucursalId, DateTime desde, DateTime hasta) =>
        VentasPos.Where(v => !v.Cancelada && (sucursalId == null || v.SucursalId == sucursalId)
            && (usuario.PuedeVerTodasSucursales || v.SucursalId == usuario.SucursalId)
            && Local(v.Ticket.Fecha).Date >= desde && Local(v.Ticket.Fecha).Date <= hasta);

    /// <summary>
    /// The period asked for: the request's dates, or else the question's words (hoy, ayer, esta
    /// semana, la semana pasada, este mes, el mes pasado, este año, los últimos N días), or else the
    /// last seven days. Complete days leave today out.
    /// </summary>
    static (DateTime Desde, DateTime Hasta, string Nombre) PeriodoIq(PriteriaIqRequest r, DateTime hoy)
    {
        var pregunta = r.Pregunta.ToLowerInvariant();
        bool Dice(string palabras) => Regex.IsMatch(pregunta, $@"\b({palabras})\b");
        var lunes = hoy.AddDays(-(((int)hoy.DayOfWeek + 6) % 7));
        var mes = new DateTime(hoy.Year, hoy.Month, 1);
        var ultimos = Regex.Match(pregunta, @"\b[úu]ltimos (\d{1,3}) d[íi]as\b");
        var (desde, hasta, nombre) =
            r.Desde is { } d && r.Hasta is { } h ? (d.Date, h.Date, "del periodo elegido")
            : ultimos.Success ? (hoy.AddDays(1 - int.Parse(ultimos.Groups[1].Value)), hoy, $"de los últimos {ultimos.Groups[1].Value} días")
            : Dice("ayer") ? (hoy.AddDays(-1), hoy.AddDays(-1), "de ayer")
            : Dice("hoy") ? (hoy, hoy, "de hoy")
            : Dice("semana pasada") ? (lunes.AddDays(-7), lunes.AddDays(-1), "de la semana pasada")
            : Dice("semana") ? (lunes, hoy, "de esta semana")
            : Dice("mes pasado") ? (mes.AddMonths(-1), mes.AddDays(-1), "del mes pasado")
            : Dice("mes") ? (mes, hoy, "de este mes")
            : Dice("año") ? (new DateTime(hoy.Year, 1, 1), hoy, "de este año")
            : (hoy.AddDays(-6), hoy, "de los últimos 7 días");
        if (r.DiasCompletos && hasta >= hoy) hasta = hoy.AddDays(-1);
        return (desde, hasta, nombre);
    }

    /// <summary>
    /// The analysis of the period asked for and the answer composed from it. A question left blank
    /// or a period that ends before it starts (or spans over a year) is refused.
    /// </summary>
    public PriteriaIqResponse AnalizarIq(PriteriaIqRequest r, UsuarioDatos usuario)
    {
        if (string.IsNullOrWhiteSpace(r.Pregunta)) throw new InvalidOperationException("Escribe tu pregunta.");
        var hoy = Local(DateTime.UtcNow).Date;
        var (desde, hasta, nombre) = PeriodoIq(r, hoy);
        if (hasta < desde || (hasta - desde).Days > 366)
            throw new InvalidOperationException("Revisa el periodo: debe terminar después de empezar y abarcar un año como máximo.");
        var dias = (hasta - desde).Days + 1;
        var desdeAnterior = desde.AddDays(-dias);
        bool Puede(string permiso) => usuario.Permisos.GetValueOrDefault(permiso);
        var a = new PriteriaIqAnalisis
        {
            PeriodoAnterior = Rango(desdeAnterior, desde.AddDays(-1)), ZonaHoraria = ZonaEmpresa.Id, OperacionConsultadaEnUtc = DateTime.UtcNow,
            VentasPermitidas = Puede("ventas.ver"), InventarioPermitido = Puede("inventario.ver"), PlaneacionPermitida = Puede("planeacion.ver"), GastosPermitidos = Puede("finanzas.ver")
        };
        var respuesta = new PriteriaIqResponse { Periodo = Rango(desde, hasta), Analisis = a };
        if (!a.VentasPermitidas)
        {
            respuesta.Respuesta = "Tu usuario no tiene permiso para consultar ventas. Pide acceso al administrador de tu empresa.";
            return respuesta;
        }
        var ventas = VentasVisibles(usuario, r.SucursalId, desde, hasta).Select(v => v.Ticket).ToList();
        var anteriores = VentasVisibles(usuario, r.SucursalId, desdeAnterior, desde.AddDays(-1)).Select(v => v.Ticket).ToList();
        var porDia = VentasVisibles(usuario, r.SucursalId, DateTime.MinValue, hoy).GroupBy(v => Local(v.Ticket.Fecha).Date)
            .ToDictionary(g => g.Key, g => g.Sum(v => v.Ticket.Total));
        a.Ingresos = ventas.Sum(t => t.Total);
        a.IngresosAnteriores = anteriores.Sum(t => t.Total);
        a.Tickets = ventas.Count;
        a.TicketsAnteriores = anteriores.Count;
        a.Descuentos = ventas.Sum(t => t.Descuento);
        a.TicketsCortesia = ventas.Count(t => t.Lineas.Any(l => l.IvaCortesia.HasValue));
        a.Dias = Enumerable.Range(0, dias).Select(i => new PriteriaIqDia(Dia(desde.AddDays(i)), Dia(desdeAnterior.AddDays(i)),
            porDia.GetValueOrDefault(desde.AddDays(i)), porDia.GetValueOrDefault(desdeAnterior.AddDays(i)))).ToList();
        a.Horas = ventas.GroupBy(t => Local(t.Fecha).Hour).OrderBy(g => g.Key).Select(g => new PriteriaIqHora(g.Key, g.Sum(t => t.Total), g.Count())).ToList();
        a.Productos = ventas.SelectMany(t => t.Lineas).GroupBy(l => l.Producto)
            .Select(g => new PriteriaIqProducto(g.Key, g.Sum(l => l.Cantidad), g.Sum(l => l.Importe))).OrderByDescending(p => p.Importe).Take(10).ToList();
        a.Pagos = ventas.SelectMany(t => t.Pagos).GroupBy(p => p.Forma).Select(g => new PriteriaIqPago(g.Key, g.Sum(p => p.Monto))).OrderByDescending(p => p.Monto).ToList();
        a.Proyeccion = ProyeccionIq(porDia, hoy);
        a.Hallazgos = HallazgosIq(a);
        respuesta.Respuesta = RespuestaIq(r.Pregunta, nombre, respuesta.Periodo, a);
        respuesta.RecursosConsultados = ["ventas"];
        respuesta.Datos =
        [
            new() { Etiqueta = "Periodo", Valor = respuesta.Periodo }, new() { Etiqueta = "Ingresos", Valor = Dinero(a.Ingresos) },
            new() { Etiqueta = "Tickets", Valor = a.Tickets.ToString(Pesos) }, new() { Etiqueta = "Periodo anterior", Valor = a.PeriodoAnterior }
        ];
        return respuesta;
    }

    /// <summary>
    /// The next seven days at the daily average of the complete days since the first sale (the last
    /// 28 at most); seven such days are needed.
    /// </summary>
    static PriteriaIqProyeccion ProyeccionIq(Dictionary<DateTime, decimal> porDia, DateTime hoy)
    {
        var primero = porDia.Keys.Where(d => d < hoy).DefaultIfEmpty(hoy).Min();
        var desde = primero > hoy.AddDays(-28) ? primero : hoy.AddDays(-28);
        var historia = Enumerable.Range(0, (hoy - desde).Days).Select(i => desde.AddDays(i))
            .Select(d => new PriteriaIqDia(Dia(d), "", porDia.GetValueOrDefault(d), 0)).ToList();
        var p = new PriteriaIqProyeccion { HorizonteDias = 7, DiasHistoricos = historia.Count, Historia = historia,
            Metodo = $"Promedio diario de los últimos {historia.Count} días completos" };
        if (historia.Count < 7)
        {
            p.Advertencia = $"Se necesitan al menos 7 días completos con ventas registradas para proyectar; hay {historia.Count}.";
            return p;
        }
        var promedio = Math.Round(historia.Average(x => x.Ingresos), 2);
        p.Disponible = true;
        p.Dias = Enumerable.Range(1, 7).Select(i => new PriteriaIqProyeccionDia(Dia(hoy.AddDays(i)), promedio)).ToList();
        p.Advertencia = "Es el promedio de lo vendido, no una predicción: no considera temporadas, promociones ni días festivos.";
        return p;
    }

    static List<string> HallazgosIq(PriteriaIqAnalisis a)
    {
        if (a.Tickets == 0) return ["No hay ventas completadas en el periodo."];
        var hallazgos = new List<string>
        {
            a.IngresosAnteriores == 0 ? "No hubo ventas en el periodo anterior con qué comparar."
                : $"Los ingresos {(a.Ingresos >= a.IngresosAnteriores ? "subieron" : "bajaron")} {Math.Abs(a.Ingresos - a.IngresosAnteriores) / a.IngresosAnteriores * 100:0.0}% frente al periodo anterior."
        };
        var hora = a.Horas.MaxBy(h => h.Ingresos)!;
        hallazgos.Add($"La hora con más ingresos fue las {hora.Hora:00}:00, con {Dinero(hora.Ingresos)} en {hora.Tickets} tickets.");
        hallazgos.Add($"{a.Productos[0].Nombre} fue el producto con mayor importe: {Dinero(a.Productos[0].Importe)}.");
        if (a.Pagos.Count > 0 && a.Pagos.Sum(p => p.Monto) > 0)
            hallazgos.Add($"{a.Pagos[0].Forma.Replace('_', ' ')} concentró el {a.Pagos[0].Monto / a.Pagos.Sum(p => p.Monto) * 100:0.0}% de lo cobrado.");
        if (a.Descuentos > 0) hallazgos.Add($"Se otorgaron {Dinero(a.Descuentos)} en descuentos; {a.TicketsCortesia} tickets llevaron cortesía.");
        return hallazgos;
    }

    /// <summary>
    /// The answer the outside AI service would word: a heading with the period, a first line on what
    /// the question is about (hours, products, payments or the total), the figures as a list and the
    /// findings numbered.
    /// </summary>
    static string RespuestaIq(string pregunta, string nombre, string periodo, PriteriaIqAnalisis a)
    {
        var texto = new StringBuilder($"Ventas {nombre} ({periodo}):\n");
        if (a.Tickets == 0)
            return texto.Append("No hay ventas completadas en el periodo.\n\nRespuesta compuesta por el sistema: el servicio de IA no está disponible.").ToString();
        var p = pregunta.ToLowerInvariant();
        var hora = a.Horas.MaxBy(h => h.Ingresos)!;
        texto.AppendLine(Regex.IsMatch(p, @"\bhora(s|rio)?\b")
                ? $"Tu hora de mayores ventas fue las **{hora.Hora:00}:00**, con {Dinero(hora.Ingresos)} en {hora.Tickets} tickets."
            : Regex.IsMatch(p, @"\bproducto")
                ? $"Tu producto con mayor importe fue **{a.Productos[0].Nombre}**: {a.Productos[0].Cantidad:0.##} vendidos por {Dinero(a.Productos[0].Importe)}."
            : Regex.IsMatch(p, @"\b(pago|pagos|tarjeta|efectivo|transferencia)\b") && a.Pagos.Count > 0
                ? $"Te pagaron sobre todo en **{a.Pagos[0].Forma.Replace('_', ' ')}**: {Dinero(a.Pagos[0].Monto)}."
            : $"Vendiste **{Dinero(a.Ingresos)}** en {a.Tickets} tickets.");
        texto.AppendLine()
            .AppendLine($"- Ingresos: **{Dinero(a.Ingresos)}** (periodo anterior, {a.PeriodoAnterior}: {Dinero(a.IngresosAnteriores)}).")
            .AppendLine($"- Tickets: {a.Tickets} (anterior: {a.TicketsAnteriores}); ticket promedio {Dinero(a.Ingresos / a.Tickets)}.")
            .AppendLine($"- Descuentos: {Dinero(a.Descuentos)}; tickets con cortesía: {a.TicketsCortesia}.")
            .AppendLine($"- Formas de pago: {string.Join(", ", a.Pagos.Select(x => $"{x.Forma.Replace('_', ' ')} {Dinero(x.Monto)}"))}.")
            .AppendLine().AppendLine("Lo que muestran tus datos:");
        for (var i = 0; i < a.Hallazgos.Count; i++) texto.AppendLine($"{i + 1}. {a.Hallazgos[i]}");
        return texto.AppendLine().Append("Respuesta compuesta por el sistema con las cifras del periodo: el servicio de IA no está disponible.").ToString();
    }
}
