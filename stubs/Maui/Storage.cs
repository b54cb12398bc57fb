// Stand-in for the MAUI platform API (Microsoft.Maui.Storage) off Windows: app folders under
// LORRIREX_DATA_DIR, and preferences and "secure" storage kept as plain JSON files there.
using System.Text.Json;

namespace Microsoft.Maui.Storage;

/// <summary>The app's data and cache folders: "data" and "cache" under LORRIREX_DATA_DIR.</summary>
public static class FileSystem
{
    public static string AppDataDirectory => Folder("data");

    public static string CacheDirectory => Folder("cache");

    private static string Folder(string name)
    {
        var root = Environment.GetEnvironmentVariable("LORRIREX_DATA_DIR");
        if (string.IsNullOrWhiteSpace(root))
        {
            root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorrirex");
        }

        return Directory.CreateDirectory(Path.Combine(root, name)).FullName;
    }
}

/// <summary>A file that the launcher opens.</summary>
public sealed class ReadOnlyFile(string fullPath, string contentType)
{
    public string FullPath { get; } = fullPath;

    public string ContentType { get; } = contentType;
}

/// <summary>Typed preferences, stored as JSON in preferences.json in the app data folder.</summary>
public sealed class Preferences
{
    private readonly KeyValueFile _file = new("preferences.json");

    public static Preferences Default { get; } = new();

    public T Get<T>(string key, T defaultValue)
    {
        var json = _file.Get(key);
        return json is null ? defaultValue : JsonSerializer.Deserialize<T>(json)!;
    }

    public void Set<T>(string key, T value) => _file.Set(key, JsonSerializer.Serialize(value));

    public void Remove(string key) => _file.Remove(key);
}

/// <summary>Secret strings. Not encrypted here: kept in secure-storage.json in the app data folder.</summary>
public sealed class SecureStorage
{
    private readonly KeyValueFile _file = new("secure-storage.json");

    public static SecureStorage Default { get; } = new();

    public Task<string?> GetAsync(string key) => Task.FromResult(_file.Get(key));

    public Task SetAsync(string key, string value)
    {
        _file.Set(key, value);
        return Task.CompletedTask;
    }

    public bool Remove(string key) => _file.Remove(key);
}

/// <summary>String values by key in one JSON file, read on each call and rewritten on each change.</summary>
internal sealed class KeyValueFile(string fileName)
{
    private readonly object _gate = new();

    public string? Get(string key)
    {
        lock (_gate)
        {
            return Read().GetValueOrDefault(key);
        }
    }

    public void Set(string key, string value)
    {
        lock (_gate)
        {
            var values = Read();
            values[key] = value;
            Write(values);
        }
    }

    public bool Remove(string key)
    {
        lock (_gate)
        {
            var values = Read();
            if (!values.Remove(key))
            {
                return false;
            }

            Write(values);
            return true;
        }
    }

    private string FilePath => Path.Combine(FileSystem.AppDataDirectory, fileName);

    private Dictionary<string, string> Read() =>
        File.Exists(FilePath)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? []
            : [];

    private void Write(Dictionary<string, string> values) => File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
}
