using Lorrirex.Client.Platforms.Windows;
using Lorrirex.Client.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.LifecycleEvents;

namespace Lorrirex.Client;

public static class MauiProgram
{
	public static MauiApp CreateMauiApp()
	{
		// Allow <video autoplay> (e.g. the waiting-room background loop) to play
		// unmuted without a user click. Must be set before WebView2 initialises.
		Environment.SetEnvironmentVariable(
			"WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS",
			"--autoplay-policy=no-user-gesture-required");

		var builder = MauiApp.CreateBuilder();
		builder
			.UseMauiApp<App>()
			.ConfigureFonts(fonts =>
			{
				fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
			});

		// Borderless window + tray icon, applied when the native window
		// is created via the MAUI lifecycle builder.
		builder.ConfigureLifecycleEvents(events =>
		{
			events.AddWindows(windows =>
			{
				windows.OnWindowCreated(window =>
				{
					WindowsWindowChrome.ApplyFrameless(window);
					WindowsTrayIcon.Attach(window);
				});
			});
		});

		// IWindowChrome — registered singleton so Blazor pages can call it
		// without touching the Microsoft WinUI SDK directly.
		builder.Services.AddSingleton<IWindowChrome, WindowsWindowChrome>();

		builder.Services.AddMauiBlazorWebView();
		builder.Services.AddSingleton(new LorrirexServerApiOptions
		{
			BaseAddress = CreateDefaultServerAddress()
		});
		builder.Services.AddSingleton(_ =>
		{
			return new HttpClient(new RequestTimeoutHandler(new HttpClientHandler()))
			{
				Timeout = Timeout.InfiniteTimeSpan
			};
		});
		builder.Services.AddSingleton(serviceProvider => new LorrirexApiClient(serviceProvider.GetRequiredService<HttpClient>())
		{
			BaseAddress = serviceProvider.GetRequiredService<LorrirexServerApiOptions>().BaseAddress
		});
		builder.Services.AddSingleton<ISessionStorage, SecureSessionStorage>();
		// BLE radio: null implementation until the Android/iOS platform ports
		// land. Windows v1 uses the web Web Bluetooth API path, so a native
		// radio impl is unused here — but the DI registration must exist for
		// compile-time wiring.
		builder.Services.AddSingleton<IBleMeshRadio, NullBleMeshRadio>();
		builder.Services.AddSingleton<ISsoBrowserAuthenticator, LoopbackSsoBrowserAuthenticator>();
		builder.Services.AddSingleton<LorrirexChatService>();
		builder.Services.AddSingleton<AdminApi>();
		builder.Services.AddScoped<CallInterop>();
		builder.Services.AddSingleton<NotificationSettings>();
		builder.Services.AddSingleton<INotificationService, WindowsNotificationService>();
		builder.Services.AddSingleton<NotificationCoordinator>();
		// Server version probe: compares the server's version with this binary.
		builder.Services.AddSingleton<ServerVersionProbe>();

		builder.Services.AddSingleton<IUpdateService, VelopackUpdateService>();

#if DEBUG
		builder.Logging.AddDebug();
#endif

		return builder.Build();
	}

	private static Uri CreateDefaultServerAddress()
	{
		var configuredUrl = Environment.GetEnvironmentVariable("LORRIREX_SERVER_URL");

		if (Uri.TryCreate(configuredUrl, UriKind.Absolute, out var configuredAddress))
		{
			return configuredAddress;
		}

		return new Uri(LorrirexClientDefaults.ServerUrl);
	}
}
