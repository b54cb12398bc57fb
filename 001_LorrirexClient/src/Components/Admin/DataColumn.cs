using Microsoft.AspNetCore.Components;

namespace Lorrirex.Client.Components.Admin;

/// <summary>
/// One column of a <c>DataTable</c>: a header and a cell <c>RenderFragment</c> with the row as
/// context, plus an optional <see cref="SortKey"/> and <see cref="Width"/>.
/// </summary>
public sealed record DataColumn<TItem>(
    string Title,
    RenderFragment<TItem> Cell,
    string? SortKey = null,
    string? Width = null);
