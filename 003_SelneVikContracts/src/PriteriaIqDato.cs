/*
 * Holds one labelled text pair, both parts defaulting to empty strings.
 */
namespace SelneVik.Contracts;

public sealed class PriteriaIqDato
{
    public string Etiqueta { get; set; } = "";
    public string Valor { get; set; } = "";
}
