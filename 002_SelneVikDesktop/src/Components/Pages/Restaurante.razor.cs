/*
 * Hosts the restaurant screen and connects RestauranteOperativo to ModoVisualizacionService. On
 * init it reads a locally stored draft to pass down to the child. It then registers handlers on
 * the service so other code can request a view, save or discard the draft, query state or trigger
 * a re-render, and it registers a back handler. The child reports draft JSON, state and view
 * changes through callbacks, which this page stores or records on the service. Dispose removes
 * every hookup and resets the service state.
 */
using SelneVik.Desktop.Services;
using SelneVik.Shared.Clients;
using SelneVik.Shared.Components;
using SelneVik.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Net.Http.Json;
using System.Text.Json;
using System.Collections.Concurrent;

namespace SelneVik.Desktop.Components.Pages;

[Route("/restaurante")]
public class Restaurante : ComponentBase, IDisposable
{
    RestauranteOperativo restaurante;
    /// <summary>
    /// Holds the latest draft JSON, so each re-render passes the current draft back to the child.
    /// </summary>
    string borrador;
    [Inject] RetrocesoRestauranteAndroid Retroceso { get; set; }
    [Inject] ModoVisualizacionService Modo { get; set; }
    [Inject] PosApiClient Api { get; set; }
    /// <summary>
    /// Holds the "movil" query value, for example "MESAS" from restaurante?movil=MESAS, which the
    /// child uses as its starting mobile view.
    /// </summary>
    [SupplyParameterFromQuery(Name = "movil")] public string VistaInicial { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(titulo => titulo.AddMarkupContent(2, "Restaurante · SELNEVIK")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n");
        builder.OpenComponent<RestauranteOperativo>(4);
        // Tablet mode counts as mobile too, so on a tablet both flags are true.
        builder.AddComponentParameter(5, "MovilRestaurante", Modo.Movil || Modo.Tablet);
        builder.AddComponentParameter(6, "TabletRestaurante", Modo.Tablet);
        builder.AddComponentParameter(7, "CambiarModoSolicitado", EventCallback.Factory.Create(this, Modo.AbrirSelector));
        builder.AddComponentParameter(8, "SucursalInicialPreferida", Modo.SucursalActiva);
        builder.AddComponentParameter(9, "VistaMovilInicial", VistaInicial);
        builder.AddComponentParameter(10, "BorradorMovilJson", borrador);
        builder.AddComponentParameter(11, "BorradorMovilChanged", EventCallback.Factory.Create<string>(this, GuardarLocal));
        builder.AddComponentParameter(12, "EstadoMovilChanged", EventCallback.Factory.Create<SelneVik.Contracts.EstadoInterfazRestaurante>(this, EstadoCambio));
        builder.AddComponentParameter(13, "VistaMovilChanged", EventCallback.Factory.Create<string>(this, VistaCambio));
        builder.AddComponentReferenceCapture(14, valor => restaurante = (RestauranteOperativo)valor);
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // The draft is read before the first render, so the child gets it in its first parameter
        // set.
        borrador = Modo.LeerBorrador();
        Modo.Cambio += Cambio;
        Modo.VistaSolicitada += Vista;
        Modo.GuardarBorrador = GuardarAsync;
        Modo.DescartarBorrador = DescartarAsync;
        Modo.ConsultarEstado = EstadoActual;
        Retroceso.Handler = Volver;
    }
    void Cambio()=>InvokeAsync(StateHasChanged);
    /// <summary>
    /// This runs on the dispatcher and does nothing if the child has not been captured yet.
    /// </summary>
    void Vista(string vista)=>InvokeAsync(()=>restaurante?.CambiarVistaMovil(vista));
    bool Volver()=>(Modo.Movil||Modo.Tablet)&&(restaurante?.RetrocederMovil() ?? false);
    async Task<bool> GuardarAsync()
    {
        // Returns false without saving when there is no child. When a child exists, the service's
        // state is refreshed from it whether the save succeeded or not.
        var guardado = restaurante is not null && await restaurante.GuardarBorradorMovil();
        if (restaurante is not null) Modo.Estado = restaurante.EstadoMovilActual;
        return guardado;
    }
    /// <summary>
    /// Until the reference is captured, only the first flag is true and the last value is null.
    /// </summary>
    SelneVik.Contracts.EstadoInterfazRestaurante EstadoActual()=>restaurante?.EstadoMovilActual ?? new(true,false,false,false,null);
    async Task DescartarAsync(){ if(restaurante is not null){await restaurante.DescartarBorradorMovil();Modo.Estado=restaurante.EstadoMovilActual;} }
    /// <summary>
    /// The JSON is stored in the field before the write, so the next render passes it down even
    /// while the write is still pending.
    /// </summary>
    Task GuardarLocal(string json) { borrador=json; return Modo.EscribirBorrador(json); }
    void VistaCambio(string vista) => Modo.RecordarVistaRestaurante(vista);
    /// <summary>
    /// Also passes the reported SucursalId to RecordarSucursal.
    /// </summary>
    void EstadoCambio(SelneVik.Contracts.EstadoInterfazRestaurante estado) { Modo.Estado = estado; Modo.RecordarSucursal(estado.SucursalId); }
    /// <summary>
    /// Events are unsubscribed and delegates set to null so the service no longer calls into this
    /// page once it is disposed.
    /// </summary>
    public void Dispose(){Modo.Cambio-=Cambio;Modo.VistaSolicitada-=Vista;Modo.GuardarBorrador=null;Modo.DescartarBorrador=null;
    Modo.ConsultarEstado=null;Modo.Estado=new(false,false,false,false,null);if(Retroceso.Handler==Volver)Retroceso.Handler=null;}
}
