/*
 * Defines the data shapes for checkout results and for product modifiers. CheckoutStatus carries
 * the full result of a payment attempt. PublicCheckoutStatus keeps only the order code, the two
 * states, the payment id and the total, for a customer lookup. Modifier groups and their options
 * come in two parallel pairs. The Dto classes carry a Guid Id and, for groups, the owning
 * ProductoId. The Request classes make Id nullable and have no ProductoId.
 */
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;

namespace SelneVik.Contracts;

/// <summary>
/// Resultado de un intento de pago.
/// </summary>
public sealed record CheckoutStatus(
    Guid Id,
    string? PreferenciaId,
    string? PagoId,
    decimal Total,
    decimal FeeMarketplace,
    string Estado,
    string? Error
);

/// <summary>
/// Estado público seguro para que el cliente consulte su pedido sin exponer datos de facturación.
/// </summary>
public sealed record PublicCheckoutStatus(
    string CodigoPedido,
    string EstadoPedido,
    string EstadoPago,
    string? PagoId,
    decimal Total
);

/// <summary>
/// Opciones starts as an empty list, so a group built without options has an empty collection
/// rather than a null one.
/// </summary>
public sealed class ProductoModificadorGrupoDto
{
    public Guid Id { get; set; }
    public Guid ProductoId { get; set; }
    public string Nombre { get; set; } = "";
    public int Minimo { get; set; }
    public int Incluidos { get; set; }
    public int Maximo { get; set; }
    public decimal PrecioAdicional { get; set; }
    public bool Obligatorio { get; set; }
    public bool Activo { get; set; } = true;
    public int Orden { get; set; }
    public List<ProductoModificadorOpcionDto> Opciones { get; set; } = new();
}

public sealed class ProductoModificadorOpcionDto
{
    public Guid Id { get; set; }
    public string Nombre { get; set; } = "";
    public decimal PrecioAdicional { get; set; }
    public Guid? ProductoInventarioId { get; set; }
    /// <summary>
    /// Defaults to 1 when it is not set, both here and in the request counterpart.
    /// </summary>
    public decimal CantidadInventario { get; set; } = 1;
    public bool Activa { get; set; } = true;
    public int Orden { get; set; }
}

public sealed class ProductoModificadorGrupoRequest
{
    /// <summary>
    /// Unlike the Dto's Id, this Id is nullable, so a request may carry a group that has no
    /// identifier yet.
    /// </summary>
    public Guid? Id { get; set; }
    public string Nombre { get; set; } = "";
    public int Minimo { get; set; }
    public int Incluidos { get; set; }
    public int Maximo { get; set; }
    public decimal PrecioAdicional { get; set; }
    public bool Obligatorio { get; set; }
    public bool Activo { get; set; } = true;
    public int Orden { get; set; }
    public List<ProductoModificadorOpcionRequest> Opciones { get; set; } = new();
}

public sealed class ProductoModificadorOpcionRequest
{
    public Guid? Id { get; set; }
    public string Nombre { get; set; } = "";
    public decimal PrecioAdicional { get; set; }
    public Guid? ProductoInventarioId { get; set; }
    public decimal CantidadInventario { get; set; } = 1;
    public bool Activa { get; set; } = true;
    public int Orden { get; set; }
}
