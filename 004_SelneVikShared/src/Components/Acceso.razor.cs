/*
 * Blazor login component that signs the user in and out through the injected API client, shows
 * errors and lets the user change their password. It subscribes to the client's session-change
 * event when initialized, re-renders whenever that event fires, and unsubscribes on dispose.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using SelneVik.Contracts;
using SelneVik.Shared.Clients;
using SelneVik.Shared.Dto;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
namespace SelneVik.Shared.Components;

public partial class Acceso : ComponentBase, IDisposable
{
    [Inject] private NavigationManager Navegacion { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private PosApiClient Api { get; set; } = default!;
    [Parameter] public RenderFragment? ContenidoSinLicencia { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public RenderFragment? AccionesBarra { get; set; }
    [Parameter] public bool EsEscritorio { get; set; }
    private static bool EntradaCorreoFlexible => OperatingSystem.IsAndroid();
    private string email = "", password = "", actual = "", nueva = "";
    private string? error;
    private bool ocupado, cambiarPassword, interactivo;
    private ElementReference loginForm;

    protected override void OnAfterRender(bool firstRender)
    {
        if (!firstRender)
            return;

        // Blazor runs OnAfterRender only once the component is interactive, so this flag flips on
        // the first such render and StateHasChanged re-renders with it set.
        interactivo = true;
        StateHasChanged();
    }
    private async Task CambiarPassword()
    {
        ocupado = true; error = null;
        // The finally block clears both password fields whether the change succeeds or fails.
        try { await Api.CambiarPassword(actual, nueva); cambiarPassword = false; }
        catch (Exception ex) { error = ex.Message; }
        finally { ocupado = false; actual = nueva = ""; }
    }
    protected override void OnInitialized() => Api.SesionCambio += Cambiar;
    /// <summary>
    /// The event may be raised outside the renderer's context, so InvokeAsync queues the re-render
    /// there.
    /// </summary>
    private void Cambiar() => InvokeAsync(StateHasChanged);
    private async Task Entrar()
    {
        if (ocupado) return;

        ocupado = true; error = null;
        try
        {
            // Credentials are read from the form element through JavaScript rather than from bound
            // fields.
            var credenciales = await JS.InvokeAsync<CredencialesFormulario>("priteriaLogin.read", loginForm);
            email = credenciales.Email.Trim();
            password = credenciales.Password;
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
            {
                error = "Escribe tu correo y contraseña para continuar.";
                return;
            }

            Exception? ultimo = null;
            // Up to three attempts, retrying only on transport errors or cancellation, with waits
            // of 500 ms and then 1000 ms. An ApiError skips the retries and goes straight to the
            // outer catch.
            for (var intento = 1; intento <= 3; intento++)
            {
                try { await Api.Entrar(email, password); ultimo = null; break; }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
                {
                    ultimo = ex;
                    if (intento < 3) await Task.Delay(TimeSpan.FromMilliseconds(500 * intento));
                }
            }
            // Rethrowing the last transport error makes the outer catch show the generic
            // connection message.
            if (ultimo != null) throw ultimo;
            // Outside the desktop host, billing-only network-provider sessions are sent to the
            // supply-network page.
            if (!EsEscritorio
                && Api.Sesion?.EsProveedorRed == true
                && Api.Sesion.SoloFacturacion)
                Navegacion.NavigateTo("/red-abastecimiento");
        }
        catch (Exception ex) { error = ex is ApiError ? ex.Message : "No se pudo conectar con el servidor."; }
        finally { password = ""; ocupado = false; }
    }
    private async Task Salir()
    {
        ocupado = true;
        try { await Api.Salir(); }
        catch { error = "Se cerró la sesión local. No se pudo contactar al servidor."; }
        finally { ocupado = false; }
    }
    private async Task CerrarPerfil()
        => await JS.InvokeVoidAsync("eval", "document.querySelector('.session-profile')?.removeAttribute('open');");
    public void Dispose() => Api.SesionCambio -= Cambiar;

    private sealed class CredencialesFormulario
    {
        public string Email { get; set; } = "";
        public string Password { get; set; } = "";
    }
}
