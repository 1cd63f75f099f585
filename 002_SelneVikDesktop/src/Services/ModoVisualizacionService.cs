using SelneVik.Contracts;
using SelneVik.Shared.Clients;

namespace SelneVik.Desktop.Services;

/// <summary>
/// Display mode of this user on this device (classic, tablet, phone restaurant, phone POS), kept in
/// the device preferences together with the restaurant's branch and unsent phone draft. Pages hook
/// their draft and state in while they are open, so the selector can warn before switching.
/// </summary>
public sealed class ModoVisualizacionService(PosApiClient api)
{
    public event Action? Cambio;
    public event Action? SelectorSolicitado;
    public event Action<string>? VistaSolicitada;
    public Func<Task<bool>>? GuardarBorrador { get; set; }
    public Func<Task>? DescartarBorrador { get; set; }
    public Func<EstadoInterfazRestaurante>? ConsultarEstado { get; set; }
    public EstadoInterfazRestaurante Estado { get; set; } = new(false, false, false, false, null);
    public string VistaRestaurante { get; private set; } = "MESAS";

    /// <summary>The mode belongs to a company user, so it needs a session with a company.</summary>
    public bool Soportado => api.Sesion?.EmpresaId is not null;
    string Clave => PreferenciaModoVisual.Clave(api.Sesion!.EmpresaId!.Value, api.Sesion.UsuarioId);

    public ModoVisualizacion Modo => Soportado ? PreferenciaModoVisual.Leer(Preferences.Default.Get<string?>(Clave, null)) : ModoVisualizacion.Clasico;
    public bool Movil => Modo == ModoVisualizacion.MovilRestaurante;
    public bool Tablet => Modo == ModoVisualizacion.TabletRestaurante;
    public bool MovilPos => Modo == ModoVisualizacion.MovilPos;

    public Guid? SucursalActiva => Soportado && Guid.TryParse(Preferences.Default.Get<string?>(Clave + ".sucursal", null), out var id) ? id : null;

    public void Cambiar(ModoVisualizacion modo)
    {
        if (!Soportado) throw new InvalidOperationException("Inicia sesión con tu empresa para elegir el modo de visualización.");
        Preferences.Default.Set(Clave, modo.ToString());
        Cambio?.Invoke();
    }

    /// <summary>The open page reports its state first, so the selector sees a busy save or a pending draft.</summary>
    public void AbrirSelector()
    {
        Estado = ConsultarEstado?.Invoke() ?? Estado;
        SelectorSolicitado?.Invoke();
    }

    /// <summary>Asks the open restaurant page to show a phone view ("MESAS", "PEDIDOS"…).</summary>
    public void MostrarVista(string vista)
    {
        VistaSolicitada?.Invoke(vista);
        RecordarVistaRestaurante(vista);
    }

    public void RecordarVistaRestaurante(string vista)
    {
        VistaRestaurante = vista;
        Cambio?.Invoke();
    }

    public void RecordarSucursal(Guid? sucursal)
    {
        if (!Soportado) return;
        if (sucursal is null) Preferences.Default.Remove(Clave + ".sucursal");
        else Preferences.Default.Set(Clave + ".sucursal", sucursal.Value.ToString());
    }

    public string? LeerBorrador() => Soportado ? Preferences.Default.Get<string?>(Clave + ".borrador", null) : null;

    /// <summary>An empty draft removes the stored one.</summary>
    public Task EscribirBorrador(string? json)
    {
        if (!Soportado) return Task.CompletedTask;
        if (string.IsNullOrEmpty(json)) Preferences.Default.Remove(Clave + ".borrador");
        else Preferences.Default.Set(Clave + ".borrador", json);
        return Task.CompletedTask;
    }
}
