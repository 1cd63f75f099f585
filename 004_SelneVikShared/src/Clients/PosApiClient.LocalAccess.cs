/*
 * Defines what the client needs for local and offline access: six members have no body and must be
 * implemented. The rest have defaults that report no offline mode, no pending caja or restaurant
 * work and empty lists, and return completed tasks. An implementation overrides only what it
 * supports.
 */
using SelneVik.Shared.Dto;

namespace SelneVik.Shared.Clients;

public interface ILocalAccess
{
    Task Guardar(string email, string password, SesionAcceso sesion);
    Task<SesionAcceso?> Entrar(string email, string password);
    Task Invalidar(SesionAcceso sesion);
    Task Rechazar(string email);
    Task FinalizarTurno(SesionAcceso sesion);
    Task AntesMutacion(string url, SesionAcceso sesion);
    bool SinConexion => false;
    /// <summary>
    /// The default returns null from a completed task, meaning no local restaurant response;
    /// CajaLocal follows the same rule.
    /// </summary>
    Task<string?> RestauranteLocal(string url, string body, string metodo, SesionAcceso sesion) => Task.FromResult<string?>(null);
    Task<string?> CajaLocal(string url, string body, string metodo, SesionAcceso sesion) => Task.FromResult<string?>(null);
    bool CajaPendiente(SesionAcceso sesion) => false;
    /// <summary>
    /// The default builds a new empty list on each call, so changes a caller makes to it are not
    /// kept.
    /// </summary>
    List<SelneVik.Contracts.Offline.CajaLocalOperacion> OperacionesCajaPendientes(SesionAcceso sesion) => new();
    List<string> AvisosCaja(SesionAcceso sesion) => new();
    bool RestaurantePreparado(SesionAcceso sesion) => false;
    /// <summary>
    /// Unlike RestaurantePreparado and CajaPreparada, the POS defaults to prepared (true).
    /// </summary>
    bool PosPreparado(SesionAcceso sesion) => true;
    Task RenovarPermisoLocal(SesionAcceso sesion, SelneVik.Contracts.Offline.PosSnapshot snapshot) => Task.CompletedTask;
    List<string> AvisosRestaurante(SesionAcceso sesion) => new();
    bool RestaurantePendiente(SesionAcceso sesion) => false;
    bool AjustesSinAprobacion(SesionAcceso sesion) => false;
    Task GuardarRestaurante(SesionAcceso sesion, SelneVik.Contracts.Offline.PosSnapshot snapshot) => Task.CompletedTask;
    Task GuardarCaja(SesionAcceso sesion, SelneVik.Contracts.Offline.PosSnapshot snapshot) => Task.CompletedTask;
    bool CajaPreparada(SesionAcceso sesion) => false;
    List<SelneVik.Contracts.Offline.CuentaRestauranteLocal> CuentasRestaurantePendientes(SesionAcceso sesion) => new();
    Task ConfirmarRestaurante(SesionAcceso sesion, SelneVik.Contracts.Offline.CuentaRestauranteLocal cuenta, string respuesta) => Task.CompletedTask;
    Task ErrorRestaurante(SesionAcceso sesion, SelneVik.Contracts.Offline.CuentaRestauranteLocal cuenta, string mensaje) => Task.CompletedTask;
    Task EliminarCuentaRestaurante(SesionAcceso sesion, SelneVik.Contracts.Offline.CuentaRestauranteLocal cuenta) => Task.CompletedTask;
    Task DescartarCuentaRestaurante(SesionAcceso sesion, SelneVik.Contracts.Offline.CuentaRestauranteLocal cuenta) => Task.CompletedTask;
}
