namespace SelneVik.Contracts.Correo;

/// <summary>Ajustes de un cliente: a que correos mandar su reporte y a que hora.</summary>
public class PreferenciasCorreo
{
    public bool Activo { get; set; }
    public string Destinatarios { get; set; } = "";
    public string ZonaHoraria { get; set; } = "America/Mexico_City";
    /// <summary>
    /// Minutes since midnight; default 8 * 60 = 480 means 08:00.
    /// </summary>
    public int MinutoDelDia { get; set; } = 8 * 60;
}
