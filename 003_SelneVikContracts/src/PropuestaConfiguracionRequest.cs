/*
 * Mutable proposal classes whose defaults describe a "Venta" item priced at zero with an empty,
 * non-null formula list.
 */
using System.Collections.Generic;

namespace SelneVik.Contracts;

public sealed class PropuestaConfiguracionDto
{
    public string Categoria { get; set; } = "";
    public string Nombre { get; set; } = "";
    public string Tipo { get; set; } = "Venta";
    public decimal PrecioFinal { get; set; }
    /// <summary>
    /// TieneFormula is set independently of Formula; nothing here keeps the flag in step with the
    /// list's contents.
    /// </summary>
    public bool TieneFormula { get; set; }
    public List<PropuestaIngredienteDto> Formula { get; set; } = new();
}

public sealed class PropuestaIngredienteDto
{
    public string Ingrediente { get; set; } = "";
    /// <summary>
    /// An ingredient left unset defaults to quantity 1 in "PZA" units.
    /// </summary>
    public decimal Cantidad { get; set; } = 1;
    public string Unidad { get; set; } = "PZA";
}
