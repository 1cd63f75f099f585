/*
 * Blazor panel that handles card-terminal payments for one sale, or, with no sale id, shows
 * pending sales and, for users who can see every branch, cash-register-to-terminal assignments.
 * Load reads the connection first and stops early when the integration is disabled. Every user
 * action goes through Run, which rejects overlapping calls and turns exceptions into the error
 * text. A timer started after the first render re-queries the current attempt while it is
 * unresolved, and DisposeAsync stops that loop.
 */
using SelneVik.Contracts;
using SelneVik.Shared.Clients;
using SelneVik.Shared.Dto;
using SelneVik.Shared.Printing;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace SelneVik.Shared.Components;

public partial class MercadoPagoPanel : ComponentBase, IAsyncDisposable
{
 [Inject] private PosApiClient Api{get;set;}=null!;
 [Inject] private IImpresionPos Impresion{get;set;}=null!; [Inject] private NavigationManager Nav{get;set;}=null!;
 [Parameter] public Guid? VentaId{get;set;}
 private List<PointSaleInfo> pending=[];private List<CajaInfo> cajas=[];private List<PointTerminalInfo> terminals=[];
 private List<PointAssignment> assignments=[];
 /// <summary>
 /// operation is sent with each charge and is only replaced after a rejected, cancelled or expired
 /// result, so retrying after an unknown outcome reuses the same value.
 /// </summary>
 private PointConnectionInfo? connection;private PointSaleInfo? sale;private PointAttemptInfo? attempt;private List<PointAttemptInfo> history=[];private string? error,connectUrl,recoveryOrder="";private MercadoPagoEmpresaConfig mpConfig=new(false,false);private Guid cajaId;private string terminal="";private bool busy;private Guid operation=Guid.NewGuid();private ConfirmacionCaja? confirmation;
 private readonly CancellationTokenSource stop=new();private Task? polling;
 protected override Task OnParametersSetAsync()=>Load();
 /// <summary>
 /// Starting the loop only on the first render keeps a single poll running per component instance.
 /// </summary>
 protected override void OnAfterRender(bool firstRender){if(firstRender)polling=Poll();}
 /// <summary>
 /// Every 8 seconds it queries only while a sale is open and the attempt is unresolved; because
 /// Query uses Run, a tick during a user action is skipped rather than queued.
 /// </summary>
 private async Task Poll(){try{using var timer=new PeriodicTimer(TimeSpan.FromSeconds(8));while(await timer.WaitForNextTickAsync(stop.Token))if(VentaId!=null&&attempt?.Estado is"PENDIENTE" or "PROCESANDO" or "DESCONOCIDO")await InvokeAsync(async()=>{await Query();StateHasChanged();});}catch(OperationCanceledException){}}
 /// <summary>
 /// Awaiting the loop before disposing the token source ensures the loop never waits on a disposed
 /// source.
 /// </summary>
 public async ValueTask DisposeAsync(){stop.Cancel();if(polling!=null)await polling;stop.Dispose();}
 private async Task Abandon()=>await Run(async()=>{if(await confirmation!.Ask("¿Descartar esta venta sin pago?","Descartar",("Venta",sale!.Folio),("Total",sale.Total.ToString("C2")))){await Api.PointAbandon(sale.Id);sale=await Api.PointSale(sale.Id);}});
 /// <summary>
 /// A call made while busy returns at once without running its action.
 /// </summary>
 private async Task Run(Func<Task> action){if(busy)return;busy=true;error=null;try{await action();}catch(Exception ex){error=ex.Message;}finally{busy=false;}}
 private async Task Load()=>await Run(async()=>{connection=await Api.PointConnection(true);mpConfig=await Api.MercadoPagoConfig();
  // The first entry of the returned history becomes the current attempt.
  if(!connection.Habilitado)return;if(VentaId is Guid id){sale=await Api.PointSale(id);history=await Api.PointAttempts(id);attempt=history.FirstOrDefault();}
  else{pending=await Api.PointPending();if(Api.Sesion?.PuedeVerTodasSucursales==true&&connection.VendedorId!=null){cajas=await Api.GetCajas();assignments=await Api.PointAssignments();terminals=await Api.PointTerminals();}}});
 private async Task SaveConfig()=>await Run(async()=>{await Api.GuardarMercadoPagoConfig(mpConfig);connection=await Api.PointConnection(true);});
 private async Task Connect()=>await Run(async()=>connectUrl=(await Api.PointConnect()).Url);
 private async Task Assign()=>await Run(async()=>{await Api.PointAssign(cajaId,terminal);assignments=await Api.PointAssignments();});
 /// <summary>
 /// Sale and history are reloaded after charging so the view matches the server state.
 /// </summary>
 private async Task Charge()=>await Run(async()=>{attempt=await Api.PointCharge(VentaId!.Value,operation);sale=await Api.PointSale(VentaId.Value);history=await Api.PointAttempts(VentaId.Value);if(attempt.Estado is "RECHAZADO" or "CANCELADO" or "EXPIRADO")operation=Guid.NewGuid();
});
 private async Task Query()=>await Run(async()=>{attempt=await Api.PointQuery(attempt!.Id);sale=await Api.PointSale(VentaId!.Value);history=await Api.PointAttempts(VentaId.Value);if(attempt.Estado is "RECHAZADO" or "CANCELADO" or "EXPIRADO")operation=Guid.NewGuid();
});
 private async Task Cancel()=>await Run(async()=>{if(await confirmation!.Ask("¿Solicitar cancelación del cobro?","Solicitar cancelación",("Importe",attempt!.Importe.ToString("C2")),("Terminal",attempt.TerminalId))){attempt=await Api.PointCancel(attempt.Id);sale=await Api.PointSale(VentaId!.Value);history=await Api.PointAttempts(VentaId.Value);}});
 private async Task Recover()=>await Run(async()=>{attempt=await Api.PointRecover(attempt!.Id,recoveryOrder.Trim());sale=await Api.PointSale(VentaId!.Value);history=await Api.PointAttempts(VentaId.Value);});
 private async Task Print()=>await Run(async()=>await Impresion.ImprimirTicket(await Api.Ticket(VentaId!.Value)));
 /// <summary>
 /// Any state not listed, including DESCONOCIDO, shows the warning against charging again.
 /// </summary>
 private static string Status(string s)=>s switch{"PENDIENTE"=>"Esperando pago en terminal","PROCESANDO"=>"Procesando pago","APROBADO"=>"Pago aprobado","CANCELADO"=>"Cancelación confirmada","RECHAZADO"=>"Pago rechazado","EXPIRADO"=>"Cobro vencido",_=>"Resultado por confirmar. No vuelvas a cobrar."};
}
