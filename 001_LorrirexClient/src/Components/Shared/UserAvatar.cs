using Lorrirex.Client.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lorrirex.Client.Components.Shared;

/// <summary>Circle avatar: the user's uploaded image when there is one, otherwise a letter
/// on a color derived from the user key.</summary>
public class UserAvatar : ComponentBase, IDisposable
{
    [Inject] private LorrirexChatService Chat { get; set; } = null!;
    [Parameter] public string? UserId { get; set; }
    [Parameter] public string? Name { get; set; }
    /// <summary>Overrides the avatar looked up for <see cref="UserId"/>.</summary>
    [Parameter] public string? Avatar { get; set; }
    [Parameter] public int Size { get; set; } = 34;

    /// <summary>
    /// An explicit Avatar wins. When both it and the lookup are null, the letter fallback renders.
    /// </summary>
    private string? ResolvedAvatar => Avatar ?? Chat.GetUserAvatar(UserId);

    private string ResolvedName => Name ?? UserId ?? "?";
    /// <summary>
    /// The color keys on UserId first, so it stays the same when the display name changes.
    /// </summary>
    private string ColorKey => UserId ?? Name ?? "?";
    /// <summary>
    /// 42% of Size, at least 10: Size 34 gives 14, 30 gives 13, and 20 gives 10.
    /// </summary>
    private int FontSize => Math.Max(10, (int)Math.Round(Size * 0.42));

    /// <summary>
    /// An image fetched after this avatar rendered (GetUserAvatar starts the fetch) shows when the
    /// service reports the change: the parent's parameters alone do not change.
    /// </summary>
    protected override void OnInitialized() => Chat.StateChanged += OnChatStateChanged;

    private void OnChatStateChanged() => _ = InvokeAsync(StateHasChanged);

    public void Dispose() => Chat.StateChanged -= OnChatStateChanged;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var avatar = ResolvedAvatar;
        if (avatar != null)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "lorrirex-avatar has-img");
            builder.AddAttribute(2, "style", "width:" + Size + "px;height:" + Size + "px");
            builder.OpenElement(3, "img");
            // The avatar string is used as base64 JPEG data inside a data URI.
            builder.AddAttribute(4, "src", "data:image/jpeg;base64," + avatar);
            builder.AddAttribute(5, "alt", ResolvedName);
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "lorrirex-avatar");
        builder.AddAttribute(8, "style", "width:" + Size + "px;height:" + Size + "px;font-size:" + FontSize + "px;background:" + AvatarHelper.Color(ColorKey));
        builder.AddContent(9, AvatarHelper.Initial(ResolvedName));
        builder.CloseElement();
    }
}
