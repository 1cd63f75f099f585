namespace SelneVik.Contracts;

/// <summary>Área del restaurante con su orden y el número de mesas activas que contiene.</summary>
public sealed record AreaRestauranteDto(Guid Id, string Nombre, int Orden, int MesasActivas);
