/*
 * Publishes error notices as toast records to whoever subscribes to Raised.
 */
namespace SelneVik.Shared.Services;

public sealed record PosToast(
    string Message,
    string Title = "No se pudo completar la operación");

public sealed class ToastService
{
    public event Action<PosToast>? Raised;

    public void Error(
        string? message,
        string title = "No se pudo completar la operación")
    {
        // Blank or whitespace messages are dropped, and with no subscribers nothing is raised.
        if (!string.IsNullOrWhiteSpace(message))
            Raised?.Invoke(new PosToast(message.Trim(), title));
    }
}
