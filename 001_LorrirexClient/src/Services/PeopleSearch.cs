namespace Lorrirex.Client.Services;

/// <summary>
/// The people behind the pickers (new conversation, invite). On a server that lists everyone it
/// searches the directory as the user types, a page at a time; otherwise it filters the accepted
/// contacts.
/// </summary>
public sealed class PeopleSearch : IDisposable
{
    private static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(250);

    private readonly LorrirexChatService _chat;
    private readonly Func<Task> _changed;
    private CancellationTokenSource _pending = new();
    private string _query = string.Empty;
    private string? _cursor;
    private IReadOnlyList<LorrirexUser> _directoryResults = [];

    public PeopleSearch(LorrirexChatService chat, Func<Task> changed)
    {
        _chat = chat ?? throw new ArgumentNullException(nameof(chat));
        _changed = changed ?? throw new ArgumentNullException(nameof(changed));
    }

    /// <summary>The directory's matches, or the matching accepted contacts as they are at each redraw.</summary>
    public IReadOnlyList<LorrirexUser> Results => _chat.ListsEveryone
        ? _directoryResults
        : [.. _chat.Contacts.Where(contact => contact.State == LorrirexContactState.Accepted && Matches(contact.User, _query)).Select(contact => contact.User)];

    /// <summary>The directory has another page for the query.</summary>
    public bool HasMore => _cursor is not null;

    public bool IsLoading { get; private set; }

    /// <summary>Starts over with an empty query.</summary>
    public void Reset() => SetQuery(string.Empty, debounce: false);

    public void SetQuery(string query) => SetQuery(query, debounce: true);

    public async Task LoadMoreAsync()
    {
        if (_cursor is { } cursor && !IsLoading)
        {
            await LoadAsync(_query, cursor, _pending.Token).ConfigureAwait(false);
        }
    }

    private void SetQuery(string query, bool debounce)
    {
        _query = (query ?? string.Empty).Trim();
        _cursor = null;
        var cancellation = new CancellationTokenSource();
        Interlocked.Exchange(ref _pending, cancellation).Cancel();
        IsLoading = false;
        if (!_chat.ListsEveryone)
        {
            _ = _changed();
            return;
        }

        _directoryResults = [];
        _ = SearchAsync(_query, debounce, cancellation.Token);
    }

    private async Task SearchAsync(string query, bool debounce, CancellationToken cancellationToken)
    {
        try
        {
            if (debounce)
            {
                await Task.Delay(Debounce, cancellationToken).ConfigureAwait(false);
            }

            await LoadAsync(query, null, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A newer query replaced this one.
        }
    }

    private async Task LoadAsync(string query, string? cursor, CancellationToken cancellationToken)
    {
        IsLoading = true;
        await _changed().ConfigureAwait(false);
        var page = await _chat.GetDirectoryPageAsync(query, cursor, cancellationToken).ConfigureAwait(false);
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        IsLoading = false;
        if (page is not null)
        {
            _directoryResults = [.. _directoryResults, .. page.Users.Where(user => _directoryResults.All(known => known.Id != user.Id))];
            _cursor = page.NextCursor;
        }

        await _changed().ConfigureAwait(false);
    }

    private static bool Matches(LorrirexUser user, string query) =>
        query.Length == 0
        || user.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase)
        || user.UserName?.Contains(query, StringComparison.OrdinalIgnoreCase) == true;

    public void Dispose() => _pending.Cancel();
}
