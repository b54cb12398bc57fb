using System.Runtime.CompilerServices;
using Bunit;

namespace Lorrirex.Tests.Client;

internal static class ComponentWaits
{
    /// <summary>A component's render (after a socket notice, a search, a fetched image) may come late on a busy machine.</summary>
    [ModuleInitializer]
    internal static void AllowForABusyMachine() => BunitContext.DefaultWaitTimeout = TimeSpan.FromSeconds(15);
}
