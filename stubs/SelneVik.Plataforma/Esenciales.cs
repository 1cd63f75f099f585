// Stand-ins for the MAUI Essentials that the app uses and that throw on plain net10.0 (app data
// folder, connectivity, app version, launcher, secure storage, preferences); Instalar hands them to
// Essentials through its internal hooks.
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace SelneVik.Plataforma;

public static class Esenciales
{
    /// <summary>What Connectivity reports; a run or a test sets None to play a machine without network.</summary>
    public static NetworkAccess Red { get => conectividad.NetworkAccess; set => conectividad.Cambiar(value); }
    static readonly Conectividad conectividad = new();

    public static void Instalar(string datos)
    {
        Directory.CreateDirectory(datos);
        Enganchar(typeof(FileSystem), "SetCurrent", new SistemaArchivos(datos));
        Enganchar(typeof(Connectivity), "SetCurrent", conectividad);
        Enganchar(typeof(AppInfo), "SetCurrent", new InfoApp());
        Enganchar(typeof(Launcher), "SetDefault", new Lanzador());
        Enganchar(typeof(SecureStorage), "SetDefault", new Almacen(Path.Combine(datos, "secure-storage.json")));
        Enganchar(typeof(Preferences), "SetDefault", new Almacen(Path.Combine(datos, "preferences.json")));
    }

    static void Enganchar(Type tipo, string metodo, object implementacion) =>
        tipo.GetMethod(metodo, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [implementacion]);

    sealed class SistemaArchivos(string datos) : IFileSystem
    {
        public string AppDataDirectory => datos;
        public string CacheDirectory => Directory.CreateDirectory(Path.Combine(datos, "cache")).FullName;
        public Task<Stream> OpenAppPackageFileAsync(string filename) =>
            Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
        public Task<bool> AppPackageFileExistsAsync(string filename) =>
            Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
    }

    sealed class Conectividad : IConnectivity
    {
        public NetworkAccess NetworkAccess { get; private set; } = NetworkAccess.Internet;
        public IEnumerable<ConnectionProfile> ConnectionProfiles =>
            NetworkAccess == NetworkAccess.None ? [] : [ConnectionProfile.Ethernet];
        public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged;
        public void Cambiar(NetworkAccess red)
        {
            NetworkAccess = red;
            ConnectivityChanged?.Invoke(this, new(red, ConnectionProfiles));
        }
    }

    sealed class InfoApp : IAppInfo
    {
        static readonly AssemblyName Ensamblado = typeof(SelneVik.Desktop.MauiProgram).Assembly.GetName();
        public string PackageName => Ensamblado.Name!;
        public string Name => "SELNEVIK";
        public string VersionString => Version.ToString(3);
        public Version Version => Ensamblado.Version!;
        public string BuildString => Version.Revision.ToString();
        public void ShowSettingsUI() { }
        /// <summary>
        /// Fixed to light in this stub, while MAUI reports the theme the system currently requests.
        /// </summary>
        public AppTheme RequestedTheme => AppTheme.Light;
        public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    }

    /// <summary>No desktop to hand a link to: the address is written to the console.</summary>
    sealed class Lanzador : ILauncher
    {
        /// <summary>
        /// Always true in this stub, whatever the scheme, while the MAUI Launcher reports whether
        /// the platform has something that can open the address.
        /// </summary>
        public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
        public Task<bool> OpenAsync(Uri uri) { Console.WriteLine($"Abrir: {uri}"); return Task.FromResult(true); }
        public Task<bool> OpenAsync(OpenFileRequest request) { Console.WriteLine($"Abrir: {request.File?.FullPath}"); return Task.FromResult(true); }
        public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
    }

    /// <summary>Preferences and secure storage: a key-value JSON file in the app data folder.</summary>
    sealed class Almacen(string archivo) : IPreferences, ISecureStorage
    {
        readonly object candado = new();
        Dictionary<string, string> Leer() => File.Exists(archivo)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(archivo))! : [];
        void Cambiar(Action<Dictionary<string, string>> cambio)
        {
            lock (candado) { var valores = Leer(); cambio(valores); File.WriteAllText(archivo, JsonSerializer.Serialize(valores)); }
        }
        static string Clave(string key, string? sharedName) => sharedName is null ? key : sharedName + "/" + key;

        public bool ContainsKey(string key, string? sharedName = null) { lock (candado) return Leer().ContainsKey(Clave(key, sharedName)); }
        public void Remove(string key, string? sharedName = null) => Cambiar(x => x.Remove(Clave(key, sharedName)));
        /// <summary>
        /// The shared name is ignored here, so every key in the file is cleared, while MAUI clears
        /// only the keys of that shared container.
        /// </summary>
        public void Clear(string? sharedName = null) => Cambiar(x => x.Clear());
        public void Set<T>(string key, T value, string? sharedName = null) =>
            Cambiar(x => x[Clave(key, sharedName)] = JsonSerializer.Serialize(value));
        public T Get<T>(string key, T defaultValue, string? sharedName = null)
        {
            lock (candado) return Leer().TryGetValue(Clave(key, sharedName), out var v) ? JsonSerializer.Deserialize<T>(v)! : defaultValue;
        }

        /// <summary>
        /// Secure storage values sit as plain text in a JSON file like the preferences, while MAUI
        /// keeps them in the platform's protected store.
        /// </summary>
        public Task<string?> GetAsync(string key) { lock (candado) return Task.FromResult(Leer().GetValueOrDefault(key)); }
        public Task SetAsync(string key, string value) { Cambiar(x => x[key] = value); return Task.CompletedTask; }
        public bool Remove(string key) { var habia = false; Cambiar(x => habia = x.Remove(key)); return habia; }
        public void RemoveAll() => Cambiar(x => x.Clear());
    }
}
