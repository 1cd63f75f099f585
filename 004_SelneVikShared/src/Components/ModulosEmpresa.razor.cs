/*
 * Administrative panel that lists a company's modules, split into those included in its plan and
 * additional ones, and lets an administrator grant or withdraw each additional module. Cargar
 * fetches the list for EmpresaId, and Cambiar sends a grant or withdrawal through the API client
 * and then calls Cargar so the page reflects the server's state. The cargando, guardando and error
 * fields drive what BuildRenderTree draws: counts and lists only after loading, an alert when a
 * call fails, and disabled buttons while a change is saved. The Incluidos, Adicionales and
 * Concedidos views are recomputed from modulos on each use rather than stored.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SelneVik.Shared.Clients;
using SelneVik.Shared.Dto;

namespace SelneVik.Shared.Components;

public class ModulosEmpresa: ComponentBase
{
    [Inject] private PosApiClient Api { get; set; } = null!;
    [Parameter, EditorRequired] public Guid EmpresaId { get; set; }
    /// <summary>
    /// modulos starts empty so the views and counts work before the first load. cargando hides the
    /// counts and lists entirely, while guardando only disables the action buttons.
    /// </summary>
    private List<ModuloEmpresaInfo> modulos = []; private string? error; private bool cargando, guardando;
    /// <summary>
    /// These LINQ filters are evaluated on each access, so they track the current modulos. Every
    /// module falls into exactly one of Incluidos or Adicionales, and Concedidos counts granted
    /// modules among Adicionales only.
    /// </summary>
    private IEnumerable<ModuloEmpresaInfo> Incluidos => modulos.Where(m => m.IncluidoEnPlan);
    private IEnumerable<ModuloEmpresaInfo> Adicionales => modulos.Where(m => !m.IncluidoEnPlan);
    private IEnumerable<ModuloEmpresaInfo> Concedidos => Adicionales.Where(m => m.Concedido);
    /// <summary>
    /// Runs on every parameter set, including a parent re-render with the same EmpresaId, so the
    /// list is fetched again each time.
    /// </summary>
    protected override async Task OnParametersSetAsync() => await Cargar();
    /// <summary>
    /// Clears the previous error before fetching; on failure modulos keeps its earlier contents and
    /// the message is shown. Blazor renders at the first incomplete await, so the loading state
    /// appears while the request is pending.
    /// </summary>
    private async Task Cargar(){cargando=true;error=null;try{modulos=await Api.GetModulosEmpresa(EmpresaId);}catch(Exception ex){error=ex.Message;}finally{cargando=false;}}
    /// <summary>
    /// Enabling sends the current UTC time and a grant note, while withdrawing sends null and a
    /// withdrawal note; the fifth argument is always null. After success the list is reloaded so
    /// Concedido and VigenteHasta come from the server, and if the call or reload throws, its
    /// message becomes error.
    /// </summary>
    private async Task Cambiar(ModuloEmpresaInfo modulo,bool habilitar){guardando=true;error=null;try{await Api.ConcederModuloEmpresa(EmpresaId,modulo.Clave,habilitar,habilitar?DateTime.UtcNow:null,null,habilitar?"Concesión desde administración":"Retirado desde administración");await Cargar();}catch(Exception ex){error=ex.Message;}finally{guardando=false;}}

    /// <summary>
    /// Sequence numbers are fixed literals per source position so Blazor can diff renders. Loop
    /// bodies reuse theirs for every item and rely on SetKey for identity, so added elements need
    /// new unique numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "card company-modules");
        builder.AddAttribute(2, "aria-labelledby", "company-modules-title");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "company-modules-heading");
        builder.AddMarkupContent(5, "<div><span class=\"eyebrow\">ACCESO A FUNCIONES</span>\r\n            <h3 id=\"company-modules-title\">Módulos de la empresa</h3>\r\n            <p>Revisa qué incluye su paquete y concede funciones adicionales desde aquí.</p></div>");
        // Counts are left out while loading so old totals never sit beside the loading message.
        if (!cargando)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "company-modules-counts");
            builder.OpenElement(8, "span");
            builder.OpenElement(9, "strong");
            builder.AddContent(10, Incluidos.Count());
            builder.CloseElement();
            builder.AddContent(11, " incluidos");
            builder.CloseElement();
            builder.OpenElement(12, "span");
            builder.OpenElement(13, "strong");
            builder.AddContent(14, Concedidos.Count());
            builder.CloseElement();
            builder.AddContent(15, " concedidos");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        // The alert is drawn independently of the load state, so a failed grant shows above the
        // list, which stays visible.
        if (error != null)
        {
            builder.OpenElement(16, "p");
            builder.AddAttribute(17, "class", "company-modules-error");
            builder.AddAttribute(18, "role", "alert");
            builder.AddContent(19, error);
            builder.CloseElement();
        }
        // Exactly one of loading, empty or the grouped lists is drawn. A failed first load leaves
        // modulos empty, so the empty message appears alongside the error.
        if (cargando)
        {
            builder.AddMarkupContent(20, "<div class=\"company-modules-loading\" role=\"status\">Cargando módulos de la empresa…</div>");
        }
        else if (modulos.Count == 0)
        {
            builder.AddMarkupContent(21, "<div class=\"company-modules-empty\"><strong>No hay módulos disponibles</strong><span>Revisa el catálogo de módulos y la migración multi-giro.</span></div>");
        }
        else
        {
            // Each group is drawn only when it has members, and a blank description falls back to
            // generic text.
            if (Incluidos.Any())
            {
                builder.OpenElement(22, "section");
                builder.AddAttribute(23, "class", "company-module-group");
                builder.AddAttribute(24, "aria-labelledby", "included-modules-title");
                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "class", "company-module-group-title");
                builder.AddMarkupContent(27, "<h4 id=\"included-modules-title\">Incluidos en el paquete</h4>");
                builder.OpenElement(28, "span");
                builder.AddContent(29, Incluidos.Count());
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(30, "\r\n                ");
                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "company-module-grid");
                foreach (var incluido in Incluidos)
                {
                    builder.OpenElement(33, "article");
                    builder.AddAttribute(34, "class", "company-module-card company-module-included");
                    // Keyed by module Id so Blazor matches cards across reloads by identity rather
                    // than by position.
                    builder.SetKey(incluido.Id);
                    builder.AddMarkupContent(35, "<span class=\"company-module-icon\" aria-hidden=\"true\">✓</span>\r\n                            ");
                    builder.OpenElement(36, "div");
                    builder.AddAttribute(37, "class", "company-module-copy");
                    builder.OpenElement(38, "h5");
                    builder.AddContent(39, incluido.Nombre);
                    builder.CloseElement();
                    builder.OpenElement(40, "p");
                    builder.AddContent(41, string.IsNullOrWhiteSpace(incluido.Descripcion) ? "Disponible por el paquete contratado." : incluido.Descripcion);
                    builder.CloseElement();
                    builder.AddMarkupContent(42, "<span class=\"company-module-status\">Incluido en el plan</span>");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            if (Adicionales.Any())
            {
                builder.OpenElement(43, "section");
                builder.AddAttribute(44, "class", "company-module-group");
                builder.AddAttribute(45, "aria-labelledby", "additional-modules-title");
                builder.OpenElement(46, "div");
                builder.AddAttribute(47, "class", "company-module-group-title");
                builder.AddMarkupContent(48, "<div><h4 id=\"additional-modules-title\">Accesos adicionales</h4><p>Concede una función si acordaste habilitarla fuera del paquete.</p></div>");
                builder.OpenElement(49, "span");
                builder.AddContent(50, Adicionales.Count());
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(51, "\r\n                ");
                builder.OpenElement(52, "div");
                builder.AddAttribute(53, "class", "company-module-grid");
                foreach (var modulo in Adicionales)
                {
                    builder.OpenElement(54, "article");
                    // Granted additional modules get the highlighted card class and a check icon;
                    // the others show a plus.
                    builder.AddAttribute(55, "class", "company-module-card " + (modulo.Concedido ? "company-module-granted" : ""));
                    builder.SetKey(modulo.Id);
                    builder.OpenElement(56, "span");
                    builder.AddAttribute(57, "class", "company-module-icon");
                    builder.AddAttribute(58, "aria-hidden", "true");
                    builder.AddContent(59, modulo.Concedido ? "✓" : "+");
                    builder.CloseElement();
                    builder.AddMarkupContent(60, "\r\n                            ");
                    builder.OpenElement(61, "div");
                    builder.AddAttribute(62, "class", "company-module-copy");
                    builder.OpenElement(63, "h5");
                    builder.AddContent(64, modulo.Nombre);
                    builder.CloseElement();
                    builder.OpenElement(65, "p");
                    builder.AddContent(66, string.IsNullOrWhiteSpace(modulo.Descripcion) ? "No incluido en el paquete actual." : modulo.Descripcion);
                    builder.CloseElement();
                    builder.AddMarkupContent(67, "\r\n                                ");
                    builder.OpenElement(68, "span");
                    builder.AddAttribute(69, "class", "company-module-status");
                    builder.AddContent(70, modulo.Concedido ? "Acceso concedido" : "No concedido");
                    builder.CloseElement();
                    // The expiry line appears only for granted modules that have a VigenteHasta
                    // value. It is converted to local time and formatted as a short date in the
                    // current culture.
                    if (modulo.Concedido && modulo.VigenteHasta.HasValue)
                    {
                        builder.OpenElement(71, "small");
                        builder.AddContent(72, "Vence el ");
                        builder.AddContent(73, modulo.VigenteHasta.Value.ToLocalTime().ToString("d"));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(74, "\r\n                            ");
                    builder.OpenElement(75, "button");
                    builder.AddAttribute(76, "type", "button");
                    builder.AddAttribute(77, "class", "company-module-action " + (modulo.Concedido ? "company-module-revoke" : ""));
                    // Blazor omits the disabled attribute when the value is false, so every action
                    // button is locked while any save is in progress and unlocked otherwise.
                    builder.AddAttribute(78, "disabled", guardando);
                    // The lambda captures this iteration's modulo and requests the opposite of its
                    // Concedido state, so granted modules are withdrawn and the rest are granted.
                    builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Cambiar(modulo, !modulo.Concedido)));
                    builder.AddContent(80, modulo.Concedido ? "Retirar acceso" : "Conceder acceso");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        // Closes the outer section; the style block follows as its sibling and is emitted on every
        // render.
        builder.CloseElement();
        builder.AddMarkupContent(81, "\r\n\r\n\r\n");
        // Global styles applied through the company-module class names. Below 650px the heading
        // stacks, and the action button is indented 46px, which is the 34px icon plus the 12px
        // card gap, so it lines up under the text.
        builder.AddMarkupContent(82, "<style>\r\n.company-modules{display:grid;gap:22px}.company-modules-heading{display:flex;align-items:flex-start;justify-content:space-between;gap:20px}.company-modules-heading h3{margin:4px 0 6px;color:#123b52;font-size:24px}.company-modules-heading p,.company-module-group-title p{margin:0;color:#647985}.company-modules-counts{display:flex;gap:9px;flex-wrap:wrap}.company-modules-counts span,.company-module-group-title>span{padding:8px 12px;border:1px solid #dce8e8;border-radius:999px;background:#f5f9f8;color:#4f6874;font-size:13px;white-space:nowrap}.company-modules-counts strong{color:#075477}.company-module-group{display:grid;gap:12px}.company-module-group-title{display:flex;align-items:center;justify-content:space-between;gap:16px}.company-module-group-title h4{margin:0 0 4px;color:#193c50;font-size:17px}.company-module-grid{display:grid;grid-template-columns:repeat(auto-fit,minmax(min(100%,330px),1fr));gap:12px}.company-module-card{display:flex;align-items:flex-start;gap:12px;min-width:0;padding:16px;border:1px solid #dce7e9;border-radius:12px;background:#fff}.company-module-included{background:#f7faf8}.company-module-granted{border-color:#cfe4bc;background:#f8fbf4}.company-module-icon{display:grid;place-items:center;flex:0 0 34px;height:34px;border-radius:10px;background:#eaf2f2;color:#42755d;font-weight:800}.company-module-granted .company-module-icon,.company-module-included .company-module-icon{background:#e5f1dc;color:#4b7c21}.company-module-copy{display:grid;gap:5px;flex:1;min-width:0}.company-module-copy h5{margin:0;color:#153d52;font-size:15px}.company-module-copy p{margin:0;color:#647985;font-size:13px;line-height:1.45}.company-module-copy small{color:#6c7e87}.company-module-status{color:#557438;font-size:12px;font-weight:700}.company-module-action{align-self:center;flex:0 0 auto;padding:9px 12px;border:0;border-radius:8px;background:#075477;color:#fff;font-size:13px;font-weight:700;cursor:pointer}.company-module-action:hover:not(:disabled){background:#063e5b;color:#fff}.company-module-action:disabled{opacity:.58;cursor:wait}.company-module-action.company-module-revoke{border:1px solid #e7c8c3;background:#fff;color:#a13c32}.company-module-action.company-module-revoke:hover:not(:disabled){background:#fff0ed;color:#8f2d24}.company-modules-empty,.company-modules-loading{padding:18px;border:1px dashed #cadbdc;border-radius:11px;color:#647985}.company-modules-empty{display:grid;gap:4px}.company-modules-empty strong{color:#23475a}.company-modules-error{margin:0;padding:12px 14px;border-radius:9px;background:#fff0ed;color:#a13c32}\r\n@media(max-width:650px){.company-modules-heading{flex-direction:column}.company-module-card{flex-wrap:wrap}.company-module-action{margin-left:46px}}\r\n</style>");
    }
}
