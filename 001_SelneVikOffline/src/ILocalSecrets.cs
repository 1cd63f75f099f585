namespace SelneVik.Offline;

/// <summary>
/// Secret storage of the device, where LocalAccess keeps the offline credentials by key. The app
/// hands in the platform's implementation.
/// </summary>
public interface ILocalSecrets
{
    /// <summary>Returns null when nothing is stored under the key.</summary>
    Task<string?> Get(string key);
    Task Set(string key, string value);
    Task Remove(string key);
}
