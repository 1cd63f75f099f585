/*
 * Two data holders. The first describes a cash-register shift with its register, branch, user,
 * opening fund, status, and an optional closing time and difference. The second describes a user's
 * planned schedule window at a branch, with an optional note, a published flag and an optional
 * publication time.
 */
namespace SelneVik.Shared.Dto;

/// <summary>Turno de caja.</summary>
public sealed class TurnoCajaInfo
{
    public Guid Id { get; set; }
    public string Caja { get; set; } = "";
    public string Sucursal { get; set; } = "";
    public string Usuario { get; set; } = "";
    public DateTime FechaApertura { get; set; }
    /// <summary>
    /// Null when no closing time has been recorded for the shift.
    /// </summary>
    public DateTime? FechaCierre { get; set; }
    public decimal FondoInicial { get; set; }
    public string Estatus { get; set; } = "";
    public decimal? Diferencia { get; set; }
}

/// <summary>Horario planificado de un usuario.</summary>
public sealed class HorarioInfo
{
    public Guid Id { get; set; }
    public string Usuario { get; set; } = "";
    public string Sucursal { get; set; } = "";
    public DateTime Inicio { get; set; }
    public DateTime Fin { get; set; }
    public string? Nota { get; set; }
    /// <summary>
    /// Publicado and PublicadoEn are set independently; nothing here keeps them consistent.
    /// </summary>
    public bool Publicado { get; set; }
    public DateTime? PublicadoEn { get; set; }
}
