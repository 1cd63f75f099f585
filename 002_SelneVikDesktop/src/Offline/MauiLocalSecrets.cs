using SelneVik.Offline;

namespace SelneVik.Desktop.Offline;

/// <summary>The offline sign-in secrets, kept in the platform's secure storage.</summary>
public sealed class MauiLocalSecrets : ILocalSecrets
{
    public Task<string?> Get(string key) => SecureStorage.Default.GetAsync(key);

    public Task Set(string key, string value) => SecureStorage.Default.SetAsync(key, value);

    public Task Remove(string key)
    {
        SecureStorage.Default.Remove(key);
        return Task.CompletedTask;
    }
}
