namespace SelneVik.Shared.Components;

/// <summary>
/// Paleta por comensal: un color para cada comensal, para que cada uno
/// identifique lo suyo a simple vista.
/// Se deriva de la posicion en la lista (sin persistir nada), sobre el campo
/// <c>persona</c>. Tonos suaves (fondo) con texto de contraste.
/// </summary>
internal static class ColoresComensal
{
  private const string EstiloNeutro = "--guest-bg:#eef2f4;--guest-ink:#435c68";

  private static readonly (string Bg, string Ink)[] Paleta =
  [
    ("#e4f4e4", "#236335"),
    ("#e2eeff", "#1e5590"),
    ("#fff3d6", "#805009"),
    ("#eee7fb", "#634293"),
  ];

  /// <summary>
  /// Estilo inline (custom properties CSS) para el comensal numerado
  /// <paramref name="persona"/> (1-based). 0/null/negativo -> neutro.
  /// </summary>
  public static string Estilo(int? persona = null)
  {
    // Matches null, zero and negatives alike, so Value below is only read when positive.
    if (persona is not > 0)
      return EstiloNeutro;
    // Guest 1 takes index 0; with four entries, guest 5 wraps back to guest 1's colors.
    var (bg, ink) = Paleta[(persona.Value - 1) % Paleta.Length];
    return $"--guest-bg:{bg};--guest-ink:{ink}";
  }
}
