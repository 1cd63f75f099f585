/*
 * Records for one email delivery report entry and for a rendered email's subject and HTML body.
 */
using System;

namespace SelneVik.Contracts.Correo;

public record EnvioCorreoInfo(
    DateTime FechaReporte,
    string Destinatario,
    string Estado,
    int Intentos,
    DateTime? AceptadoEn,
    string? Error);

public record VistaCorreo(string Asunto, string Html);
