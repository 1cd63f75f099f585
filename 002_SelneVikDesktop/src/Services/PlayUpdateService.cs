namespace SelneVik.Desktop.Services;

/// <summary>
/// App-store in-app update. Only the Android build carries the store's update library; on every
/// other platform the store has no update for this app, so State stays empty and
/// AndroidUpdateNotice renders nothing.
/// </summary>
public sealed class PlayUpdateService
{
    /// <summary>null, "available", "downloading" or "downloaded".</summary>
    public string? State { get; private set; }
    public int Progress { get; private set; }
    public string? Error { get; private set; }
    public bool Busy { get; private set; }
    public event Action? Changed;

    public Task CheckAsync(bool inmediata)
    {
        State = null;
        Error = null;
        Changed?.Invoke();
        return Task.CompletedTask;
    }

    public Task StartAsync() => CheckAsync(true);

    public Task CompleteAsync() => CheckAsync(false);

    public void Dismiss()
    {
        State = null;
        Changed?.Invoke();
    }
}
