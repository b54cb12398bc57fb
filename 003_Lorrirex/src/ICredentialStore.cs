/*
 * Declares saving credential records and fetching one by user id, nullable when absent.
 */
namespace Lorrirex;

public interface ICredentialStore
{
    ValueTask SaveAsync(LorrirexCredentialRecord record, CancellationToken cancellationToken = default);
    ValueTask<LorrirexCredentialRecord?> GetAsync(string userId, CancellationToken cancellationToken = default);
}
