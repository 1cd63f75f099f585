/*
 * Computes when offline work must stop: 72 hours after validation, or an earlier license end if
 * one is given.
 */
namespace SelneVik.Contracts.Offline;

public static class PermisoSinConexion
{
    public const int HorasMaximas = 72;

    public static DateTime Hasta(
        DateTime validadoEn,
        DateTime? licenciaHasta = null)
    {
        var limite = validadoEn.AddHours(HorasMaximas);
        return licenciaHasta is { } fin && fin < limite ? fin : limite;
    }
}
