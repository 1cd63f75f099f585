namespace SelneVik.Contracts.Crecimiento;

/// <summary>Representacion propia de una empresa dentro del escaparate del marketplace.</summary>
public sealed record NegocioMarketplace(
    Guid EmpresaId,
    string Empresa,
    string LogotipoUrl,
    string Descripcion,
    string EmailContacto,
    string TelefonoContacto,
    string? Titulo = null,
    string? Portada = null,
    IReadOnlyList<string>? Galeria = null,
    string? Servicios = null,
    string? Ubicacion = null,
    string? Color = null,
    bool ComentariosActivos = false);
