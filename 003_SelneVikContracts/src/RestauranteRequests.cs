using System.ComponentModel.DataAnnotations;

namespace SelneVik.Contracts;

/// <summary>
/// Only Nombre is validated, as required and at most 100 characters. When the JSON omits Capacidad
/// or Orden, System.Text.Json binds the defaults of 2 and 0.
/// </summary>
public sealed record CrearMesaRestauranteRequest(
    [Required, MaxLength(100)] string Nombre,
    int Capacidad = 2,
    int Orden = 0
);

/// <summary>
/// No parameter carries a validation attribute, so binding accepts any Cubiertos number and any
/// TipoAtencion text. When TipoAtencion is omitted it stays "MESA" even if MesaId is null.
/// </summary>
public sealed record CrearComandaRequest(
    Guid SucursalId,
    /// <summary>Mesa donde se atenderá. Null para domicilio/mostrador/order app sin mesa.</summary>
    Guid? MesaId,
    int Cubiertos,
    string? Nota,
    List<ComandaProductoRequest> Productos,
    /// <summary>CatalogoValor.Id con CatalogoTipo.Code = "CANAL_PEDIDO". Null = default MESERO (mesa) / MOSTRADOR (domicilio/mostrador).</summary>
    Guid? CanalPedidoId = null,
    /// <summary>MESA | DOMICILIO | MOSTRADOR | ORDER_APP. Por default = MESA salvo que el caller pase otro.</summary>
    string TipoAtencion = "MESA"
);

/// <summary>
/// The tables to merge are listed by id under one branch. Nothing here limits the number of ids or
/// rejects repeated ones.
/// </summary>
public sealed record UnirMesasRequest(
    Guid SucursalId,
    List<Guid> MesaIds
);

public sealed record TrasladarMesaRequest(
    Guid SucursalId,
    Guid MesaDestinoId
);

public sealed record AgregarComandaRequest(
    /// <summary>
    /// Productos a agregar. Debe traer al menos un <see cref="ComandaProductoRequest"/> cuando el
    /// cliente lo llena explícitamente; null se permite únicamente para POST /comandas-ocupado, que
    /// solo hace refacturación sin agregar ítems.
    /// </summary>
    List<ComandaProductoRequest>? Productos,
    /// <summary>
    /// Clave idempotente generada por el cliente (un GUID por envío del carrito). Permite distinguir
    /// legítimamente el push "automático" (en navegación entre vistas) del submit explícito
    /// "Procesar &amp; cerrar" cuando el contenido pudiera ser idéntico — antes ambos compartían
    /// firma y el segundo caía en duplicado_rapido / consumo_mismo_momento y se perdía. Si no llega,
    /// volvemos al dedup por contenido de 60s.
    /// </summary>
    string? ClaveIdempotencia = null
);

/// <summary>
/// Body de POST /api/restaurante/mesas/{slot}/comandas-ocupado-nuevo-producto.
/// <para>OperacionId: llave de idempotencia generada por el cliente al abrir el modal.
/// Se cachea server-side; un segundo POST con el mismo valor responde 200 con la comanda
/// ya creada, en vez de 409 (evita el falso negativo post-timeout documentado en el caso 8).</para>
/// <para>Nombre + Precio: precio libre capturado en el modal. No se consulta el catálogo;
/// la comanda-producto resultante tiene CatalogoProductoId = NULL, ListaPreciosProductoId = NULL.</para>
/// <para>NumeroComensal: null = de Mesa (mismo criterio que AgregarComandaRequest).</para>
/// <para>PrecioIncluyeIva: si true, descompone IVA del precio capturado (caso 13). Default false
/// preserva el comportamiento histórico: el precio se envía con IVA explícito aparte.</para>
/// </summary>
public sealed record NuevoProductoComandaRequest(
    Guid OperacionId,
    string Nombre,
    decimal Precio,
    int? NumeroComensal,
    bool PrecioIncluyeIva = false
);

/// <summary>
/// Cancels a whole account. Motivo is left null when the screen does not ask for one, as when an
/// empty account is released.
/// </summary>
public sealed record CancelarComandaRequest(Guid SucursalId, string? Motivo = null);

/// <summary>
/// Adds one line at the given price, not the catalogue's, so a line can be split off with the
/// same price, note and service area. A null NumeroComensal leaves it shared.
/// </summary>
public sealed record CrearComandaLineaRequest(
    Guid SucursalId,
    Guid? MesaId,
    Guid ProductoId,
    decimal Cantidad,
    decimal PrecioUnitario,
    string? Nota,
    Guid? AreaServicioId,
    int? NumeroComensal = null);

/// <summary>
/// Adjusts an account. DesagruparProductoCortesia names the product whose courtesy line must stay
/// apart from its other lines.
/// </summary>
public sealed record AjustarComandaRequest(Guid SucursalId, Guid? DesagruparProductoCortesia = null);
