/*
 * Request records for an email campaign: name, subject and message are marked with an empty
 * DefaultValue, and a design block is optional.
 */
using System.ComponentModel;

namespace SelneVik.Contracts.Crecimiento;

public sealed record CampanaRequest(
    Guid? Id,
    [property: DefaultValue("")] string Nombre,
    [property: DefaultValue("")] string Asunto,
    [property: DefaultValue("")] string Mensaje,
    DisenoCampana? Diseno = null);

/// <summary>
/// Every design field may be omitted; the color falls back to the given hex value, the style to
/// NOVEDADES, and the logo is shown.
/// </summary>
public sealed record DisenoCampana(
    string? Titulo = null,
    string? Preencabezado = null,
    string? Imagen = null,
    string? Color = "#007f70",
    string? TextoBoton = null,
    string? UrlBoton = null,
    string? Pie = null,
    string Estilo = "NOVEDADES",
    bool MostrarLogo = true);
