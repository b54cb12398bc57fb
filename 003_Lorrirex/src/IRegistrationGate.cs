namespace Lorrirex;

/// <summary>
/// Serializes registration work.
/// </summary>
public interface IRegistrationGate
{
    /// <summary>
    /// Holds the gate until the returned handle is disposed; dispose it in a finally block or a
    /// using statement.
    /// </summary>
    ValueTask<IDisposable> EnterAsync(CancellationToken cancellationToken = default);
    ValueTask<RegistrationStatus> GetStatusAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Whether self-registration is open right now, with the counts the caps are measured against.
/// A null cap means no limit.
/// </summary>
public sealed record RegistrationStatus(
    bool AllowSelfRegistration,
    int Accounts,
    int? MaxAccounts,
    int RegisteredToday,
    int? MaxRegistrationsPerDay)
{
    public bool AccountLimitReached => MaxAccounts is { } max && Accounts >= max;

    public bool DailyLimitReached => MaxRegistrationsPerDay is { } max && RegisteredToday >= max;

    public bool IsOpen => AllowSelfRegistration && !AccountLimitReached && !DailyLimitReached;
}
