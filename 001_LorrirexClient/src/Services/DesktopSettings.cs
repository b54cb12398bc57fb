using Microsoft.Maui.Storage;

namespace Lorrirex.Client.Services;

/// <summary>
/// Per-machine client preferences that are not identity state: they describe the
/// app window on this device.
/// Backed by <see cref="Preferences"/>.
/// </summary>
public static class DesktopSettings
{
    private const string CloseToTrayKey = "lorrirex.desktop.closeToTray";

    /// <summary>
    /// True (the default) keeps the app running in the system tray when its window
    /// is closed; false makes closing the window quit the app.
    /// </summary>
    public static bool CloseToTray
    {
        get
        {
            try
            {
                return Preferences.Default.Get(CloseToTrayKey, true);
            }
            catch (Exception)
            {
                // Preferences can be unavailable; the default is the safe fallback.
                return true;
            }
        }
        // Changed fires even if saving failed, so screens refresh and re-read the stored value.
        set
        {
            try
            {
                Preferences.Default.Set(CloseToTrayKey, value);
            }
            catch (Exception)
            {
            }

            Changed?.Invoke();
        }
    }

    /// <summary>Raised when a value changes, so the host settings screens refresh.</summary>
    public static event Action? Changed;
}
