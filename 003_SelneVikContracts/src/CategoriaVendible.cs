/*
 * A sellable category record with product count, optional image and parent category id.
 */
namespace SelneVik.Contracts;

public sealed record CategoriaVendible(Guid Id, string Nombre, string Color, int Productos)
{
    public string? ImagenUrl { get; init; }
    public Guid? CategoriaPadreId { get; init; }
}
