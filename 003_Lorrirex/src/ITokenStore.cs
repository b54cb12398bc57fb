/*
 * Declares saving, fetching and deleting token records, keyed by a Base64 string of the token
 * hash.
 */
namespace Lorrirex;

public interface ITokenStore
{
    ValueTask SaveAsync(LorrirexTokenRecord record, CancellationToken cancellationToken = default);
    ValueTask<LorrirexTokenRecord?> GetAsync(string tokenHashBase64, CancellationToken cancellationToken = default);
    ValueTask DeleteAsync(string tokenHashBase64, CancellationToken cancellationToken = default);
}
