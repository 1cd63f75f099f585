/*
 * Holds a fixed lookup from permission keys, named area dot action such as "caja.editar", to the
 * labels shown for each screen permission.
 */
namespace SelneVik.Shared.Dto;

/// <summary>Catálogo inmutable de permisos graduales de pantalla indexado por
/// su clave (p. ej. "inventario.ver" → "Inventario y movimientos").</summary>
public static class PermisosPantalla
{
    /// <summary>
    /// The dictionary uses OrdinalIgnoreCase, so "Caja.Ver" finds the same entry as "caja.ver". It
    /// is exposed only as IReadOnlyDictionary, so callers cannot add keys through this reference.
    /// The initializer assigns through the indexer, so a repeated key would silently keep its last
    /// label.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Catalogo =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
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
            ["empresa.configuracion"] = "Configuración de empresa",
        };
}
