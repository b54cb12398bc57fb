/*
 * Service settings: a 45-second ring timeout that is on by default, and the system clock.
 */
namespace Lorrirex;

public sealed class CallServiceOptions
{
    public TimeSpan RingTimeout { get; init; } = TimeSpan.FromSeconds(45);

    public bool EnableRingTimeout { get; init; } = true;

    public TimeProvider TimeProvider { get; init; } = TimeProvider.System;
}
