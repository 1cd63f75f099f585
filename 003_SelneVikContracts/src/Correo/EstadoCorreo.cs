namespace SelneVik.Contracts.Correo;

/// <summary>Lo que el panel de Correo muestra del cliente en turno.</summary>
public class EstadoCorreo
{
    /// <summary>
    /// Starts with default preferences, so a fresh instance holds no null here.
    /// </summary>
    public PreferenciasCorreo Preferencias { get; set; } = new();

    /// <summary>Si en este servidor se configuro el correo.</summary>
    public bool ProveedorDisponible { get; set; }

    /// <summary>Los ultimos envios, para que el cliente vea que ya le llego.</summary>
    public List<EnvioCorreoInfo> Envios { get; set; } = new();
}
