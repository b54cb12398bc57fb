/*
 * Defines the exceptions raised when the Lorrirex server rejects a token or asks the user to
 * confirm identity, and the records that carry the bootstrap payload, client capability flags, ICE
 * server entries and a presence query.
 */
using System.Net.Http.Json;

namespace Lorrirex;

/// <summary>
/// The exception message is fixed and user-facing; any text the server sent is kept apart in
/// ServerMessage, which stays null when none is given.
/// </summary>
public sealed class LorrirexUnauthorizedException(string? serverMessage = null) : HttpRequestException("The Lorrirex server rejected the access token. Sign in again.")
{
    public string? ServerMessage { get; } = serverMessage;
}

public sealed class LorrirexReauthRequiredException(string method)
    : HttpRequestException("Confirm it is you to continue.")
{
    /// <summary>
    /// Public constant so callers can compare a server error code against it.
    /// </summary>
    public const string ErrorCode = "reauth-required";
    public string Method { get; } = method;
}

/// <summary>
/// Positional members must always be supplied; the init-only members below fall back to empty lists
/// or empty ordinal dictionaries when an initializer leaves them out.
/// </summary>
public sealed record LorrirexBootstrapResponse(
    LorrirexUser CurrentUser,
    LorrirexDevice CurrentDevice,
    string? ActiveConversationId,
    IReadOnlyList<LorrirexUser> Users,
    IReadOnlyList<Conversation> Conversations,
    IReadOnlyList<LorrirexMessageRecord> Messages,
    IReadOnlyDictionary<string, int> UnreadCounts,
    IReadOnlyList<string> OnlineUserIds,
    DateTimeOffset ServerTime)
{
    public IReadOnlyList<LorrirexDevice> Devices { get; init; } = [];
    /// <summary>
    /// Only the outer dictionary gets the ordinal comparer; inner dictionaries keep whatever
    /// comparer they were built with.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, long>> ReadStates { get; init; } =
        new Dictionary<string, IReadOnlyDictionary<string, long>>(StringComparer.Ordinal);
    public IReadOnlyList<LorrirexIceServer> IceServers { get; init; } = [];
    public IReadOnlyDictionary<string, long> ConversationRevisions { get; init; } =
        new Dictionary<string, long>(StringComparer.Ordinal);
    public IReadOnlyDictionary<string, DateTimeOffset> LastSeenAt { get; init; } =
        new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
    public bool IsAdmin { get; init; }
    public LorrirexClientCapabilities Capabilities { get; init; } = LorrirexClientCapabilities.Default;
    /// <summary>
    /// Left unset, this holds the enum's zero value.
    /// </summary>
    public LorrirexDiscoveryMode DiscoveryMode { get; init; }
    public IReadOnlyList<LorrirexContactEntry> Contacts { get; init; } = [];
    /// <summary>
    /// The server's sequence high-water mark at bootstrap time, keyed by event source
    /// (<c>LorrirexClient.SubscriptionKey</c> for messages); the socket replays after it.
    /// </summary>
    public IReadOnlyDictionary<string, long> SequenceBySourceEvent { get; init; } =
        new Dictionary<string, long>(StringComparer.Ordinal);
}

public sealed record LorrirexClientCapabilities(
    bool CanCreateChannels = true, bool CanCreateGroups = true)
{
    /// <summary>
    /// One shared instance with both flags true, because new() takes the parameter defaults.
    /// </summary>
    public static LorrirexClientCapabilities Default { get; } = new();
}

/// <summary>
/// Username and Credential default to null, so an entry can be built from URLs alone.
/// </summary>
public sealed record LorrirexIceServer(
    IReadOnlyList<string> Urls,
    string? Username = null,
    string? Credential = null);

public sealed record LorrirexPresenceQuery(IReadOnlyList<string> UserIds);
