/*
 * Holds contracts for the restaurant UI state, the company profile and the screen-permission
 * catalog. EstadoInterfazRestaurante is a plain record of flags that the local interface reports,
 * with an optional branch id. PerfilEmpresa limits each text field with MaxLength attributes. Its
 * static LogoValido checks the logo data URL by prefix, encoded length, decoded size and leading
 * bytes. PermisosPantalla maps each permission key to its display text.
 */
using System.ComponentModel.DataAnnotations;

namespace SelneVik.Contracts;

/// <summary>
/// Estado operativo reportado por la interfaz local para decidir una actualización segura del cliente.
/// </summary>
public sealed record EstadoInterfazRestaurante(
    bool Ocupado,
    bool Borrador,
    bool Edicion,
    bool PendientesCocina,
    Guid? SucursalId = null);

/// <summary>Datos administrativos del perfil que aparecen en la interfaz y en comprobantes.</summary>
public sealed class PerfilEmpresa
{
    [MaxLength(150)] public string Nombre { get; set; } = "";
    [MaxLength(13)] public string Rfc { get; set; } = "";
    [MaxLength(254)] public string? Email { get; set; }
    [MaxLength(300)] public string? MensajeTicket { get; set; }
    [MaxLength(500)] public string? Direccion { get; set; }
    [MaxLength(40)] public string? Telefono { get; set; }
    // PNG o JPEG mediante URL de datos; el tamaño y el tipo se validan en LogoValido.
    [MaxLength(360_000)] public string? LogotipoUrl { get; set; }
    [MaxLength(20)] public string TemaColor { get; set; } = "VERDE";
    public bool MostrarEnlaceFacturacionTicket { get; set; } = true;
    /// <summary>
    /// Null or empty means there is no logo, and that passes. With the 23-character JPEG prefix, a
    /// 262,144-byte image takes 349,551 characters, which is within the 360,000 limit. Larger
    /// images are rejected by the decoded-size check.
    /// </summary>
    public static bool LogoValido(string? logo)
    {
        if (string.IsNullOrEmpty(logo)) return true;
        if (logo.Length > 360_000) return false;
        bool png = logo.StartsWith("data:image/png;base64,", StringComparison.Ordinal);
        bool jpeg = logo.StartsWith("data:image/jpeg;base64,", StringComparison.Ordinal);
        if (!png && !jpeg) return false;
        try
        {
            // Both accepted prefixes end in a comma, so decoding starts just after it. Malformed
            // Base64 throws FormatException, which is caught below and returns false.
            var datos = Convert.FromBase64String(logo[(logo.IndexOf(',') + 1)..]);
            // A PNG must begin with the eight signature bytes listed. A JPEG needs at least three
            // bytes, starting FF D8 FF.
            return datos.Length <= 262_144 && (png
                ? datos.AsSpan().StartsWith(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })
                : datos.Length >= 3 && datos[0] == 0xff && datos[1] == 0xd8 && datos[2] == 0xff);
        }
        catch (FormatException) { return false; }
    }
}

/// <summary>Catálogo de pantallas con restricción independiente por usuario.</summary>
public static class PermisosPantalla
{
    /// <summary>
    /// Keys match case-insensitively, so "Caja.Ver" finds the same entry as "caja.ver".
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Catalogo = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["dashboard.ver"] = "Resumen general",
        ["restaurante.ver"] = "Restaurante y mesas",
        ["caja.ver"] = "Turno y cierre de caja",
        ["caja.editar"] = "Abrir, mover y cerrar caja",
        ["ventas.ver"] = "Historial de ventas",
        ["inventario.ver"] = "Inventario y movimientos",
        ["inventario.editar"] = "Ajustes, compras y cortes de inventario",
        ["catalogos.editar"] = "Productos y catálogos",
        ["planeacion.ver"] = "Planeación y órdenes de compra",
        ["finanzas.ver"] = "Finanzas, gastos y reportes",
        ["iq.usar"] = "PRITERIA IQ (consultas con IA)",
        ["aprobaciones.ver"] = "Aprobaciones y cortesías",
        ["restaurante.cancelar_producto"] = "Cancelar productos de mesas sin código",
        ["empresa.usuarios"] = "Usuarios y permisos",
        ["empresa.configuracion"] = "Configuración de empresa"
    };
}
