using System.Diagnostics;

namespace Lorrirex.Client.Services;

/// <summary>Start-up diagnostics: each note goes to the trace listeners with the time since the process started.</summary>
public static class StartupTrace
{
    public static void Note(string message) =>
        Trace.WriteLine($"[lorrirex +{(DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds:0} ms] {message}");
}
