namespace SelneVik.Contracts.Planeacion;

/// <summary>Canal comercial disponible para una fórmula de venta.</summary>
public sealed record CanalFormula(string Clave, string Nombre);
