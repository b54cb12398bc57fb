// Stand-in for the Lorrirex server: the library's stores and services, all in memory, and what the
// endpoints share (bootstrap assembly, lookups, change announcements).
using System.Collections.Concurrent;

namespace Lorrirex.Server;

public sealed class ServerState
{
    /// <summary>How the server's message records say they arrived: through the socket.</summary>
    public const string SourceTransport = "websocket";
    private const int MaxConversations = 500;
    private const int MaxContacts = 1000;
    private const int RecentMessagesPerConversation = 50;
    private readonly ConcurrentDictionary<string, string> _uploaderByFileId = new(StringComparer.Ordinal);

    public ServerState(LorrirexHostOptions options, ILoggerFactory loggerFactory)
    {
        Options = options;
        Registration = new RegistrationGate(Settings, Users);
        Auth = new LorrirexAuthService(
            Users, new InMemoryCredentialStore(), new InMemoryTokenStore(), options, loggerFactory.CreateLogger<LorrirexAuthService>(),
            Sessions, new LoginThrottle(), Audit, new InMemoryExternalIdentityStore(), Registration);
        Files = new DiskFileStore(options, loggerFactory.CreateLogger<DiskFileStore>());
    }

    public LorrirexHostOptions Options { get; }
    public InMemoryUserStore Users { get; } = new();
    public InMemoryAuthSessionStore Sessions { get; } = new();
    public InMemoryAuditLog Audit { get; } = new();
    public InMemoryServerSettingsStore Settings { get; } = new();
    public RegistrationGate Registration { get; }
    public LorrirexAuthService Auth { get; }
    public InMemoryConversationStore Conversations { get; } = new();
    public IConversationPolicy Policy { get; } = DefaultConversationPolicy.Instance;
    /// <summary>The default constructor: the store assigns sequences and revisions, as a server must.</summary>
    public InMemoryMessageStore Messages { get; } = new();
    public InMemoryContactStore Contacts { get; } = new();
    public DiskFileStore Files { get; }
    public ClientHub Hub { get; } = new();

    public bool IsAdminUserName(string? userName) =>
        !string.IsNullOrWhiteSpace(userName)
        && Options.AdminUserNames.Any(name => string.Equals(name?.Trim(), userName.Trim(), StringComparison.OrdinalIgnoreCase));

    public static LorrirexMessageRecord ToRecord(StoredMessage message) =>
        new(message.Sequence, message.Envelope, message.Status, SourceTransport, message.StoredAt, message.Revision, message.PreviousRevision);

    public async ValueTask<LorrirexUser> FindUserByNameAsync(string? userName, CancellationToken cancellationToken) =>
        (string.IsNullOrWhiteSpace(userName) ? null : await Users.GetUserByUserNameAsync(userName.Trim(), cancellationToken))
        ?? throw LorrirexConversationException.NotFound($"No user is called '{userName}'.");

    public async ValueTask<LorrirexUser> GetUserAsync(string userId, CancellationToken cancellationToken) =>
        await Users.GetUserAsync(userId, cancellationToken) ?? throw LorrirexConversationException.NotFound("User not found.");

    /// <summary>A conversation the user may read; one they are not in is reported as not found.</summary>
    public async ValueTask<Conversation> ReadableConversationAsync(string conversationId, LorrirexUser user, CancellationToken cancellationToken)
    {
        var conversation = await Conversations.GetAsync(conversationId, cancellationToken);
        if (conversation is null || !await Policy.CanReadAsync(conversation, user.Address, cancellationToken))
        {
            throw LorrirexConversationException.NotFound("Conversation not found.");
        }

        return conversation;
    }

    public void RecordUpload(string fileId, string userId) => _uploaderByFileId[fileId] = userId;

    /// <summary>The uploader may read a file, and so may a member of a conversation whose messages refer to it.</summary>
    public async ValueTask<bool> MayReadFileAsync(string fileId, LorrirexUser user, CancellationToken cancellationToken)
    {
        if (_uploaderByFileId.TryGetValue(fileId, out var uploader) && uploader == user.Id)
        {
            return true;
        }

        foreach (var conversationId in await Conversations.ListIdsForParticipantAsync(user.Address, cancellationToken))
        {
            if (await Messages.ReferencesFileAsync(conversationId, fileId, cancellationToken))
            {
                return true;
            }
        }

        return false;
    }

    public async ValueTask<LorrirexContactEntry?> ContactEntryAsync(string userId, string contactUserId, CancellationToken cancellationToken) =>
        await Contacts.GetAsync(userId, contactUserId, cancellationToken) is { } row
        && await Users.GetUserAsync(contactUserId, cancellationToken) is { } contact
            ? new LorrirexContactEntry(contact, row.State, row.Since)
            : null;

    public async ValueTask<IReadOnlyList<LorrirexContactEntry>> ContactEntriesAsync(string userId, CancellationToken cancellationToken)
    {
        var entries = new List<LorrirexContactEntry>();
        foreach (var row in await Contacts.ListAsync(userId, MaxContacts, cancellationToken))
        {
            if (await Users.GetUserAsync(row.ContactUserId, cancellationToken) is { } contact)
            {
                entries.Add(new LorrirexContactEntry(contact, row.State, row.Since));
            }
        }

        return entries;
    }

    /// <summary>
    /// Tells both users of a changed contact pair how it now stands for them (the first user's
    /// <paramref name="actingDeviceId"/> excepted); a removed side hears nothing. Returns the first
    /// user's entry, or null once it is removed.
    /// </summary>
    public async ValueTask<LorrirexContactEntry?> AnnounceContactAsync(string userId, string otherUserId, string actingDeviceId, CancellationToken cancellationToken)
    {
        if (await ContactEntryAsync(otherUserId, userId, cancellationToken) is { } theirs)
        {
            await Hub.SendAsync([otherUserId], LorrirexSocketFrame.ForContact(new ContactChangeNotice(userId, theirs, DateTimeOffset.UtcNow)), null, cancellationToken);
        }

        var mine = await ContactEntryAsync(userId, otherUserId, cancellationToken);
        if (mine is not null)
        {
            await Hub.SendAsync([userId], LorrirexSocketFrame.ForContact(new ContactChangeNotice(otherUserId, mine, DateTimeOffset.UtcNow)), actingDeviceId, cancellationToken);
        }

        return mine;
    }

    /// <summary>Tells the conversation's active members, and the user it concerns, what changed (the acting device excepted).</summary>
    public ValueTask AnnounceConversationAsync(string changeType, Conversation conversation, string affectedUserId, string actingDeviceId, CancellationToken cancellationToken) =>
        Hub.SendAsync(
            ActiveUserIds(conversation).Append(affectedUserId).Distinct(StringComparer.Ordinal).ToArray(),
            LorrirexSocketFrame.ForConversation(new ConversationChangeNotice(changeType, conversation, affectedUserId, DateTimeOffset.UtcNow)),
            actingDeviceId,
            cancellationToken);

    public static IEnumerable<string> ActiveUserIds(Conversation conversation) =>
        conversation.Participants
            .Where(participant => participant.Status == ConversationParticipantStatus.Active && participant.Endpoint.Kind == EndpointKind.User)
            .Select(participant => participant.Endpoint.Id);

    public async ValueTask<LorrirexBootstrapResponse> BootstrapAsync(AuthenticatedPrincipal principal, CancellationToken cancellationToken)
    {
        var me = await GetUserAsync(principal.User.Id, cancellationToken);
        var conversations = await Conversations.ListForParticipantAsync(me.Address, MaxConversations, cancellationToken);
        var contacts = await ContactEntriesAsync(me.Id, cancellationToken);
        var userIds = conversations.SelectMany(ActiveUserIds).Concat(contacts.Select(contact => contact.User.Id)).Prepend(me.Id).Distinct(StringComparer.Ordinal);
        var users = new List<LorrirexUser>();
        var devices = new List<LorrirexDevice>();
        foreach (var userId in userIds)
        {
            if (await Users.GetUserAsync(userId, cancellationToken) is { } user)
            {
                users.Add(user);
                devices.AddRange(await Users.GetDevicesForUserAsync(userId, cancellationToken));
            }
        }

        var messages = new List<LorrirexMessageRecord>();
        var unreadCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var conversation in conversations)
        {
            // The newest messages of each conversation, oldest first.
            var recent = await Messages.ListForConversationAsync(conversation.Id, 0, long.MaxValue, RecentMessagesPerConversation, cancellationToken);
            messages.AddRange(recent.Select(ToRecord));
            var lastRead = conversation.FindParticipant(me.Address)?.LastReadSequence ?? 0;
            unreadCounts[conversation.Id] = await Messages.CountForConversationAsync(conversation.Id, lastRead, me.Id, cancellationToken);
        }

        var settings = await Settings.GetAsync(cancellationToken);
        var isAdmin = Auth.IsAdmin(principal with { User = me });
        var now = DateTimeOffset.UtcNow;
        return new LorrirexBootstrapResponse(
            me, principal.Device, null, users, conversations, messages, unreadCounts,
            users.Select(user => user.Id).Where(Hub.IsOnline).ToArray(), now)
        {
            Devices = devices,
            ReadStates = conversations.ToDictionary(
                conversation => conversation.Id,
                conversation => (IReadOnlyDictionary<string, long>)conversation.Participants
                    .Where(participant => participant.LastReadSequence is not null)
                    .ToDictionary(participant => participant.Endpoint.Id, participant => participant.LastReadSequence!.Value, StringComparer.Ordinal),
                StringComparer.Ordinal),
            IceServers = LorrirexIceServers.Build(Options, me.Id, now),
            ConversationRevisions = await Messages.GetLatestRevisionsAsync(conversations.Select(conversation => conversation.Id).ToArray(), cancellationToken),
            LastSeenAt = users.Where(user => user.LastSeenAt is not null).ToDictionary(user => user.Id, user => user.LastSeenAt!.Value, StringComparer.Ordinal),
            IsAdmin = isAdmin,
            Capabilities = new LorrirexClientCapabilities(
                CanCreateChannels: isAdmin || settings.ChannelCreation == CreationPolicy.Everyone,
                CanCreateGroups: isAdmin || settings.GroupCreation == CreationPolicy.Everyone),
            DiscoveryMode = Options.DiscoveryMode,
            Contacts = contacts,
            SequenceBySourceEvent = new Dictionary<string, long>(StringComparer.Ordinal)
            {
                [LorrirexClient.SubscriptionKey] = await Messages.GetLatestSequenceAsync(cancellationToken)
            }
        };
    }
}
