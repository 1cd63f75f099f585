/*
 * Groups product, branch, warehouse, unit and unit-conversion lists in one object; each list
 * starts empty instead of null.
 */
using SelneVik.Contracts;
using SelneVik.Shared.Dto;

namespace SelneVik.Shared.Clients;

public sealed class CatalogosFormulas
{
    public List<Producto> Productos { get; set; } = new();
    public List<Sucursal> Sucursales { get; set; } = new();
    public List<AlmacenInfo> Almacenes { get; set; } = new();
    public List<CatalogoDetalle> Unidades { get; set; } = new();
    public List<ConversionUnidad> Conversiones { get; set; } = new();
}
