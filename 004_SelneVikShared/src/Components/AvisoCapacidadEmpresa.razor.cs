/*
 * Shows the company's capacity warnings, loaded from the API on initialization and again after
 * each navigation; sessions without a company, platform admins and local sessions keep the empty
 * list.
 */
using Microsoft.AspNetCore.Components;
using SelneVik.Shared.Clients;
using SelneVik.Contracts;
namespace SelneVik.Shared.Components;
public partial class AvisoCapacidadEmpresa : ComponentBase, IDisposable
{
    private bool disposed;
    private List<string> avisos = new List<string>();
    protected override async Task OnInitializedAsync(){Navigation.LocationChanged += Changed;await Cargar();}
    private async Task Cargar(){ if(Api.Sesion?.EmpresaId is null || Api.Sesion.EsAdminPlataforma || Api.SesionLocal){return;}try{var capacidad=await Api.GetCapacidadEmpresa();if(!disposed){avisos=capacidad.Avisos;}}catch{}}
    /// <summary>
    /// The reload and rerender run through InvokeAsync, and the disposed check stops a late reply
    /// from rerendering a removed component.
    /// </summary>
    private async void Changed(object? sender,Microsoft.AspNetCore.Components.Routing.LocationChangedEventArgs e){try{await InvokeAsync(async()=>{await Cargar();if(!disposed){StateHasChanged();}});}catch(ObjectDisposedException){}}
    public void Dispose(){disposed=true;Navigation.LocationChanged-=Changed;}
}
