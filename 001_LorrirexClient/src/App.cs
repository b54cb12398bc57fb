using Lorrirex.Client.Components;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace Lorrirex.Client;

/// <summary>
/// The MAUI application: one window whose page hosts the client's <see cref="Routes"/> in a
/// BlazorWebView on wwwroot/index.html. Built only in the Windows target.
/// </summary>
public sealed class App : Application
{
    protected override Window CreateWindow(IActivationState? activationState)
    {
        var webView = new BlazorWebView { HostPage = "wwwroot/index.html" };
        webView.RootComponents.Add(new RootComponent { Selector = "#app", ComponentType = typeof(Routes) });

        return new Window(new ContentPage { Content = webView }) { Title = "Lorrirex" };
    }
}
