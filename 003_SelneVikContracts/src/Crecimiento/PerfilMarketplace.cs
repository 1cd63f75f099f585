using System;
using System.Collections.Generic;

namespace SelneVik.Contracts.Crecimiento;

/// <summary>
/// Datos del negocio que se usan como escaparate público: descripción, datos de contacto,
/// portada, galería, servicios, ubicación, color y si se admiten comentarios.
/// </summary>
public sealed record PerfilMarketplace(
    Guid EmpresaId,
    bool Publicado,
    string? Descripcion,
    string? EmailContacto,
    string? TelefonoContacto,
    string? Titulo = null,
    string? Portada = null,
    IReadOnlyList<string>? Galeria = null,
    string? Servicios = null,
    string? Ubicacion = null,
    string? Color = null,
    bool ComentariosActivos = false);

/// <summary>
/// Petición para guardar el perfil de escaparate; no incluye <c>EmpresaId</c>.
/// </summary>
public sealed record PerfilMarketplaceRequest(
    bool Publicado,
    string? Descripcion,
    string? EmailContacto,
    string? TelefonoContacto,
    string? Titulo = null,
    string? Portada = null,
    IReadOnlyList<string>? Galeria = null,
    string? Servicios = null,
    string? Ubicacion = null,
    string? Color = null,
    bool ComentariosActivos = false);
