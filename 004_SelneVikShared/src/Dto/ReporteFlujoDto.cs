namespace SelneVik.Shared.Dto;

public sealed record ReporteFlujoDto(
    DateOnly Desde, DateOnly Hasta,
    List<DiaFlujoDto> Dias, List<RubroFlujoDto> Medios, List<RubroFlujoDto> Rubros,
    decimal Merma, decimal PorCobrar)
{
    /// <summary>
    /// Totals are summed from the day rows, so an empty Dias list gives zero for all three.
    /// </summary>
    public decimal Ingresos => Dias.Sum(d => d.Ingresos);
    public decimal Egresos => Dias.Sum(d => d.Egresos);
    public decimal FlujoNeto => Ingresos - Egresos;
}

/// <summary>One day of the cash-flow report.</summary>
public sealed record DiaFlujoDto(DateOnly Fecha, decimal Ingresos, decimal Egresos);

/// <summary>A payment method or expense heading with its amount.</summary>
public sealed record RubroFlujoDto(string Nombre, decimal Importe);
