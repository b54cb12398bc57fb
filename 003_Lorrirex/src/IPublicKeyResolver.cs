namespace Lorrirex;

/// <summary>
/// Resolves trusted public keys for sender verification.
/// </summary>
public interface IPublicKeyResolver
{
    /// <summary>
    /// Returns every key trusted for this sender and device; an empty list means no key is known.
    /// </summary>
    ValueTask<IReadOnlyList<string>> ResolvePublicKeysAsync(EndpointAddress sender,
        string deviceId, CancellationToken cancellationToken = default);
}
