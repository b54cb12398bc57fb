/*
 * Unit-checks small server-side helpers that work on plain values. These cover message reactions
 * stored in a header, pinned message ids in conversation metadata, the Prometheus text exporter,
 * ICE server lists with time-limited TURN credentials, and loose version parsing for client
 * gating. The reaction and pin helpers return a new dictionary when something changes and null
 * when the request changes nothing, which lets callers skip a save.
 */
using System.Diagnostics.Metrics;

namespace Lorrirex.Tests.Library;

public sealed class ServerHelpersTests
{
    [Fact]
    public void ReactionsToggleOncePerUserAndEmoji()
    {
        // An unrelated header that must survive every reaction update.
        var headers = new Dictionary<string, string> { ["other"] = "kept" };

        var liked = MessageReactions.Apply(headers, "👍", "alice", remove: false)!;
        var both = MessageReactions.Apply(liked, "👍", "bob", remove: false)!;

        // Adding a reaction the user already made returns null; each user counts once per emoji,
        // listed in the order added.
        Assert.Null(MessageReactions.Apply(both, "👍", "alice", remove: false));
        Assert.Equal(["alice", "bob"], MessageReactions.Parse(both)["👍"]);
        Assert.Equal("kept", both["other"]);
        // When the last user is removed, the reactions header is dropped entirely, and removing
        // again changes nothing.
        var removed = MessageReactions.Apply(MessageReactions.Apply(both, "👍", "alice", remove: true)!, "👍", "bob", remove: true)!;
        Assert.False(removed.ContainsKey(LorrirexHeaders.Reactions));
        Assert.Null(MessageReactions.Apply(removed, "👍", "bob", remove: true));
        // An emoji containing a space is rejected, and an unparseable header reads as no reactions
        // rather than throwing.
        Assert.Throws<ArgumentException>(() => MessageReactions.Apply(headers, "a b", "alice", remove: false));
        Assert.Empty(MessageReactions.Parse(new Dictionary<string, string> { [LorrirexHeaders.Reactions] = "{not json" }));
    }

    [Fact]
    public void PinsAreAddedOnceRemovedAndCapped()
    {
        var conversation = new Conversation { Id = "c1", Kind = ConversationKind.Group, Title = "Team" };

        // With returns the whole new metadata dictionary, which is assigned back onto a copy of
        // the record.
        var pinned = conversation with { Metadata = ConversationPins.With(conversation, "m1", pinned: true)! };

        Assert.True(ConversationPins.IsPinned(pinned, "m1"));
        Assert.Null(ConversationPins.With(pinned, "m1", pinned: true));
        // Unpinning the only pin removes the metadata key rather than leaving an empty list.
        Assert.False(ConversationPins.With(pinned, "m1", pinned: false)!.ContainsKey(ConversationPins.MetadataKey));
        // Fills the pin list with exactly MaxPins ids, m0 onward, so one more pin exceeds the cap.
        var full = conversation with
        {
            Metadata = new Dictionary<string, string>
            {
                [ConversationPins.MetadataKey] = System.Text.Json.JsonSerializer.Serialize(Enumerable.Range(0, ConversationPins.MaxPins).Select(i => "m" + i)),
            },
        };
        Assert.Throws<LorrirexConversationException>(() => ConversationPins.With(full, "one-more", pinned: true));
    }

    [Fact]
    public void ExporterRendersCountersGaugesAndSummaries()
    {
        // A meter with a test-specific name, passed to the exporter so it listens to these
        // instruments by name.
        using var meter = new Meter("Lorrirex.Tests.Render");
        using var exporter = new PrometheusMetricsExporter(meter.Name);
        var requests = meter.CreateCounter<long>("http.requests");
        var connections = meter.CreateUpDownCounter<int>("open_sockets");
        var latency = meter.CreateHistogram<double>("latency_ms");
        meter.CreateObservableCounter("uploads_total", () => 7L);

        // The two Adds give the same labels in opposite order. The rendered series sorts labels by
        // name and merges them into one total, 2 + 1 = 3. The dot in http.requests becomes an
        // underscore.
        requests.Add(2, new("route", "/a"), new("method", "GET"));
        requests.Add(1, new("method", "GET"), new("route", "/a"));
        // An up-down counter renders as a gauge: 3 - 1 = 2.
        connections.Add(3);
        connections.Add(-1);
        // A histogram renders as a summary with count 2 and sum 10 + 5.5 = 15.5.
        latency.Record(10);
        latency.Record(5.5);

        // The first scrape's text is thrown away and the assertions read the second, so these
        // totals must hold across repeated renders.
        exporter.Render();
        var lines = exporter.Render().Split('\n');

        Assert.Contains("# TYPE http_requests counter", lines);
        Assert.Contains("http_requests{method=\"GET\",route=\"/a\"} 3", lines);
        Assert.Contains("# TYPE open_sockets gauge", lines);
        Assert.Contains("open_sockets 2", lines);
        Assert.Contains("# TYPE latency_ms summary", lines);
        Assert.Contains("latency_ms_count 2", lines);
        Assert.Contains("latency_ms_sum 15.5", lines);
        // An observable counter reports its total, so a second scrape shows it once.
        Assert.Contains("uploads_total 7", lines);
    }

    [Fact]
    public void IceServersAddTurnRestCredentialsAfterTheStaticServers()
    {
        // One static STUN server without credentials, plus TURN settings that make the builder add
        // a credentialed TURN entry after it.
        var options = new LorrirexHostOptions
        {
            IceServers = [new LorrirexIceServerOptions { Urls = ["stun:127.0.0.1:3478"] }],
            Turn = new TurnRestOptions { Uris = ["turn:127.0.0.1:3478"], StaticAuthSecret = "turn-secret" },
        };
        var now = DateTimeOffset.FromUnixTimeSeconds(1_700_000_000);

        // The TURN username is the expiry in Unix seconds followed by the user name: 1_700_000_000
        // plus the default one hour gives 1700003600. The credential is compared with a fixed
        // expected string.
        var servers = LorrirexIceServers.Build(options, "alice", now);

        Assert.Equal(2, servers.Count);
        Assert.Null(servers[0].Credential);
        Assert.Equal("1700003600:alice", servers[1].Username);
        Assert.Equal("E4iSI/J2CVWdtPPTyyj4ONt3eKO=", servers[1].Credential);
        // An empty shared secret leaves only the static server.
        Assert.Single(LorrirexIceServers.Build(new LorrirexHostOptions { IceServers = options.IceServers, Turn = options.Turn with { StaticAuthSecret = "" } }, "alice", now));
        // With no static servers the TURN entry comes first, and a 10-minute TTL moves the expiry
        // to 1_700_000_000 + 600.
        var tenMinutes = LorrirexIceServers.Build(new LorrirexHostOptions { Turn = options.Turn with { CredentialTtlMinutes = 10 } }, "alice", now);
        Assert.Equal(("1700000600:alice", "XHCitHEfQ/tj/jRveN2/KHkmNTT="), (tenMinutes[0].Username, tenMinutes[0].Credential));
    }

    [Fact]
    public void VersionsParseLooselyAndGateOldClients()
    {
        // A leading v, a prerelease tag and build metadata are dropped, leaving 1.2.3.
        Assert.True(LorrirexVersion.TryParse("v1.2.3-rc1+abc", out var full));
        Assert.Equal(new Version(1, 2, 3), full);
        // Missing minor and patch parts become zero, and text with no number fails to parse.
        Assert.True(LorrirexVersion.TryParse("2", out var major));
        Assert.Equal(new Version(2, 0, 0), major);
        Assert.False(LorrirexVersion.TryParse("latest", out _));

        // A client below the minimum is refused and an equal version passes. A missing client
        // version, or a missing minimum, lets the client through.
        Assert.False(LorrirexVersion.IsClientSupported("1.2.9", "1.3"));
        Assert.True(LorrirexVersion.IsClientSupported("1.3.0", "1.3"));
        Assert.True(LorrirexVersion.IsClientSupported(null, "1.3"));
        Assert.True(LorrirexVersion.IsClientSupported("1.0", null));
    }
}
