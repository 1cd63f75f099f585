using SelneVik.Shared.Dto;
namespace SelneVik.Shared.Components;
public partial class RestauranteOperativo
{ private Guid? activeCategory; private List<BuscarProducto> ProductosVisibles=>activeCategory.HasValue?products.Where(x=>x.CategoriaId==activeCategory).ToList():products; }
