/*
 * Sends /settings to the admin settings section, replacing the history entry instead of adding
 * one.
 */
using Microsoft.AspNetCore.Components;

namespace Lorrirex.Client.Components.Pages;

[Route("/settings")]
public class Settings : ComponentBase
{
    [Inject] NavigationManager Nav { get; set; } = default!;

    protected override void OnInitialized()
        => Nav.NavigateTo("/admin/settings", replace: true);
}
