namespace Lorrirex;

public interface IServerSettingsStore
{
    /// <summary>
    /// Returns the single global settings object.
    /// </summary>
    ValueTask<LorrirexGlobalSettings> GetAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Replaces the whole settings object.
    /// </summary>
    ValueTask SaveAsync(LorrirexGlobalSettings settings, CancellationToken cancellationToken = default);
}
