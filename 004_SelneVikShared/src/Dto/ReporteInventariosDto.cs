/*
 * Describes inventory: warehouses and their locations, the inventory settings, per-product stock
 * rows, and physical-count sessions with their lines. Most members are plain stored values. The
 * only logic is the count-line difference, which treats an uncounted line as matching the system
 * quantity.
 */
namespace SelneVik.Shared.Dto;

public sealed class AlmacenInfo
{
    public Guid Id { get; set; }
    public Guid SucursalId { get; set; }
    public string Nombre { get; set; } = "";
    public bool EsPredeterminado { get; set; }
    /// <summary>
    /// Warehouses default to active, whereas UbicacionAlmacenInfo.Activa defaults to false.
    /// </summary>
    public bool Activo { get; set; } = true;
}

public sealed class ConfiguracionInventarioInfo
{
    /// <summary>
    /// Modo is a free string that defaults to "BASICA"; no value is validated here.
    /// </summary>
    public string Modo { get; set; } = "BASICA";
    public bool RequiereTrazabilidad { get; set; }
}

public sealed class UbicacionAlmacenInfo
{
    public Guid Id { get; set; }
    public Guid AlmacenId { get; set; }
    public string Codigo { get; set; } = "";
    public string Nombre { get; set; } = "";
    public bool Activa { get; set; }
}

public sealed class ExistenciaStock
{
    public Guid ProductoId { get; set; }
    public Guid AlmacenId { get; set; }
    public Guid SucursalId { get; set; }
    public Guid? CategoriaId { get; set; }
    public string Producto { get; set; } = "";
    public string Codigo { get; set; } = "";
    public string Almacen { get; set; } = "";
    public decimal Existencia { get; set; }
    public decimal CostoPromedio { get; set; }
    /// <summary>
    /// Valor is stored on its own and is not derived from Existencia and CostoPromedio.
    /// </summary>
    public decimal Valor { get; set; }
    public decimal Minimo { get; set; }
}

public sealed class CorteInventarioDto
{
    public Guid Id { get; set; }
    public Guid AlmacenId { get; set; }
    public string Estado { get; set; } = "";
    public DateTime IniciadoEn { get; set; }
    /// <summary>
    /// CerradoEn stays null for a session that has no close time.
    /// </summary>
    public DateTime? CerradoEn { get; set; }
    public string? Nota { get; set; }
    public List<CorteInventarioLineaDto> Lineas { get; set; } = [];
}

public sealed class CorteInventarioLineaDto
{
    public Guid ProductoId { get; set; }
    public string Producto { get; set; } = "";
    public string Codigo { get; set; } = "";
    /// <summary>
    /// Lines default to the text "Sin unidad" when no unit is supplied.
    /// </summary>
    public string UnidadMedida { get; set; } = "Sin unidad";
    public decimal ExistenciaInicial { get; set; }
    public decimal? ConteoFisico { get; set; }
    public decimal CostoUnitario { get; set; }
    /// <summary>
    /// When ConteoFisico is null, the difference is 0 rather than the negative initial stock. For
    /// example, an initial 10 with a count of 7 gives -3, and an initial 10 with no count gives 0.
    /// </summary>
    public decimal Diferencia => (ConteoFisico ?? ExistenciaInicial) - ExistenciaInicial;
}
