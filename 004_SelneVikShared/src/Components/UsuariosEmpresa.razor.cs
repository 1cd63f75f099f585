/*
 * Manages a company's user accounts in a Blazor component: it loads branches, users and user
 * capacity through the API client, then lets the operator create, edit, activate or deactivate,
 * delete and reset passwords. Each server call is wrapped by Ejecutar, which ignores the request
 * while another is running, clears the previous error and message, and turns any exception into
 * the error text shown to the user. After a change, most actions call Cargar to reload the lists.
 * Create and edit keep separate fields and permission dictionaries, and opening the password or
 * delete panel closes any edit in progress.
 */
using SelneVik.Contracts;
using SelneVik.Shared.Clients;
using SelneVik.Shared.Dto;
using Microsoft.AspNetCore.Components;

namespace SelneVik.Shared.Components;

public partial class UsuariosEmpresa
{
    [Inject] private PosApiClient Api { get; set; } = null!;
    [Parameter] public Guid? EmpresaId { get; set; }
    private List<UsuarioInfo> usuarios = [];
    private List<Sucursal> sucursales = [];
    private string nombre = "", email = "", password = "";
    private bool crearWeb = true, crearPos = true, crearAccesoCompleto = true;
    private CapacidadEmpresa? capacidad;
    private Guid? crearSucursalId;
    /// <summary>
    /// Keys are compared ignoring case, so two keys that differ only in letter case address the
    /// same permission.
    /// </summary>
    private Dictionary<string,bool> crearPermisos = new(StringComparer.OrdinalIgnoreCase);
    private bool crearAutorizarDescuentos, crearModificarInventario, crearGestionarCaja;
    private Dictionary<string,bool> editarPermisos = new(StringComparer.OrdinalIgnoreCase);
    private string editarNombre = "", editarEmail = "";
    private bool editarWeb, editarPos, editarAutorizarDescuentos, editarModificarInventario, editarGestionarCaja, editarAccesoCompleto;
    private Guid? editarSucursalId, editando, eliminar, passwordUsuario;
    private string nuevaPassword = "", confirmarPassword = "", reasignarA = "";
    private bool ocupado; private string? error, mensaje;
    private void AbrirPassword(UsuarioInfo u) { CancelarPassword(); editando = null; passwordUsuario = u.Id; error = mensaje = null; }
    private void CancelarPassword() { passwordUsuario = null; nuevaPassword = confirmarPassword = ""; }
    private async Task GuardarPassword()
    {
        if (ocupado || !passwordUsuario.HasValue) return;
        // Whitespace-only input is rejected, and so is an 11-character password, while one of 12
        // to 128 characters passes this check.
        if (string.IsNullOrWhiteSpace(nuevaPassword) || nuevaPassword.Length < 12 || nuevaPassword.Length > 128) { error = "Usa entre 12 y 128 caracteres."; return; }
        if (nuevaPassword != confirmarPassword) { error = "Las contraseñas no coinciden."; return; }
        var id = passwordUsuario.Value;
        // The finally clears both fields even when the reset fails or Ejecutar skips it because
        // another action is running.
        try { await Ejecutar(async () => { await Api.RestablecerPasswordUsuario(id, nuevaPassword); CancelarPassword(); mensaje = "Contraseña actualizada. La persona debe iniciar sesión con su nueva contraseña."; }); }
        finally { nuevaPassword = confirmarPassword = ""; }
    }
    /// <summary>
    /// A missing session counts as false, so the user cannot administer.
    /// </summary>
    private bool PuedeAdministrar => Api.Sesion?.EsAdminPlataforma == true || Api.Sesion?.PuedeVerTodasSucursales == true;

    protected override async Task OnInitializedAsync() => await Ejecutar(Cargar);

    private async Task Cargar()
    {
        // Platform admins read the branches of the chosen company and must have an EmpresaId; the
        // exception is caught by Ejecutar and shown as the error.
        sucursales = Api.Sesion?.EsAdminPlataforma == true
            ? (EmpresaId is null ? throw new InvalidOperationException("Selecciona una empresa para consultar sus usuarios.")
                : await Api.GetSucursalesEmpresa(EmpresaId.Value))
            : await Api.GetSucursales();
        usuarios = await Api.GetUsuarios(EmpresaId);
        // Without administration rights, capacidad is not refreshed and keeps its previous value,
        // which starts as null.
        if (PuedeAdministrar) capacidad = await Api.GetCapacidadUsuarios(EmpresaId);
    }

    private async Task Crear() => await Ejecutar(async () =>
    {
        // Capacity is fetched again just before creating, so the check uses the server's current
        // figure.
        capacidad = await Api.GetCapacidadUsuarios(EmpresaId);
        if (!capacidad.PuedeCrearUsuarios) throw new InvalidOperationException("No hay capacidad disponible para otro usuario. Revisa la vigencia o solicita una ampliación a PRITERIA.");
        if (!crearWeb && !crearPos) throw new InvalidOperationException("Habilita al menos un acceso.");
        // With full access no branch is sent, because the user is not bound to a single branch.
        await Api.CrearUsuario(EmpresaId, nombre, email, password,
            crearAccesoCompleto ? null : crearSucursalId, crearAccesoCompleto, crearWeb, crearPos, crearAutorizarDescuentos, crearModificarInventario, crearGestionarCaja, crearPermisos);
        // Fields are reset only after a successful create; on failure the typed values stay,
        // except the password, which Ejecutar always clears.
        nombre = email = password = "";
        crearSucursalId = null;
        crearPermisos.Clear();
        crearAccesoCompleto = crearWeb = crearPos = true;
        crearAutorizarDescuentos = crearModificarInventario = crearGestionarCaja = false;
        await Cargar();
    });

    private void Editar(UsuarioInfo u)
    {
        CancelarPassword(); mensaje = null;
        editando = u.Id; editarWeb = u.AccesoWeb; editarPos = u.AccesoPos;
        editarAutorizarDescuentos = u.PuedeAutorizarDescuentos; editarModificarInventario = u.PuedeModificarInventario; editarGestionarCaja = u.PuedeGestionarCaja;
        editarNombre = u.Nombre; editarEmail = u.Email; editarAccesoCompleto = u.PuedeVerTodasSucursales; editarSucursalId = u.SucursalId;
        // A copy is edited, so toggling checkboxes does not change u.Permisos until the save
        // reloads the list.
        editarPermisos = new Dictionary<string,bool>(u.Permisos, StringComparer.OrdinalIgnoreCase);
        error = null;
    }
    private void CancelarEdicion() => editando = null;
    private void AbrirEliminar(UsuarioInfo u) { CancelarPassword(); editando = null; eliminar = u.Id; reasignarA = ""; error = mensaje = null; }
    private void CancelarEliminar() { eliminar = null; reasignarA = ""; }
    private async Task ConfirmarEliminar(UsuarioInfo u) => await Ejecutar(async () =>
    {
        // An empty or unparsable reasignarA sends null, meaning no reassignment target.
        await Api.EliminarUsuario(u.Id, Guid.TryParse(reasignarA, out var id) ? id : null);
        eliminar = null;
        mensaje = $"Usuario {u.Nombre} eliminado. Las operaciones fueron conservadas.";
        await Cargar();
    });

    private async Task GuardarEdicion()
    {
        if (editando is null) return;
        // The id is captured before the awaited work, which sets editando to null.
        var id = editando.Value;
        await Ejecutar(async () =>
        {
            await Api.ActualizarUsuario(id, editarNombre, editarEmail, editarAccesoCompleto ? null : editarSucursalId, editarAccesoCompleto, editarWeb, editarPos, editarAutorizarDescuentos, editarModificarInventario, editarGestionarCaja, editarPermisos);
            editando = null;
            await Cargar();
        });
    }

    private static bool TienePermiso(Dictionary<string,bool> permisos, string clave) => permisos.TryGetValue(clave, out var activo) && activo;
    /// <summary>
    /// The checkbox value may arrive as a bool or as text; any text other than "true" is stored as
    /// false.
    /// </summary>
    private static void CambiarPermiso(Dictionary<string,bool> permisos, string clave, ChangeEventArgs e) => permisos[clave] = e.Value is bool b ? b : string.Equals(e.Value?.ToString(), "true", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Each catalog key is set to true; keys already present that are not in the catalog are left
    /// unchanged.
    /// </summary>
    private static void SeleccionarTodos(Dictionary<string,bool> permisos) { foreach (var permiso in PermisosPantalla.Catalogo) permisos[permiso.Key] = true; }
    private static void LimpiarPermisos(Dictionary<string,bool> permisos) => permisos.Clear();

    private async Task Activar(UsuarioInfo u) => await Ejecutar(async () =>
    {
        // The new state is the opposite of the one shown, so the same button activates or
        // deactivates.
        await Api.ActivarUsuario(u.Id, !u.Activo);
        await Cargar();
    });

    private async Task Ejecutar(Func<Task> action)
    {
        // A second click while busy returns at once, leaving the current error and message as they
        // are.
        if (ocupado) return;
        ocupado = true; error = mensaje = null;
        try { await action(); }
        catch (Exception ex) { error = ex.Message; }
        finally { ocupado = false; password = ""; }
    }
}
