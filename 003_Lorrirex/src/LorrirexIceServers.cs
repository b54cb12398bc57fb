/*
 * Builds the ICE server list for one user. Statically configured servers are copied first. A TURN
 * entry with time-limited credentials is appended only when TURN settings are complete. The
 * credentials derive from the supplied time, so callers must rebuild the list to refresh them.
 */
namespace Lorrirex;

public static class LorrirexIceServers
{
    public static IReadOnlyList<LorrirexIceServer> Build(LorrirexHostOptions options, string userId, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);

        var servers = new List<LorrirexIceServer>();

        foreach (var configured in options.IceServers)
        {
            servers.Add(new LorrirexIceServer(configured.Urls, configured.Username, configured.Credential));
        }

        // With no TURN settings, or incomplete ones, the result holds only the static servers.
        if (options.Turn is { } turn)
        {
            var turnServer = TurnCredentialFactory.Create(turn, userId, now);
            if (turnServer is not null)
            {
                servers.Add(turnServer);
            }
        }

        return servers;
    }
}

internal static class TurnCredentialFactory
{
    public static LorrirexIceServer? Create(TurnRestOptions turn, string userId, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(turn);
        if (turn.Uris is null || turn.Uris.Length == 0 || string.IsNullOrEmpty(turn.StaticAuthSecret))
        {
            return null;
        }

        // A non-positive TTL falls back to 60 minutes. For example, now at Unix time 1700000000
        // and userId "u1" give username "1700003600:u1".
        var ttlMinutes = turn.CredentialTtlMinutes > 0 ? turn.CredentialTtlMinutes : 60;
        var username = $"{now.AddMinutes(ttlMinutes).ToUnixTimeSeconds()}:{userId}";
        // The credential is the Base64 HMAC-SHA1 of the username keyed by the shared secret.
        using var hmac = new System.Security.Cryptography.HMACSHA1(System.Text.Encoding.UTF8.GetBytes(turn.StaticAuthSecret));
        var hash = hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(username));
        var credential = Convert.ToBase64String(hash);

        return new LorrirexIceServer(turn.Uris, username, credential);
    }
}
