using SelneVik.Contracts;
using SelneVik.Shared.Clients;
using Microsoft.AspNetCore.Components;

namespace SelneVik.Shared.Components;

/// <summary>
/// Tarjeta "Clave de Groq de la empresa": permite guardar, probar o quitar la clave propia de Groq de una empresa.
/// La clave NUNCA se vuelve a mostrar completa: solo se muestran su estado, su terminación
/// y la fecha de actualización.
/// </summary>
public partial class ClaveGroqEmpresa
{
    [Parameter, EditorRequired] public Guid EmpresaId { get; set; }

    [Inject] private PosApiClient Api { get; set; } = null!;

    private EstadoClaveGroqEmpresa? estado;
    private GroqConnectionTestResult? prueba;
    private string nuevaClave = "";
    private string? aviso;
    private string? error;
    private bool ocupado;

    /// <summary>
    /// If loading fails, estado stays null, so only the error shows and the form stays hidden.
    /// </summary>
    protected override Task OnParametersSetAsync() =>
        Ejecutar(async () => estado = await Api.GetClaveGroqEmpresa(EmpresaId));

    private Task Guardar() => Ejecutar(async () =>
    {
        estado = await Api.GuardarClaveGroqEmpresa(EmpresaId, nuevaClave.Trim());
        // Reached only after a successful save; if the save fails, the typed key stays for a
        // retry.
        nuevaClave = "";
        aviso = "Clave guardada. Usa \"Probar clave\" para confirmar que Groq la acepta.";
    });

    private Task Eliminar() => Ejecutar(async () =>
    {
        estado = await Api.EliminarClaveGroqEmpresa(EmpresaId);
        aviso = "Se quitó la clave propia. La empresa vuelve a usar la clave general.";
    });

    private Task Probar() => Ejecutar(async () =>
    {
        prueba = await Api.ProbarGroqEmpresa(EmpresaId);
    });

    /// <summary>
    /// Clears earlier messages and test results first, so only this action's outcome shows; any
    /// exception becomes the error text, or a generic one when its message is blank.
    /// </summary>
    private async Task Ejecutar(Func<Task> accion)
    {
        ocupado = true;
        error = null;
        aviso = null;
        prueba = null;
        try { await accion(); }
        catch (Exception ex) { error = string.IsNullOrWhiteSpace(ex.Message) ? "No se pudo completar la operación." : ex.Message; }
        finally { ocupado = false; }
    }
}
