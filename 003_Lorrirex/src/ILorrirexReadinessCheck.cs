/*
 * Contract for one named readiness probe that reports its result asynchronously.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Lorrirex;

public interface ILorrirexReadinessCheck
{
    string Name { get; }

    ValueTask<LorrirexReadinessResult> CheckAsync(CancellationToken cancellationToken = default);
}
