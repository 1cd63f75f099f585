namespace SelneVik.Contracts.Crecimiento;

/// <summary>
/// URL del perfil público de un evento y el estado del correo de invitación.
/// <paramref name="ErrorCorreo"/> guarda la razón cuando <paramref name="CorreoEnviado"/>
/// es falso.
/// </summary>
public sealed record EnlaceEventoInfo(string Url, bool CorreoEnviado, string? ErrorCorreo);
