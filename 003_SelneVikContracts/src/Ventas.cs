using System;
using System.Collections.Generic;

namespace SelneVik.Contracts;

/// <summary>
/// Left unsealed because SolicitarAjusteVentaRequest derives from it.
/// </summary>
public class AutorizarAjusteVentaRequest
{
    public Guid CajaId { get; set; }
    public decimal Importe { get; set; }
    public bool CortesiaTotal { get; set; }
    public string Motivo { get; set; } = "";
    public string EmailSupervisor { get; set; } = "";
    public string PasswordSupervisor { get; set; } = "";
    public string CodigoTurno { get; set; } = "";
    /// <summary>
    /// Starts as an empty list, so it is null only if a caller assigns null.
    /// </summary>
    public List<AjusteVentaLinea> Items { get; set; } = new();
}

public sealed class AjusteVentaLinea
{
    public Guid ProductoId { get; set; }
    public decimal Cantidad { get; set; }
    public decimal PrecioUnitario { get; set; }
    public decimal Descuento { get; set; }
    public bool Cortesia { get; set; }
    /// <summary>Motivo por el cual se aplica esta corrección de precio (descuento/cortesía). Opcional.</summary>
    public string? MotivoAjuste { get; set; }
}

public sealed class AutorizarAjusteVentaResultado
{
    public Guid AutorizacionId { get; set; }
    public string Supervisor { get; set; } = "";
}

/// <summary>
/// Extends the direct authorization request, so it carries every field, including the supervisor
/// e-mail and password, plus an optional reference.
/// </summary>
public sealed class SolicitarAjusteVentaRequest : AutorizarAjusteVentaRequest
{
    public Guid? ReferenciaId { get; set; }
    /// <summary>
    /// Defaults to "POS" when the sender leaves it unset.
    /// </summary>
    public string Origen { get; set; } = "POS";
}

/// <summary>Política efectiva de aprobaciones remotas.</summary>
public sealed record PoliticaAprobacionesDto(string Modo, int VigenciaMinutos = 10);

/// <summary>Canales de notificación de aprobaciones por correo.</summary>
public sealed record AprobacionesCorreoConfigDto(
    bool NotificarAdministrador = true,
    bool NotificarSupervisores = true,
    string DestinatariosAdicionales = "");

/// <summary>Resolución de una aprobación por un supervisor/administrador.
/// <paramref name="ExcepcionPresupuesto"/> indica que el supervisor aprueba a sabiendas de que
/// supera el límite de presupuesto.</summary>
public sealed record ResolverAprobacionRequest(
    bool Aprobar,
    string? Comentario = null,
    bool ExcepcionPresupuesto = false);
