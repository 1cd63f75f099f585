/*
 * Code-behind for a Blazor component that lets an operator change a company's collection policy,
 * grant or retry a courtesy, and settle a pending late charge in cash through PosApiClient.
 * Courtesy and cash payment take two steps: a Preparar method captures the inputs into a request
 * object, and a Confirmar method sends it. Every API call goes through Ejecutar, which blocks
 * overlapping calls, records the result in aviso or error, and then invokes AlCambiar.
 */
using SelneVik.Contracts.Facturacion;
using SelneVik.Shared.Clients;
using Microsoft.AspNetCore.Components;

namespace SelneVik.Shared.Components;

public partial class AdministracionCobro
{
    [Inject] private PosApiClient Api { get; set; } = null!;

    [Parameter] public Guid EmpresaId { get; set; }
    [Parameter, EditorRequired] public ResumenSuscripcion Resumen { get; set; } = new();
    [Parameter, EditorRequired] public SeleccionSuscripcion Seleccion { get; set; } = new();
    [Parameter] public EventCallback AlCambiar { get; set; }

    private ResumenSuscripcion? anterior;
    private PoliticaCobro politica = new();
    private int dias = 7;
    private string motivo = "";
    private Guid cargoId;
    private string referencia = "";
    private string nota = "";
    private Guid confirmadoId;
    private CortesiaRequest? cortesia;
    private CobrarMoraRequest? efectivo;
    private bool busy;
    private string? aviso, error;

    protected override void OnParametersSet()
    {
        // The editable policy copy is rebuilt only when the parent passes a different Resumen
        // instance, so the user's edits survive re-renders with the same object and
        // Resumen.Politica itself is never changed.
        if (!ReferenceEquals(anterior, Resumen))
        {
            anterior = Resumen;
            politica = new PoliticaCobro
            {
                DiasGracia = Resumen.Politica.DiasGracia,
                CargoRetraso = Resumen.Politica.CargoRetraso
            };
        }
    }

    /// <summary>
    /// Captures dias, motivo and the selection at this moment; editing those fields afterwards
    /// doesn't change the pending request until it is prepared again.
    /// </summary>
    private void PrepararCortesia() => cortesia = new CortesiaRequest
    {
        Dias = dias, Motivo = motivo, PlanId = Seleccion.PlanId,
        Planeacion = Seleccion.Planeacion, SucursalesExtra = Seleccion.SucursalesExtra,
        TotalConfirmado = Seleccion.TotalConfirmado
    };

    private Task ConfirmarCortesia() => Ejecutar(async () =>
    {
        await Api.OtorgarCortesia(EmpresaId, cortesia!);
        // If the call throws, these resets are skipped, so the prepared request stays for another
        // attempt.
        cortesia = null; motivo = "";
        aviso = "Cortesía aplicada y registrada en auditoría.";
    });

    private Task Reintentar(Guid id) => Ejecutar(async () =>
    {
        await Api.ReintentarCortesia(EmpresaId, id);
        cortesia = null; aviso = "Cortesía confirmada.";
    });

    private Task GuardarPolitica() => Ejecutar(async () =>
    {
        await Api.GuardarPoliticaCobro(EmpresaId, politica);
        aviso = "Condiciones de cobro guardadas para esta empresa.";
    });

    private void PrepararEfectivo()
    {
        // A charge qualifies only if it matches the chosen id and is still PENDIENTE; the
        // confirmed amount comes from the charge, not from user input.
        var cargo = Resumen.Cargos
            .FirstOrDefault(x => x.Id == cargoId && x.Estado == "PENDIENTE");
        if (cargo is null) { error = "Selecciona un recargo pendiente."; return; }
        // Holding the id separately means a later change to cargoId doesn't change which charge
        // ConfirmarEfectivo pays.
        confirmadoId = cargo.Id;
        efectivo = new CobrarMoraRequest
        {
            MontoConfirmado = cargo.Monto, Referencia = referencia, Nota = nota
        };
    }

    private Task ConfirmarEfectivo() => Ejecutar(async () =>
    {
        await Api.PagarMoraEfectivo(EmpresaId, confirmadoId, efectivo!);
        efectivo = null; referencia = nota = ""; aviso = "Recargo liquidado en efectivo.";
    });

    private async Task Ejecutar(Func<Task> action)
    {
        // A call made while another is running is dropped and leaves the current messages as they
        // are.
        if (busy) return;
        busy = true; error = aviso = null;
        try { await action(); }
        catch (Exception e) { error = e.Message; }
        finally
        {
            // AlCambiar runs even after a failure, and because of ??= its own error appears only
            // when the action succeeded.
            try { await AlCambiar.InvokeAsync(); }
            catch (Exception e) { error ??= e.Message; }
            busy = false;
        }
    }
}
