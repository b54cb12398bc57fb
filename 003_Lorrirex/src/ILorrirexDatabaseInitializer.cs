using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Lorrirex;

/// <summary>
/// Ensures the server's database schema exists at startup, asynchronously.
/// </summary>
public interface ILorrirexDatabaseInitializer
{
    /// <summary>
    /// Creates the schema the other services read and write, so it must finish before they run.
    /// </summary>
    ValueTask EnsureCreatedAsync(CancellationToken cancellationToken = default);
}
