namespace Lorrirex.Client.Services;

/// <summary>
/// One process-wide fact: whether the window is in the foreground and being attended.
/// Listeners are told through Changed whenever the reported state flips.
///
/// IsActive defaults to true until something reports otherwise.
/// </summary>
public static class AppActivity
{
	private static int _active = 1;

	public static bool IsActive => Volatile.Read(ref _active) == 1;

	public static event Action<bool>? Changed;

	public static void Report(bool active)
	{
		int value = active ? 1 : 0;
		// Exchange returns the previous value, so only a real flip raises Changed, and concurrent
		// reports of the same state raise it once.
		if (Interlocked.Exchange(ref _active, value) != value)
		{
			Changed?.Invoke(active);
		}
	}
}
