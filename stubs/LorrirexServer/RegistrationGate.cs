// Stand-in for the Lorrirex server: the registration gate the library asks for but does not hold.
namespace Lorrirex.Server;

/// <summary>
/// Serializes registrations for LorrirexAuthService and measures the server settings' caps.
/// RegisterAsync never asks for the status, so the register endpoint checks it first.
/// </summary>
public sealed class RegistrationGate(IServerSettingsStore settings, IUserAdminQuery users) : IRegistrationGate
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async ValueTask<IDisposable> EnterAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        return new Lease(_gate);
    }

    public async ValueTask<RegistrationStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        var current = await settings.GetAsync(cancellationToken);
        var accounts = await users.CountUsersAsync(new UserCountFilter(ExcludeDeleted: true), cancellationToken);
        var today = new DateTimeOffset(DateTime.UtcNow.Date, TimeSpan.Zero);
        var registeredToday = await users.CountUsersAsync(new UserCountFilter(CreatedSince: today, ExcludeDeleted: true), cancellationToken);
        return new RegistrationStatus(current.AllowSelfRegistration, accounts, current.MaxAccounts, registeredToday, current.MaxRegistrationsPerDay);
    }

    private sealed class Lease(SemaphoreSlim gate) : IDisposable
    {
        private SemaphoreSlim? _gate = gate;

        public void Dispose() => Interlocked.Exchange(ref _gate, null)?.Release();
    }
}
