// Stand-in for the MAUI platform API (Microsoft.Maui.ApplicationModel) off Windows: no UI thread to
// marshal to, no permission prompt, and a launcher that writes what it would open to standard output.
using Microsoft.Maui.Storage;

namespace Microsoft.Maui.ApplicationModel;

/// <summary>This host has no UI thread: work runs on the caller's thread.</summary>
public static class MainThread
{
    public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask) => funcTask();
}

public enum PermissionStatus
{
    Granted,
}

/// <summary>Runtime permissions. This host asks the user nothing: every permission is granted.</summary>
public static class Permissions
{
    public static Task<PermissionStatus> CheckStatusAsync<TPermission>() => Task.FromResult(PermissionStatus.Granted);

    public static Task<PermissionStatus> RequestAsync<TPermission>() => Task.FromResult(PermissionStatus.Granted);

    /// <summary>The position while the app is in use; whether there is a fix is up to Geolocation.</summary>
    public sealed class LocationWhenInUse
    {
    }
}

/// <summary>A file for the launcher to open, with its title.</summary>
public sealed class OpenFileRequest(string title, ReadOnlyFile file)
{
    public string Title { get; } = title;

    public ReadOnlyFile File { get; } = file;
}

/// <summary>Opens nothing: writes the address or file it would open to standard output.</summary>
public sealed class Launcher
{
    public static Launcher Default { get; } = new();

    public Task<bool> OpenAsync(Uri uri)
    {
        Console.WriteLine($"Launcher: open {uri}");
        return Task.FromResult(true);
    }

    public Task<bool> OpenAsync(OpenFileRequest request)
    {
        Console.WriteLine($"Launcher: open file {request.File.FullPath} ({request.File.ContentType}) \"{request.Title}\"");
        return Task.FromResult(true);
    }
}
