/*
 * Request shape for a question with earlier conversation turns and optional date range, branch and
 * topic filters; each turn pairs a role string with text.
 */
using System.ComponentModel.DataAnnotations;

namespace SelneVik.Contracts;

public sealed class PriteriaIqRequest
{
    public string Pregunta { get; set; } = "";
    public List<PriteriaIqTurno> Historial { get; set; } = [];
    public DateTime? Desde { get; set; }
    public DateTime? Hasta { get; set; }
    public Guid? SucursalId { get; set; }
    public bool DiasCompletos { get; set; }
    public string? Tema { get; set; }
}

public sealed record PriteriaIqTurno(string Rol, string Texto);
