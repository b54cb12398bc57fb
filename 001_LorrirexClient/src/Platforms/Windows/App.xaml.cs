using Microsoft.Maui;
using Microsoft.UI.Dispatching;
using Velopack;

namespace Lorrirex.Client.WinUI;

/// <summary>
/// The WinUI application that starts the MAUI app built by <see cref="MauiProgram"/>.
/// </summary>
public partial class App : MauiWinUIApplication
{
    public App()
    {
        InitializeComponent();
    }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();

    /// <summary>
    /// The entry point (the XAML-generated one is turned off in the csproj): Velopack's install,
    /// update and uninstall hooks run and exit before any window, then WinUI starts the app.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        VelopackApp.Build().Run();

        WinRT.ComWrappersSupport.InitializeComWrappers();
        Microsoft.UI.Xaml.Application.Start(_ =>
        {
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
    }
}
