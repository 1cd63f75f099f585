/*
 * Data shapes for a company's licensed capacity: contracted versus registered counts of branches,
 * users and per-branch cash registers, with yes/no flags for creating more and notice strings.
 */
using System.Text.Json.Serialization;

namespace SelneVik.Contracts;

public sealed class CapacidadEmpresa
{
    public bool LicenciaVigente { get; set; }
    public int SucursalesContratadas { get; set; }
    public int SucursalesRegistradas { get; set; }
    public int CajasPorSucursal { get; set; }
    public int UsuariosContratados { get; set; }
    public int UsuariosRegistrados { get; set; }
    public bool PuedeCrearSucursales { get; set; }
    public bool PuedeCrearUsuarios { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null.
    /// </summary>
    public List<CapacidadCajasSucursal> Sucursales { get; set; } = [];
    public List<string> Avisos { get; set; } = [];
}

public sealed record CapacidadCajasSucursal(
    Guid SucursalId,
    string Nombre,
    int CajasRegistradas,
    int CajasContratadas,
    bool PuedeCrearCaja);
