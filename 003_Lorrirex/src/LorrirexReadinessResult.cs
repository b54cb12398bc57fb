/*
 * Pairs a health flag with a reason; Ok leaves Reason null, while Fail supplies one.
 */
namespace Lorrirex;

public readonly record struct LorrirexReadinessResult(bool Healthy, string Reason)
{
    public static LorrirexReadinessResult Fail(string reason) => new(false, reason);

    public static LorrirexReadinessResult Ok { get; } = new(true, null);
}
