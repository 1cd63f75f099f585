/*
 * Plain data contracts for production and purchase planning, with no behavior of their own.
 * MaterialDto carries a product quantity with its capture unit and optional lot, expiry, serial,
 * size, color and location details. FichaDto holds a product's purchasing and production
 * parameters and nests a recipe as a list of MaterialDto. SolicitudPlan asks for a plan for one
 * warehouse over a date range from a list of MaterialDto demand lines.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SelneVik.Contracts.Planeacion;

public sealed class MaterialDto
{
    public Guid ProductoId { get; set; }
    public decimal Cantidad { get; set; }
    public string UnidadCaptura { get; set; } = "BASE";
    /// <summary>
    /// System.Text.Json leaves CantidadPaquetes out of the written JSON when it is null, instead of
    /// writing a null value.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? CantidadPaquetes { get; set; }
    public decimal? CantidadCapturada { get; set; }

    public string? NumeroLote { get; set; }
    public DateTime? FechaCaducidad { get; set; }

    public string? NumeroSerie { get; set; }
    public string? Talla { get; set; }
    public string? Color { get; set; }

    public List<string> NumerosSerie { get; set; } = new();
    public Guid? UbicacionId { get; set; }
}

public sealed class FichaDto
{
    public Guid? OfertaAbastoRedId { get; set; }
    public Guid ProductoId { get; set; }
    public bool Elaborado { get; set; }
    public bool PrepararAlVender { get; set; }
    public decimal Seguridad { get; set; }
    public Guid? ProveedorId { get; set; }
    public string PresentacionCompra { get; set; } = "Paquete";
    public decimal UnidadesPorPaquete { get; set; } = 1m;
    public decimal MinimoPaquetes { get; set; } = 1m;
    public int FrecuenciaCompraDias { get; set; } = 7;
    public decimal Rendimiento { get; set; } = 1m;
    public decimal CostoPaquete { get; set; }
    public int DiasEntrega { get; set; }
    public int? DiaCompraSemana { get; set; }
    public decimal MermaPorcentaje { get; set; }
    public List<MaterialDto> Receta { get; set; } = new();
}

public sealed class SolicitudPlan
{
    /// <summary>
    /// Each new instance gets a fresh Guid, and deserialization overwrites it only when the payload
    /// carries an Id, so a request without one still has a unique identifier.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid AlmacenId { get; set; }
    public DateTime Desde { get; set; }
    public DateTime Hasta { get; set; }
    public List<MaterialDto> Demanda { get; set; } = new();
    /// <summary>
    /// Unlike Demanda, this list starts as null, so a missing revised proposal is told apart from
    /// an empty one.
    /// </summary>
    public List<NecesidadDto>? PropuestaRevisada { get; set; }
}
