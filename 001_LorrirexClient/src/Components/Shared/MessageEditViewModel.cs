namespace Lorrirex.Client.Components.Shared;

/// <summary>
/// What an edit request carries: the message whose text should be replaced, and with what.
/// </summary>
public sealed record MessageEditViewModel(string MessageId, string NewText);
