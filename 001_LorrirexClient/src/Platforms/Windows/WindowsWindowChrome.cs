using Lorrirex.Client.Services;
using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using WinRT.Interop;

namespace Lorrirex.Client.Platforms.Windows;

/// <summary>
/// Custom window chrome on Windows: the native window loses its title bar, and the client's own
/// title-bar buttons minimise, maximise, close and drag it through <see cref="IWindowChrome"/>.
/// </summary>
public sealed class WindowsWindowChrome : IWindowChrome
{
    private const uint WmSysCommand = 0x0112;
    private const uint WmNcLButtonDown = 0x00A1;
    private const nint ScClose = 0xF060;
    private const nint HtCaption = 2;

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint hWnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint hWnd, uint msg, nint wParam, nint lParam);

    /// <summary>The app's native window, once MAUI has created it; null before.</summary>
    public static Microsoft.UI.Xaml.Window? NativeWindow { get; private set; }

    public bool IsSupported => true;

    /// <summary>
    /// Removes the system title bar and keeps the resizable border; the client draws its own title bar.
    /// </summary>
    public static void ApplyFrameless(Microsoft.UI.Xaml.Window window)
    {
        NativeWindow = window;
        if (window.AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.SetBorderAndTitleBar(true, false);
        }
    }

    public void Minimize() => OnWindow(window => (window.AppWindow.Presenter as OverlappedPresenter)?.Minimize());

    public void ToggleMaximize() => OnWindow(window =>
    {
        if (window.AppWindow.Presenter is OverlappedPresenter presenter)
        {
            if (presenter.State == OverlappedPresenterState.Maximized)
            {
                presenter.Restore();
            }
            else
            {
                presenter.Maximize();
            }
        }
    });

    /// <summary>
    /// Closes the way the system close button does, so close-to-tray (<see cref="WindowsTrayIcon"/>) applies.
    /// </summary>
    public void Close() => OnWindow(window => PostMessage(WindowNative.GetWindowHandle(window), WmSysCommand, ScClose, 0));

    /// <summary>Starts the system's window move, as a press on a title bar would.</summary>
    public void BeginDrag() => OnWindow(window =>
    {
        ReleaseCapture();
        SendMessage(WindowNative.GetWindowHandle(window), WmNcLButtonDown, HtCaption, 0);
    });

    private static void OnWindow(Action<Microsoft.UI.Xaml.Window> action)
    {
        var window = NativeWindow;
        // Window calls must run on the window's UI thread.
        window?.DispatcherQueue.TryEnqueue(() => action(window));
    }
}
