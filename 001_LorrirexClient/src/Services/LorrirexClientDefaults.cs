using System.Linq;
using System.Reflection;

namespace Lorrirex.Client.Services;

/// <summary>
/// The default server comes from the assembly metadata key "LorrirexDefaultServerUrl"; a missing,
/// blank or non-absolute value falls back to the fixed URL.
/// </summary>
public static class LorrirexClientDefaults
{
    private const string FallbackServerUrl = "https://messenger.example/";

    private static string ReadConfiguredServerUrl()
    {
        var configured = typeof(LorrirexClientDefaults).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == "LorrirexDefaultServerUrl")
            ?.Value;

        return !string.IsNullOrWhiteSpace(configured) &&
               Uri.TryCreate(configured.Trim(), UriKind.Absolute, out _)
            ? configured.Trim()
            : FallbackServerUrl;
    }

    /// <summary>
    /// Read once on first use of the class; later changes to assembly metadata are not seen.
    /// </summary>
    public static string ServerUrl { get; } = ReadConfiguredServerUrl();
}
