namespace Lorrirex;

/// <summary>
/// External identities are keyed by the issuer and subject pair.
/// </summary>
public interface IExternalIdentityStore
{
    /// <summary>
    /// Null means no local user is linked to this external identity yet.
    /// </summary>
    ValueTask<ExternalIdentityLink?> FindAsync(string issuer, string subject,
        CancellationToken cancellationToken = default);

    /// <summary>Insert or update the (issuer, subject) → userId link.</summary>
    ValueTask SaveAsync(ExternalIdentityLink link, CancellationToken cancellationToken = default);
}
