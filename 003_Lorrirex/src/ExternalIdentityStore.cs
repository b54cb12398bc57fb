using System.Collections.Concurrent;

namespace Lorrirex;

/// <summary>A suite-local link from one trusted OIDC issuer and subject to one existing Lorrirex user.</summary>
/// <param name="Issuer">The exact ID-token issuer.</param>
/// <param name="Subject">The subject stable within the issuer.</param>
/// <param name="UserId">The Lorrirex user id.</param>
/// <param name="CreatedAt">When this link was created.</param>
public sealed record ExternalIdentityLink(string Issuer, string Subject, string UserId, DateTimeOffset CreatedAt);

/// <summary>Persists external identity links.</summary>
public interface IExternalIdentityStore
{
    /// <summary>Finds a link by exact issuer and subject.</summary>
    /// <param name="issuer">The exact issuer.</param>
    /// <param name="subject">The issuer-local subject.</param>
    /// <param name="cancellationToken">The caller cancellation token.</param>
    ValueTask<ExternalIdentityLink?> FindAsync(string issuer, string subject, CancellationToken cancellationToken = default);

    /// <summary>Creates or replaces the exact issuer-subject link.</summary>
    /// <param name="link">The link to store.</param>
    /// <param name="cancellationToken">The caller cancellation token.</param>
    ValueTask SaveAsync(ExternalIdentityLink link, CancellationToken cancellationToken = default);
}

/// <summary>Provides an in-process external identity store for tests and ephemeral suites.</summary>
public sealed class InMemoryExternalIdentityStore : IExternalIdentityStore
{
    /// <summary>
    /// The tuple key is (issuer, subject). Both parts are compared with case-sensitive ordinal
    /// string equality, so issuers differing only in case are kept as separate links.
    /// </summary>
    private readonly ConcurrentDictionary<(string, string), ExternalIdentityLink> _links = new();

    /// <inheritdoc />
    public ValueTask<ExternalIdentityLink?> FindAsync(string issuer, string subject, CancellationToken cancellationToken = default)
    {
        // A missing link is returned as null rather than thrown as an error.
        _links.TryGetValue((issuer, subject), out var link);
        return ValueTask.FromResult(link);
    }

    /// <inheritdoc />
    public ValueTask SaveAsync(ExternalIdentityLink link, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(link);
        // Saving with an existing issuer and subject replaces the old link, which may point to a
        // different user; last write wins.
        _links[(link.Issuer, link.Subject)] = link;
        return ValueTask.CompletedTask;
    }
}
