namespace SelneVik.Contracts;

/// <summary>
/// Convierte lo que se vende en un producto a lo que se le descuenta a su insumo:
/// 1 kg = 1000 g, 1 L = 1000 ml.
///
/// Parejas de unidades (<see cref="Origen"/>-&gt;<see cref="Destino"/>) con su
/// <see cref="Factor"/>, no un catalogo cerrado.
/// </summary>
public sealed class ConversionUnidad
{
    /// <summary>Opcional: si trae un producto, esa pareja aplica SOLO a ese
    /// producto y no a todos los que compartan el mismo par de unidades.</summary>
    public Guid? ProductoId { get; set; }

    /// <summary>
    /// Each new instance gets a fresh Id, but Iniciales sets fixed ones so the seed pairs keep the
    /// same Id on every run.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>Unidad de presentación: "Kg", "L", "Lt".</summary>
    public string Origen { get; set; } = "";

    /// <summary>Unidad a la que se convierte.</summary>
    public string Destino { get; set; } = "";

    /// <summary>
    /// How many Destino units one Origen unit equals: with KG to G at 1000, selling 2.5 KG deducts
    /// 2500 G.
    /// </summary>
    public decimal Factor { get; set; } = 1m;

    public bool Activa { get; set; } = true;

    /// <summary>Las parejas de unidad iniciales del catalogo.
    /// Cada ID es fijo (no Guid.NewGuid() en cada corrida).
    /// </summary>
    public static List<ConversionUnidad> Iniciales() => new()
    {
        new() { Id = Guid.Parse("ac100000-0000-0000-0000-000000000001"), Origen = "KG", Destino = "G",  Factor = 1000m },
        new() { Id = Guid.Parse("ac100000-0000-0000-0000-000000000002"), Origen = "L",  Destino = "ML", Factor = 1000m },
        new() { Id = Guid.Parse("ac100000-0000-0000-0000-000000000003"), Origen = "LT", Destino = "ML", Factor = 1000m },
        new() { Id = Guid.Parse("ac100000-0000-0000-0000-000000000004"), Origen = "L",  Destino = "LT", Factor = 1m }
    };
}
