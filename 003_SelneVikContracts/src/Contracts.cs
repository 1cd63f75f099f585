namespace SelneVik.Contracts;

// ═══════════════ Productos — Búsqueda por código de barras (sugerencia desde catálogo Global) ════════════

/// <summary>
/// Resultado de la resolución de un código de barras desde el catálogo Global de SelneVik.
/// Se usa en el CRUD de Productos: el operador escanea/ingresa un código y el sistema propone
/// nombre, marca, presentación e imagen, sin bloquear la captura manual si el code no se
/// resuelve.
/// </summary>
public sealed record ProductoCodigoBarrasSugerencia(
    string CodigoBarras,
    string Nombre,
    string Marca,
    string Presentacion,
    string ImagenUrl,
    string Fuente,
    bool Encontrado);
/// <summary>
/// Promoción comercial. Su condición y su beneficio se modelan con polimorfismo:
/// <c>Tipo</c> define CUÁNDO aplica (p. ej. <c>VOLUMEN</c> = llevas X o más unidades de
/// un producto) y <c>Modalidad</c> define QUÉ ofrece (p. ej. <c>PORCENTAJE</c> de
/// descuento, <c>MONTO</c> fijo o un <c>PRECIO_ESPECIAL</c>). Agregar un tipo o una
/// modalidad nueva es un registro en el coordinador/motor del cliente —sin tocar el
/// contrato ni el comportamiento de los existentes (OCP).
/// </summary>
public sealed class PromocionDto
{
    public Guid Id { get; set; }
    public string Nombre { get; set; } = "";
    /// <summary>VOLUMEN (de momento; a futuro TEMPORADA, HORARIO, COMBO, CATEGORIA…).</summary>
    public string Tipo { get; set; } = "VOLUMEN";
    /// <summary>PORCENTAJE (de momento; a futuro MONTO, PRECIO_ESPECIAL, REGALO…).</summary>
    public string Modalidad { get; set; } = "PORCENTAJE";
    /// <summary>
    /// These defaults read the local clock each time an instance is constructed, so a new promotion
    /// starts today; values set after construction replace them.
    /// </summary>
    public DateOnly Desde { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    /// <summary>
    /// AddMonths clamps to the last day of the month: created on 31 January, Hasta defaults to 28
    /// or 29 February.
    /// </summary>
    public DateOnly Hasta { get; set; } = DateOnly.FromDateTime(DateTime.Today.AddMonths(1));
    /// <summary>
    /// Días de la semana en que aplica, en bitmask:
    /// lun=1, mar=2, mié=4, jue=8, vie=16, sáb=32, dom=64.
    /// 127 = todos los días.
    /// </summary>
    public int DiasSemanaMask { get; set; } = 127;
    /// <summary>Inicio del rango horario diario; <see cref="HoraInicio"/> == <see cref="HoraFin"/> = sin restricción horaria.</summary>
    public TimeOnly HoraInicio { get; set; } = TimeOnly.MinValue;
    /// <summary>
    /// HoraInicio defaults to 00:00, so this default differs from it. A new promotion therefore has
    /// a daily window of 00:00–23:59 rather than the "no time restriction" case described above.
    /// </summary>
    public TimeOnly HoraFin { get; set; } = new(23, 59);
    /// <summary>
    /// With the defaults above, a new instance is active at once, on every day of the week (mask
    /// 127), and in all branches because SucursalId stays null.
    /// </summary>
    public bool Activa { get; set; } = true;
    /// <summary>Sólo aplica en el Punto de Venta de esta sucursal; null = todas (el valor por defecto — la promoción es de toda la empresa).</summary>
    public Guid? SucursalId { get; set; }
    /// <summary>De (1) a (10): si varias promociones coinciden en una misma venta, gana la de mayor número (un empate conserva la importancia de la más antigua).</summary>
    public int Prioridad { get; set; }
    /// <summary>Condición "llevas X o más" — aplica a CUALQUIERA de los productos de
    /// la lista (cantidad combinada o por producto, según lo implemente el motor).</summary>
    public List<PromocionProductoDto> Productos { get; set; } = [];
    /// <summary>Valor de la modalidad: % ó $, según <c>Modalidad</c>.</summary>
    public decimal Valor { get; set; }
    public decimal? CantidadMaxima { get; set; }
}

/// <summary>
/// One product in a promotion's condition. When sending, only ProductoId and Cantidad matter, since
/// the server fills Producto.
/// </summary>
public sealed class PromocionProductoDto
{
    public Guid ProductoId { get; set; }
    /// <summary>Sólo lectura al enviar: el servidor lo rellena desde el catálogo.</summary>
    public string Producto { get; set; } = "";
    /// <summary>
    /// This is the X of "llevas X o más"; a newly added product requires one unit or more.
    /// </summary>
    public decimal Cantidad { get; set; } = 1;
}

/// <summary>
/// Lo mínimo de una sucursal para que GESTIONAR una promoción pueda dirigirla
/// a una en concreto — alcance a nivel sucursal (decisión del 2026-07-05):
/// una promoción vale en toda la empresa ó en UNA\u00A0sucursal (la que el
/// operador está viendo); ni rangos ni combinaciones.
/// </summary>
public sealed record SucursalPromocionDto(Guid Id, string Nombre);
// ═══════════════ Promociones — Motor comercial (catálogo, anuncios y cálculo en venta) ════════════

/// <summary>
/// Producto + cantidad de una promoción con el <c>ProductoId</c> ya resuelto contra
/// <c>dbo.ProductosSucursal</c>. El motor de cálculo de descuentos en la venta trabaja
/// SOLO con ids, nunca con el código de barras "humano": el resolver
/// (<c>ResolucionPromocionesTerminal</c>, del juego next-gen) es el ÚNICO que conoce
/// esa equivalencia código→Id.
/// </summary>
public sealed record LineaCalculoPromo(Guid ProductoId, decimal Cantidad, decimal Precio, decimal TasaIva = 0);

/// <summary>
/// Resultado de evaluar las promociones vigentes contra una venta: el descuento TOTAL en
/// pesos sobre la venta (ya prorrateado por línea) + un nombre legible del bundle para el
/// ticket ("El más económico", "Mayoreo"…) — la caja registra el ajuste negativo bajo este
/// nombre en la misma venta del Punto de Venta (mismo flow de venta-workflow de siempre
/// — NO se crea una venta interna paralela, regla 2026-07-05).
/// </summary>
public sealed record DescuentoPromocion(decimal Descuento, string Nombre);
