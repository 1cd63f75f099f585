/*
 * Renders a restaurant table board with area tabs, status filter buttons with counts, a search box
 * and one card button per table. Data narrows in three steps: Mesas is filtered by area into Base,
 * then by status and search text into Visibles, then grouped into Grupos for the sections. The
 * fields estado, buscar, area and porAreas are the only view state, and the click and input
 * handlers change them so the next render recomputes all three steps. Each card is matched to an
 * account in Cuentas for its totals and badges, and a click raises Seleccionar with that table.
 */
using SelneVik.Contracts;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
namespace SelneVik.Shared.Components;
public class MesasClasicasVista : ComponentBase
{
 /// <summary>
 /// Added as an attribute to every element, and also written by hand inside the raw markup strings
 /// below, so all copies must stay identical.
 /// </summary>
 private const string Scope="b-nb8y1byk6d";
 [Parameter] public Guid? Seleccionada { get; set; }
 [Parameter] public bool Ocupado { get; set; }
 [Parameter] public EventCallback<MesaRestauranteDto> Seleccionar { get; set; }
 [Inject] private SelneVik.Shared.Clients.PosApiClient Api { get; set; } = default!;
 [Parameter] public IReadOnlySet<Guid> Precuentas { get; set; } = new HashSet<Guid>();
 [Parameter] public List<AreaRestauranteDto> Areas { get; set; } = new();
 [Parameter] public List<MesaRestauranteDto> Mesas { get; set; } = new();
 [Parameter] public List<ComandaDto> Cuentas { get; set; } = new();
 private string estado="TODAS", buscar="";
 private Guid? area;
 private bool porAreas;
 private void MostrarTodas(){area=null;porAreas=false;}
 private void MostrarPorAreas(){area=null;porAreas=true;}
 /// <summary>
 /// With no area chosen and porAreas off, every table gets the key Guid.Empty and forms one flat
 /// group. Groups are ordered by their position in Areas; for Areas [A, B], B's group (index 1)
 /// follows A's (index 0). A key missing from Areas gets -1 and sorts first.
 /// </summary>
 private IEnumerable<IGrouping<Guid,MesaRestauranteDto>> Grupos=>Visibles.GroupBy(m=> area.HasValue||porAreas? m.AreaId:Guid.Empty).OrderBy(g=>Areas.FindIndex(a=>a.Id==g.Key));
 /// <summary>
 /// Filters by area only, so the status button counts below ignore the status filter and the search
 /// text.
 /// </summary>
 private IEnumerable<MesaRestauranteDto> Base=>Mesas.Where(x=>!area.HasValue||x.AreaId==area);
 /// <summary>
 /// "TODAS" passes every status. Search text is trimmed and matched case-insensitively against the
 /// table name or its area name, and whitespace-only text matches everything. Results are ordered
 /// by Orden, then by Nombre.
 /// </summary>
 private IEnumerable<MesaRestauranteDto> Visibles=>Base.Where(x=>(estado=="TODAS"||x.Estado==estado)&&(string.IsNullOrWhiteSpace(buscar)||x.Nombre.Contains(buscar.Trim(),StringComparison.OrdinalIgnoreCase)||x.Area.Contains(buscar.Trim(),StringComparison.OrdinalIgnoreCase))).OrderBy(x=>x.Orden).ThenBy(x=>x.Nombre);
 /// <summary>
 /// Clears a chosen area that is no longer in Areas, because otherwise Base would be empty and no
 /// tab would show as selected. porAreas is kept.
 /// </summary>
 protected override void OnParametersSet(){if(area.HasValue&&!Areas.Any(x=>x.Id==area.Value))area=null;}
 /// <summary>
 /// Whole minutes since fecha measured against UtcNow, clamped at 0 so future times read "0 min".
 /// 135 gives "2 h 15 min", 45 gives "45 min", and null gives an empty string.
 /// </summary>
 private static string Tiempo(DateTime? fecha){if(!fecha.HasValue)return"";var m=Math.Max(0,(int)(DateTime.UtcNow-fecha.Value).TotalMinutes);return m>=60?$"{m/60} h {m%60} min":$"{m} min";}

 protected override void BuildRenderTree(RenderTreeBuilder b)
 {
  b.OpenElement(0,"div");
  b.AddAttribute(1,"class","classic-table-board");
  b.AddAttribute(2,Scope);

  b.OpenElement(3,"nav");
  b.AddAttribute(4,"class","classic-area-tabs");
  b.AddAttribute(5,"aria-label","Áreas del restaurante");
  b.AddAttribute(6,Scope);

  // Counts as selected only when no area is chosen and the grouped view is off.
  var todas=!area.HasValue&&!porAreas;
  b.OpenElement(7,"button");
  b.AddAttribute(8,"type","button");
  b.AddAttribute(9,"class",todas?"selected":"");
  b.AddAttribute(10,"aria-pressed",todas);
  b.AddAttribute(11,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,MostrarTodas));
  b.AddAttribute(12,Scope);
  b.OpenComponent<IconoRestauranteMovil>(13);
  b.AddComponentParameter(14,"Nombre","mesas");
  b.CloseComponent();
  b.AddMarkupContent(15,"Todas las áreas");
  b.CloseElement();

  var vistaAreas=!area.HasValue&&porAreas;
  b.OpenElement(16,"button");
  b.AddAttribute(17,"type","button");
  b.AddAttribute(18,"class",vistaAreas?"selected":"");
  b.AddAttribute(19,"aria-pressed",vistaAreas);
  b.AddAttribute(20,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,MostrarPorAreas));
  b.AddAttribute(21,Scope);
  b.AddMarkupContent(22,"Vista por áreas");
  b.CloseElement();

  foreach(var zona in Areas)
  {
   // Choosing an area leaves porAreas as it is. Grupos still groups by AreaId because area has a
   // value.
   var activa=area==zona.Id;
   b.OpenElement(23,"button");
   b.AddAttribute(24,"type","button");
   b.AddAttribute(25,"class",activa?"selected":"");
   b.AddAttribute(26,"aria-pressed",activa);
   // The foreach variable is new on each pass, so each tab's lambda sets its own area.
   b.AddAttribute(27,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,()=>{area=zona.Id;}));
   b.AddAttribute(28,Scope);
   b.AddContent(29,zona.Nombre);
   b.CloseElement();
  }
  b.CloseElement();
  b.AddMarkupContent(30,"\r\n    ");

  b.OpenElement(31,"div");
  b.AddAttribute(32,"class","classic-table-filters");
  b.AddAttribute(33,Scope);
  b.OpenElement(34,"nav");
  b.AddAttribute(35,"aria-label","Estado de mesas");
  b.AddAttribute(36,Scope);
  // These literals must match the Estado values of the tables for the filter and the counts to
  // work.
  foreach(var filtro in new[]{"TODAS","LIBRE","OCUPADA"})
  {
   b.OpenElement(37,"button");
   b.AddAttribute(38,"type","button");
   b.AddAttribute(39,"class",estado==filtro?"selected":"");
   b.AddAttribute(40,"aria-pressed",estado==filtro);
   b.AddAttribute(41,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,()=>{estado=filtro;}));
   b.AddAttribute(42,Scope);
   b.AddContent(43,filtro=="TODAS"?"Todas":filtro=="LIBRE"?"Libres":"Ocupadas");
   b.AddContent(44," (");
   b.AddContent(45,Base.Count(x=>filtro=="TODAS"||x.Estado==filtro));
   b.AddContent(46,")");
   b.CloseElement();
  }
  b.CloseElement();

  b.OpenElement(47,"label");
  b.AddAttribute(48,Scope);
  b.OpenComponent<IconoRestauranteMovil>(49);
  b.AddComponentParameter(50,"Nombre","buscar");
  b.CloseComponent();
  b.OpenElement(51,"input");
  b.AddAttribute(52,"aria-label","Buscar mesa");
  b.AddAttribute(53,"placeholder","Buscar mesas…");
  b.AddAttribute(54,"value",BindConverter.FormatValue(buscar));
  // Sets buscar on every keystroke, so the list is filtered again as the user types.
  b.AddAttribute(55,"oninput",EventCallback.Factory.CreateBinder(this,(string valor)=>{buscar=valor;},buscar));
  b.SetUpdatesAttributeName("value");
  b.AddAttribute(56,Scope);
  b.CloseElement();
  b.CloseElement();
  b.CloseElement();

  foreach(var grupo in Grupos)
  {
   // The flat group gets no header and a different class.
   var plano=grupo.Key==Guid.Empty;
   b.OpenElement(57,"section");
   b.AddAttribute(58,"class",plano?"classic-all-flat":"classic-area-box");
   b.AddAttribute(59,"aria-label",plano?"Todas las áreas":grupo.First().Area);
   b.AddAttribute(60,Scope);
   // Keying sections by area id lets the renderer keep each section's DOM when groups appear,
   // disappear or change order.
   b.SetKey(grupo.Key);
   if(!plano)
   {
    b.OpenElement(61,"header");
    b.AddAttribute(62,Scope);
    b.OpenElement(63,"h3");
    b.AddAttribute(64,Scope);
    b.AddContent(65,grupo.First().Area);
    b.CloseElement();
    b.OpenElement(66,"span");
    b.AddAttribute(67,Scope);
    b.AddContent(68,grupo.Count());
    b.AddMarkupContent(69," mesas · ");
    b.AddContent(70,grupo.Count(m=>m.Estado=="LIBRE"));
    b.AddContent(71," libres");
    b.CloseElement();
    b.CloseElement();
   }

   b.OpenElement(72,"div");
   b.AddAttribute(73,"class","classic-tables-grid");
   b.AddAttribute(74,Scope);
   foreach(var mesa in grupo)
   {
    // The first account wins if it is the table's own ComandaId or if its MesaIds list contains
    // the table.
    var cuenta=Cuentas.FirstOrDefault(x=>x.Id==mesa.ComandaId||(x.MesaIds?.Contains(mesa.Id)??false));
    // True only when the account covers two or more tables. A null MesaIds compares as false.
    var unidas=cuenta is not null&&cuenta.MesaIds?.Count>1;
    var libre=mesa.Estado=="LIBRE";
    // A requested bill takes priority over the free/occupied state in the label and icon class
    // below.
    var solicitada=cuenta is not null&&cuenta.CuentaSolicitadaEn.HasValue;

    b.OpenElement(75,"button");
    b.AddAttribute(76,"type","button");
    b.AddAttribute(77,"class",$"classic-table-card {(Seleccionada==mesa.Id?"selected":"")} {(libre?"free":"occupied")}");
    // Every card is disabled while Ocupado is true.
    b.AddAttribute(78,"disabled",Ocupado);
    b.AddAttribute(79,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,()=>Seleccionar.InvokeAsync(mesa)));
    b.AddAttribute(80,Scope);
    // Keyed by table id so card DOM survives filtering and reordering.
    b.SetKey(mesa.Id);

    b.OpenElement(81,"span");
    b.AddAttribute(82,"class","classic-table-icon");
    b.AddAttribute(83,Scope);
    b.OpenComponent<IconoRestauranteMovil>(84);
    b.AddComponentParameter(85,"Nombre","mesas");
    b.CloseComponent();
    b.CloseElement();

    b.OpenElement(86,"strong");
    b.AddAttribute(87,Scope);
    b.AddContent(88,mesa.Nombre);
    b.CloseElement();

    b.OpenElement(89,"span");
    b.AddAttribute(90,"class","classic-table-state");
    b.AddAttribute(91,Scope);
    b.OpenElement(92,"i");
    b.AddAttribute(93,"class",solicitada?"bill":libre?"free":"occupied");
    b.AddAttribute(94,Scope);
    b.CloseElement();
    b.AddContent(95,solicitada?"Cuenta solicitada":libre?"Libre":"Ocupada");
    b.CloseElement();
    b.AddMarkupContent(96,"\r\n            ");

    b.OpenElement(97,"small");
    b.AddAttribute(98,Scope);
    // A free table shows its capacity. An occupied one prefers the account's diners and opening
    // time and falls back to the table's own, e.g. "4 cubiertos · 1 h 5 min".
    b.AddContent(99,libre?$"{mesa.Capacidad} lugares":$"{cuenta?.Cubiertos??mesa.Cubiertos} cubiertos · {Tiempo(cuenta is not null?cuenta.AbiertaEn:mesa.AbiertaEn)}");
    b.CloseElement();

    if(!libre)
    {
     b.OpenElement(100,"b");
     b.AddAttribute(101,Scope);
     b.AddContent(102,"$");
     b.AddContent(103,(cuenta?.Total??mesa.Total).ToString("N2"));
     b.CloseElement();
    }
    if(!libre)
    {
     // The account's id takes precedence over the table's ComandaId. The badge appears only if
     // that id is in Precuentas.
     var comanda=cuenta is not null?cuenta.Id:mesa.ComandaId;
     if(comanda.HasValue&&Precuentas.Contains(comanda.Value))
     {
      b.OpenElement(104,"span");
      b.AddAttribute(105,"class","classic-table-precuenta");
      b.AddAttribute(106,Scope);
      b.OpenComponent<IconoRestauranteMovil>(107);
      b.AddComponentParameter(108,"Nombre","imprimir");
      b.CloseComponent();
      b.AddContent(109," Precuenta solicitada");
      b.CloseElement();
     }
    }
    if(unidas)
    {
     b.OpenElement(110,"em");
     b.AddAttribute(111,Scope);
     b.AddMarkupContent(112,"Mesas unidas · ");
     // cuenta cannot be null here because unidas requires it.
     b.AddContent(113,cuenta!.Mesa);
     b.CloseElement();
    }
    b.AddMarkupContent(114,"<span class=\"classic-table-chevron\" aria-hidden=\"true\" b-nb8y1byk6d>›</span>");
    b.CloseElement();
   }
   b.CloseElement();
   b.CloseElement();
  }

  // An empty Visibles also means Grupos produced no sections, so this message is the only content
  // after the filters.
  if(!Visibles.Any())
   b.AddMarkupContent(115,"<p class=\"classic-tables-empty\" b-nb8y1byk6d>No hay mesas que coincidan con la búsqueda y los filtros.</p>");
  b.CloseElement();
 }
}
