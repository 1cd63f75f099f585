/*
 * Drives a page for scheduling staff shifts by week and browsing paged cash-register shifts, each
 * shown only when the API reports the matching capability. Dates and hours are entered and shown
 * in Mexico City time and converted to UTC for every API call. API actions run through Ejecutar,
 * which raises the busy flag and turns any exception into the error text shown.
 */
using SelneVik.Shared.Clients;
using SelneVik.Shared.Dto;
using Microsoft.AspNetCore.Components;
using System.Globalization;

namespace SelneVik.Shared.Components;
public partial class TurnosEmpresa:ComponentBase
{
    [Inject] private PosApiClient Api{get;set;}=null!;
    private readonly TimeZoneInfo zona=TimeZoneInfo.FindSystemTimeZoneById("America/Mexico_City");
    private readonly CultureInfo cultura=CultureInfo.GetCultureInfo("es-MX");
    private List<UsuarioInfo> usuarios=[];
    private List<Sucursal> sucursales=[];
    private List<HorarioInfo> horarios=[];
    private PagedResult<TurnoCajaInfo> turnos=new();
    private DateTime fecha,semana;private string entrada="08:00",salida="16:00",nota="";private int pagina=1;private string? error,aviso,filtro;private Guid? usuario,sucursal,cancelar;private bool busy,verCaja,formulario,diaSiguiente,turnosDisponible,posDisponible;
    /// <summary>
    /// An empty or null filter keeps every schedule; otherwise only rows whose branch name equals
    /// it, ordered by start.
    /// </summary>
    private IEnumerable<HorarioInfo> Visibles=>horarios.Where(x=>string.IsNullOrEmpty(filtro)||x.Sucursal==filtro).OrderBy(x=>x.Inicio);
    /// <summary>
    /// Lunes steps back to Monday: Sunday gives (0+6)%7 = 6 days back, Wednesday (3+6)%7 = 2.
    /// </summary>
    private DateTime Hoy=>FechaLocal(DateTime.UtcNow).Date;private DateTime Lunes(DateTime d)=>d.Date.AddDays(-(((int)d.DayOfWeek+6)%7));
    /// <summary>
    /// Marking the value Unspecified makes it read as Mexico City wall-clock time.
    /// </summary>
    private DateTime Utc(DateTime d)=>TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(d,DateTimeKind.Unspecified),zona);
    private DateTime FechaLocal(DateTime d)=>TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(d,DateTimeKind.Utc),zona);
    private string Local(DateTime d)=>FechaLocal(d).ToString("dd/MM/yyyy HH:mm");
    /// <summary>
    /// With entrada 22:00, salida 06:00 and diaSiguiente set, the end is 06:00 next day, eight
    /// hours later; without the flag the end precedes the start and is rejected. Spans over 24
    /// hours, such as 08:00 to 09:00 next day, also fail.
    /// </summary>
    private bool Intervalo(out DateTime inicio,out DateTime fin,out string mensaje){fin=inicio=fecha;mensaje="Completa la fecha y ambas horas.";if(fecha==default||!TimeOnly.TryParseExact(entrada,["HH:mm","HH:mm:ss"],CultureInfo.InvariantCulture,DateTimeStyles.None,out var ein)||!TimeOnly.TryParseExact(salida,["HH:mm","HH:mm:ss"],CultureInfo.InvariantCulture,DateTimeStyles.None,out var esal))return false;inicio=fecha.Date.Add(ein.ToTimeSpan());fin=fecha.Date.AddDays(diaSiguiente?1:0).Add(esal.ToTimeSpan());if(fin<=inicio){mensaje="La salida debe ser posterior a la entrada. Si termina de madrugada, marca salida al día siguiente.";return false;}if(fin-inicio>TimeSpan.FromHours(24)){mensaje="El turno no puede durar más de 24 horas.";return false;}return true;}
    /// <summary>
    /// If reading capabilities throws, both flags stay false and nothing loads; with only POS
    /// available the cash view opens first.
    /// </summary>
    protected override async Task OnInitializedAsync(){semana=Lunes(Hoy);fecha=Hoy;try{var caps=await Api.GetCapacidades();turnosDisponible=caps.Any(x=>x.Clave=="TURNOS"&&x.Disponible);posDisponible=caps.Any(x=>x.Clave=="POS"&&x.Disponible);if(!turnosDisponible&&posDisponible)verCaja=true;}catch{turnosDisponible=posDisponible=false;}if(!turnosDisponible&&!posDisponible)return;await Ejecutar(async()=>{sucursales=await Api.GetSucursales();if(turnosDisponible){usuarios=await Api.GetUsuarios();await Cargar();}if(verCaja&&posDisponible)turnos=await Api.GetTurnosCaja(pagina);});}
    /// <summary>
    /// The date defaults to today when today lies in the displayed week, else to that week's
    /// Monday.
    /// </summary>
    private void Nuevo(){formulario=true;fecha=Hoy>=semana&&Hoy<semana.AddDays(7)?Hoy:semana;entrada="08:00";salida="16:00";diaSiguiente=false;nota="";error=aviso=null;}
    private async Task Cargar()=>horarios=await Api.GetHorarios(Utc(semana),Utc(semana.AddDays(7)));
    /// <summary>
    /// Clears any pending cancel and the old rows before loading, so a stale week never shows.
    /// </summary>
    private async Task ConsultarSemana(){semana=Lunes(semana);cancelar=null;horarios.Clear();await Ejecutar(Cargar);}
    private async Task MoverSemana(int dias){semana=semana.AddDays(dias);await ConsultarSemana();}
    private async Task EstaSemana(){semana=Lunes(Hoy);await ConsultarSemana();}
    private void MostrarPersonal(){verCaja=false;error=aviso=null;}
    private async Task MostrarCaja(){verCaja=true;aviso=null;await ActualizarCaja();}
    /// <summary>
    /// Validation failures are thrown so Ejecutar displays them; on success the agenda jumps to the
    /// new shift's week and drops the filter so it is visible.
    /// </summary>
    private async Task Crear()=>await Ejecutar(async()=>{if(usuario is null||sucursal is null)throw new InvalidOperationException("Selecciona la persona y la sucursal.");if(!Intervalo(out var inicio,out var fin,out var mensaje))throw new InvalidOperationException(mensaje);await Api.CrearHorario(usuario.Value,sucursal.Value,Utc(inicio),Utc(fin),nota);formulario=false;semana=Lunes(inicio);filtro=null;aviso="Turno programado. Ya aparece en la agenda.";await Cargar();});
    private async Task Cancelar(Guid id)=>await Ejecutar(async()=>{await Api.CancelarHorario(id);cancelar=null;aviso="Turno cancelado.";await Cargar();});
    /// <summary>
    /// The branch is found by the filter name; with no filter or no match the id is null.
    /// </summary>
    private async Task PublicarSemana()=>await Ejecutar(async()=>{Guid? id=sucursales.FirstOrDefault(x=>x.Nombre==filtro)?.Id;await Api.PublicarHorarios(Utc(semana),Utc(semana.AddDays(7)),id);aviso="Horarios validados publicados.";await Cargar();});
    private async Task ActualizarCaja()=>await Ejecutar(async()=>turnos=await Api.GetTurnosCaja(pagina));
    private async Task Anterior(){pagina--;await ActualizarCaja();}private async Task Siguiente(){pagina++;await ActualizarCaja();}
    private async Task Ejecutar(Func<Task> action){busy=true;error=null;try{await action();}catch(Exception ex){error=ex.Message;}finally{busy=false;}}
}
