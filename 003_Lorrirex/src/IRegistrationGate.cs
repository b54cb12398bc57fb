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
