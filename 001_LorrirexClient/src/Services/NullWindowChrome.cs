namespace Lorrirex.Client.Services;

/// <summary>
/// The chrome service for platforms without custom window chrome: <see cref="IsSupported"/> is <c>false</c>
/// and every window action does nothing.
/// </summary>
public sealed class NullWindowChrome : IWindowChrome
{
    /// <summary>
    /// Callers should check this before showing window controls; the methods below accept calls
    /// anyway.
    /// </summary>
    public bool IsSupported { get; } = false;

    public void Minimize()
    {
    }

    public void ToggleMaximize()
    {
    }

    public void Close()
    {
    }

    public void BeginDrag()
    {
    }
}
