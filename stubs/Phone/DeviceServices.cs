// Stand-in for the phone's device services that Essentials can't give on plain net10.0:
// Preferences and SecureStorage kept in one JSON file (so a restart keeps the session, as on a
// phone), and AppInfo. Essentials lets only the platform set these, so they are set by reflection.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;

namespace Phone;

public sealed class DeviceStorage : IPreferences, ISecureStorage
{
    private readonly string _path;
    private readonly object _lock = new();
    private readonly Stored _data;

    public DeviceStorage(string path)
    {
        _path = path;
        _data = File.Exists(path)
            ? JsonSerializer.Deserialize<Stored>(File.ReadAllText(path)) ?? new Stored()
            : new Stored();
    }

    public static void Install(string storagePath, Assembly appAssembly)
    {
        var storage = new DeviceStorage(storagePath);
        SetInternal(typeof(Preferences), "SetDefault", storage);
        SetInternal(typeof(SecureStorage), "SetDefault", storage);
        SetInternal(typeof(AppInfo), "SetCurrent", new PhoneAppInfo(appAssembly.GetName()));
    }

    private static void SetInternal(Type type, string method, object implementation) =>
        type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [implementation]);

    // ---- Preferences ----------------------------------------------------

    public bool ContainsKey(string key, string? sharedName = null)
    {
        lock (_lock) return _data.Preferences.ContainsKey(Key(key, sharedName));
    }

    public void Remove(string key, string? sharedName = null) => Change(d => d.Preferences.Remove(Key(key, sharedName)));

    /// <summary>
    /// Ignores sharedName and empties every preference, unlike Essentials, whose Clear(sharedName)
    /// clears only that shared container.
    /// </summary>
    public void Clear(string? sharedName = null) => Change(d => d.Preferences.Clear());

    public void Set<T>(string key, T value, string? sharedName = null) =>
        Change(d => d.Preferences[Key(key, sharedName)] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "");

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        lock (_lock)
        {
            return _data.Preferences.TryGetValue(Key(key, sharedName), out var text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
        }
    }

    private static string Key(string key, string? sharedName) =>
        string.IsNullOrEmpty(sharedName) ? key : sharedName + "/" + key;

    // ---- SecureStorage --------------------------------------------------

    public Task<string?> GetAsync(string key)
    {
        lock (_lock) return Task.FromResult(_data.Secure.GetValueOrDefault(key));
    }

    public Task SetAsync(string key, string value)
    {
        Change(d => d.Secure[key] = value);
        return Task.CompletedTask;
    }

    bool ISecureStorage.Remove(string key)
    {
        bool removed = false;
        Change(d => removed = d.Secure.Remove(key));
        return removed;
    }

    public void RemoveAll() => Change(d => d.Secure.Clear());

    private void Change(Action<Stored> change)
    {
        lock (_lock)
        {
            change(_data);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.WriteAllText(_path, JsonSerializer.Serialize(_data));
        }
    }

    private sealed class Stored
    {
        public Dictionary<string, string> Preferences { get; set; } = new();
        /// <summary>
        /// SecureStorage values go into the JSON file as plain text, unlike Essentials, which
        /// encrypts them with the platform's secure store.
        /// </summary>
        public Dictionary<string, string> Secure { get; set; } = new();
    }

    private sealed class PhoneAppInfo(AssemblyName app) : IAppInfo
    {
        public string PackageName => app.Name ?? "";
        public string Name => app.Name ?? "";
        public Version Version => app.Version ?? new Version(1, 0);
        public string VersionString => Version.ToString(3);
        public string BuildString => Version.Revision.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// Theme and layout direction are fixed here, whereas Essentials reads them from the
        /// device, and ShowSettingsUI throws instead of opening the app's settings page.
        /// </summary>
        public AppTheme RequestedTheme => AppTheme.Light;
        public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.RightToLeft;
        public void ShowSettingsUI() => throw new FeatureNotSupportedException();
    }
}
