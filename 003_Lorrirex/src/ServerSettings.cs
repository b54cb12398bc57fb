namespace Lorrirex;

/// <summary>
/// Global server policy enforced before a user store mutation is applied.
/// </summary>
public sealed record LorrirexGlobalSettings
{
    /// <summary>Gets the channel-creation policy. Defaults to <see cref="CreationPolicy.Everyone" />.</summary>
    public CreationPolicy ChannelCreation { get; init; } = CreationPolicy.Everyone;

    /// <summary>Gets the group-creation policy. Defaults to <see cref="CreationPolicy.Everyone" />.</summary>
    public CreationPolicy GroupCreation { get; init; } = CreationPolicy.Everyone;

    /// <summary>Gets a value indicating whether unauthenticated public account registration is enabled. This defaults to enabled.</summary>
    public bool AllowSelfRegistration { get; init; } = true;

    /// <summary>Gets an optional total account quota. A value of zero allows no registrations.</summary>
    public int? MaxAccounts { get; init; }

    /// <summary>Gets an optional quota for successful public registrations in the current UTC day. A value of zero allows no registrations.</summary>
    public int? MaxRegistrationsPerDay { get; init; }

    /// <summary>Gets the built-in default settings.</summary>
    public static LorrirexGlobalSettings Default { get; } = new();
}

/// <summary>
/// Backing store for runtime-overridable server settings.
/// </summary>
public interface IServerSettingsStore
{
    /// <summary>Gets the complete active server settings object.</summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    ValueTask<LorrirexGlobalSettings> GetAsync(CancellationToken cancellationToken = default);

    /// <summary>Replaces the complete active server settings object.</summary>
    /// <param name="settings">The complete settings to make active.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    ValueTask SaveAsync(LorrirexGlobalSettings settings, CancellationToken cancellationToken = default);
}

/// <summary>
/// Provides an in-process implementation of <see cref="IServerSettingsStore" />.
/// </summary>
public sealed class InMemoryServerSettingsStore : IServerSettingsStore
{
    /// <summary>
    /// A saved object replaces the whole reference, so readers see either the old settings or the
    /// new ones, never a mix. The reference is swapped without a lock.
    /// </summary>
    private LorrirexGlobalSettings _settings = LorrirexGlobalSettings.Default;

    /// <summary>Gets the current settings object.</summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    public ValueTask<LorrirexGlobalSettings> GetAsync(CancellationToken cancellationToken = default) =>
        ValueTask.FromResult(_settings);

    /// <summary>Stores the supplied settings object as one complete replacement.</summary>
    /// <param name="settings">The complete settings to store.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    public ValueTask SaveAsync(LorrirexGlobalSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The record is stored as given, so a later call to GetAsync returns this same instance.
        _settings = settings;
        return ValueTask.CompletedTask;
    }
}
