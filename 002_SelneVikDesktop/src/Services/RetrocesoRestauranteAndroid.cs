namespace SelneVik.Desktop.Services;

/// <summary>
/// Android back button. The open page's Handler answers first; when it does not consume the press,
/// the layout's Alternativo gets it. MainPage lets the platform act when neither does.
/// </summary>
public sealed class RetrocesoRestauranteAndroid
{
    public Func<bool>? Handler { get; set; }
    public Func<bool>? Alternativo { get; set; }

    public bool Procesar() => Handler?.Invoke() == true || Alternativo?.Invoke() == true;
}
