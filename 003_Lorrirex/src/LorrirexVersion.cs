using System.Reflection;

namespace Lorrirex;

public static class LorrirexVersion
{
    private static readonly string RawInformationalVersion;

    public static string Product { get; }
    public static string Build { get; }

    public const int Protocol = 1;

    /// <summary>Sync behaviour version. Bumped when the snapshot / delta /
    /// conflict-resolution semantics change. Compared against the client's
    /// <see cref="Lorrirex.Sync.SyncProtocol">SyncProtocol.</see> Independent of
    /// <see cref="Protocol"/> (which gates auth/discovery).</summary>
    public const int SyncProtocol = 2;

    private static string StripBuildMetadata(string raw)
    {
        var plus = raw.IndexOf('+');
        // Only the '+' metadata is removed. A pre-release suffix such as "-rc1" stays in Product.
        return plus < 0 ? raw : raw[..plus];
    }

    public static bool IsClientSupported(string? clientVersion, string? minimumVersion)
    {
        // Defensive: any missing/unparseable input is treated as compatible.
        if (string.IsNullOrWhiteSpace(minimumVersion) || !TryParse(minimumVersion, out var minimum))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(clientVersion) || !TryParse(clientVersion, out var client))
        {
            return true;
        }

        return client >= minimum;
    }

    public static bool TryParse(string? value, out Version version)
    {
        version = new Version(0, 0, 0);
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var trimmed = value.Trim();
        if (trimmed.Length > 0 && (trimmed[0] == 'v' || trimmed[0] == 'V'))
        {
            trimmed = trimmed[1..];
        }

        // Drop pre-release / build-metadata suffixes before the strict Version
        // parse, which doesn't accept '-' or '+'.
        var dash = trimmed.IndexOfAny(['-', '+']);
        if (dash >= 0)
        {
            trimmed = trimmed[..dash];
        }

        // Version.TryParse rejects a lone major number, so "2" becomes "2.0".
        if (!trimmed.Contains('.'))
        {
            trimmed += ".0";
        }

        if (!Version.TryParse(trimmed, out var parsed))
        {
            return false;
        }

        // Normalize negative components (Version allows -1 to mean "unset", but
        // for compatibility comparison we treat them as 0).
        version = new Version(
            parsed.Major,
            parsed.Minor < 0 ? 0 : parsed.Minor,
            parsed.Build < 0 ? 0 : parsed.Build);
        return true;
    }

    static LorrirexVersion()
    {
        var informational = typeof(LorrirexVersion).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // Falls back to "0.0.0" when the attribute is absent or empty, so Product and Build are
        // never null.
        RawInformationalVersion = string.IsNullOrEmpty(informational) ? "0.0.0" : informational!;

        Product = StripBuildMetadata(RawInformationalVersion);
        Build = RawInformationalVersion;
    }
}

/// <summary>Response shape for the version handshake endpoint.</summary>
public sealed record LorrirexVersionResponse(
    string ServerVersion,
    string ServerBuild,
    int ProtocolVersion,
    string MinimumClientVersion,
    string LatestClientVersion,
    int SyncVersion = 0);
