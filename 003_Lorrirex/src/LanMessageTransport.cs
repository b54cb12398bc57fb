using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Lorrirex.Serialization;

namespace Lorrirex;

/// <summary>
/// Direct delivery to peers on the local network: each send opens a TCP stream to every peer
/// that serves one of the envelope's recipients, writes <see cref="LanFraming.StreamMagic"/> and
/// one length-prefixed frame holding the CBOR-encoded envelope. Peers are the configured static
/// peers and, with discovery on, those announced by signed UDP beacons.
/// </summary>
/// <remarks>
/// Beacons are sent to the loopback address only, never broadcast: this build announces itself
/// to this machine alone (the project's loopback-only network rule). The transport never reaches
/// a server.
/// </remarks>
public sealed class LanMessageTransport : MessageTransportBase
{
    private readonly CborEnvelopeCodec _codec = CborEnvelopeCodec.Instance;
    private readonly LanTransportOptions _options;
    // Same lifecycle as BleMeshMessageTransport: intent lives in _activated, which teardown
    // clears even when it could not acquire the gate.
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    private readonly SemaphoreSlim _connectionSlots;
    /// <summary>Peers announced by verified beacons, keyed by device id, with the time last seen.</summary>
    private readonly ConcurrentDictionary<string, (LanStaticPeer Peer, DateTimeOffset SeenAt)> _discovered = new(StringComparer.Ordinal);
    /// <summary>Device id to owning user id, from <see cref="SetRoute"/>.</summary>
    private volatile IReadOnlyDictionary<string, string> _deviceOwners = new Dictionary<string, string>(StringComparer.Ordinal);
    private volatile bool _activated;
    private CancellationTokenSource? _running;
    private TcpListener? _listener;
    private UdpClient? _discovery;
    private Task[] _loops = [];

    public LanMessageTransport(LanTransportOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _connectionSlots = new SemaphoreSlim(_options.MaxConcurrentConnections);
        Capabilities = new TransportCapabilities
        {
            TransportName = _options.Name,
            Mode = TransportMode.LocalNetwork,
            CanReachServer = false,
            CanRoutePeerToPeer = true,
            SupportsAcknowledgements = false,
            SupportsGuaranteedDelivery = false,
            MaxPayloadBytes = _options.MaxPayloadBytes,
        };
    }

    public override string Name => _options.Name;

    public override TransportCapabilities Capabilities { get; }

    public override async ValueTask StartAsync(CancellationToken cancellationToken = default)
    {
        // With AutoStart off, the host lifecycle starts the transport only after ActivateAsync
        // has recorded the intent.
        if (!_options.AutoStart && !_activated)
        {
            return;
        }

        await ActivateAsync(cancellationToken).ConfigureAwait(false);
    }

    public override ValueTask StopAsync(CancellationToken cancellationToken = default) => DeactivateAsync(cancellationToken);

    /// <summary>
    /// Opens the TCP listener and, with discovery on, the beacon socket. Returns false when the
    /// lifecycle gate could not be acquired in time or a socket could not be opened.
    /// </summary>
    public async ValueTask<bool> ActivateAsync(CancellationToken cancellationToken = default)
    {
        if (!await _lifecycleGate.WaitAsync(_options.ActivateGateTimeout, cancellationToken).ConfigureAwait(false))
        {
            return false;
        }

        try
        {
            _activated = true;
            if (State == TransportState.Started)
            {
                return true;
            }

            SetState(TransportState.Starting);
            try
            {
                var address = IPAddress.Parse(_options.ListenAddress);
                var running = _running = new CancellationTokenSource();
                _listener = new TcpListener(address, _options.ListenPort);
                _listener.Start();
                _loops = [AcceptLoopAsync(_listener, running.Token)];
                if (_options.EnableDiscovery)
                {
                    _discovery = new UdpClient(new IPEndPoint(address, _options.DiscoveryPort));
                    var port = ((IPEndPoint)_listener.LocalEndpoint).Port;
                    _loops = [.. _loops, ReceiveBeaconsAsync(_discovery, running.Token), SendBeaconsAsync(_discovery, port, running.Token)];
                }

                SetState(TransportState.Started);
                return true;
            }
            catch (Exception)
            {
                await CloseSocketsAsync().ConfigureAwait(false);
                SetState(TransportState.Failed);
                return false;
            }
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>Closes the sockets and forgets discovered peers. Best effort, like activation.</summary>
    public async ValueTask DeactivateAsync(CancellationToken cancellationToken = default)
    {
        var gateHeld = await _lifecycleGate.WaitAsync(_options.DeactivateGateTimeout, cancellationToken).ConfigureAwait(false);
        try
        {
            _activated = false;
            if (gateHeld && State == TransportState.Stopped)
            {
                return;
            }

            SetState(TransportState.Stopping);
            await CloseSocketsAsync().ConfigureAwait(false);
            _discovered.Clear();
            SetState(TransportState.Stopped);
        }
        finally
        {
            if (gateHeld)
            {
                _lifecycleGate.Release();
            }
        }
    }

    /// <summary>
    /// Takes the account directory: a static peer configured with a device id but no user id is
    /// routed to that device's owner. Users carry no LAN address, so only the devices are kept.
    /// </summary>
    public void SetRoute(IReadOnlyList<LorrirexUser> users, IReadOnlyList<LorrirexDevice> devices)
    {
        ArgumentNullException.ThrowIfNull(devices);
        var owners = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var device in devices)
        {
            owners[device.Id] = device.UserId;
        }

        _deviceOwners = owners;
    }

    /// <summary>
    /// True while the transport runs and a static peer, or a peer whose verified beacon is younger
    /// than <see cref="LanTransportOptions.PeerTimeout"/>, belongs to the user.
    /// </summary>
    public bool IsUserReachable(string userId) =>
        State == TransportState.Started && LivePeers().Any(peer => string.Equals(OwnerOf(peer), userId, StringComparison.Ordinal));

    /// <summary>
    /// Sends to every live peer of the recipients (<see cref="LanTransportOptions.ParticipantResolver"/>,
    /// else the envelope's recipient id); a static peer with no known owner gets every envelope.
    /// One delivered peer is enough; none throws <see cref="NoTransportAvailableException"/>.
    /// </summary>
    public override async ValueTask SendAsync(MessageEnvelope envelope, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        if (State != TransportState.Started)
        {
            throw new InvalidOperationException($"Transport '{Name}' is not started.");
        }

        var encoded = _codec.EncodeEnvelope(envelope);
        if (encoded.Length > _options.MaxEnvelopeBytes)
        {
            throw new InvalidOperationException(
                $"Envelope {envelope.MessageId} encodes to {encoded.Length} bytes; the LAN limit is {_options.MaxEnvelopeBytes}.");
        }

        IReadOnlyCollection<string> recipients = _options.ParticipantResolver is { } resolver
            ? await resolver(envelope, cancellationToken).ConfigureAwait(false)
            : [envelope.Recipient.Id];
        var delivered = false;
        foreach (var peer in LivePeers().DistinctBy(peer => (peer.Host, peer.Port)))
        {
            var owner = OwnerOf(peer);
            if (owner is null || recipients.Contains(owner))
            {
                delivered |= await TrySendAsync(peer, encoded, cancellationToken).ConfigureAwait(false);
            }
        }

        if (!delivered)
        {
            throw new NoTransportAvailableException(envelope.MessageId);
        }
    }

    public override ValueTask DisposeAsync() => DeactivateAsync();

    private IEnumerable<LanStaticPeer> LivePeers()
    {
        var oldest = _options.TimeProvider.GetUtcNow() - _options.PeerTimeout;
        return _options.StaticPeers.Concat(_discovered.Values.Where(entry => entry.SeenAt >= oldest).Select(entry => entry.Peer));
    }

    private string? OwnerOf(LanStaticPeer peer) =>
        peer.UserId ?? (peer.DeviceId is { } deviceId && _deviceOwners.TryGetValue(deviceId, out var owner) ? owner : null);

    private async ValueTask<bool> TrySendAsync(LanStaticPeer peer, byte[] encoded, CancellationToken cancellationToken)
    {
        try
        {
            using var timeout = new CancellationTokenSource(_options.SendTimeout, _options.TimeProvider);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
            using var client = new TcpClient();
            await client.ConnectAsync(peer.Host, peer.Port, linked.Token).ConfigureAwait(false);
            var stream = client.GetStream();
            await stream.WriteAsync(LanFraming.StreamMagic.ToArray(), linked.Token).ConfigureAwait(false);
            await LanFraming.WriteFrameAsync(stream, encoded, linked.Token).ConfigureAwait(false);
            return true;
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            // An unreachable or slow peer is skipped; the others may still take the envelope.
            return false;
        }
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken cancellationToken)
    {
        try
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false);
                if (_connectionSlots.Wait(0))
                {
                    _ = ReceiveAsync(client, cancellationToken);
                }
                else
                {
                    client.Dispose();
                }
            }
        }
        catch (Exception)
        {
            // The listener was stopped.
        }
    }

    private async Task ReceiveAsync(TcpClient client, CancellationToken cancellationToken)
    {
        try
        {
            using (client)
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                var stream = client.GetStream();
                timeout.CancelAfter(_options.ReceiveTimeout);
                if (!await LanFraming.TryReadStreamMagicAsync(stream, timeout.Token).ConfigureAwait(false))
                {
                    return;
                }

                while (true)
                {
                    timeout.CancelAfter(_options.ReceiveTimeout);
                    var frame = await LanFraming.ReadFrameAsync(stream, _options.MaxEnvelopeBytes, timeout.Token).ConfigureAwait(false);
                    if (frame is null)
                    {
                        return;
                    }

                    var envelope = _codec.DecodeEnvelope(frame);
                    if (!envelope.IsExpired(_options.TimeProvider.GetUtcNow()))
                    {
                        await PublishReceivedAsync(envelope, cancellationToken).ConfigureAwait(false);
                    }
                }
            }
        }
        catch (Exception)
        {
            // A peer that breaks the framing, stalls or closes mid-frame loses its connection.
        }
        finally
        {
            _connectionSlots.Release();
        }
    }

    private async Task SendBeaconsAsync(UdpClient socket, int listenPort, CancellationToken cancellationToken)
    {
        var target = new IPEndPoint(IPAddress.Loopback, _options.DiscoveryPort);
        using var timer = new PeriodicTimer(_options.BeaconInterval, _options.TimeProvider);
        try
        {
            do
            {
                var beacon = new LanBeacon(_options.DeviceId, _options.UserId ?? string.Empty, listenPort,
                    _options.TimeProvider.GetUtcNow().ToUnixTimeMilliseconds());
                if (_options.BeaconSigner is { } signer)
                {
                    beacon = beacon with { Signature = signer.Sign(LanFraming.BeaconSigningBytes(beacon)) };
                }

                await socket.SendAsync(LanFraming.EncodeBeacon(beacon), target, cancellationToken).ConfigureAwait(false);
            }
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false));
        }
        catch (Exception)
        {
            // The socket was closed.
        }
    }

    private async Task ReceiveBeaconsAsync(UdpClient socket, CancellationToken cancellationToken)
    {
        while (true)
        {
            UdpReceiveResult datagram;
            try
            {
                datagram = await socket.ReceiveAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // The socket was closed.
                return;
            }

            try
            {
                // Beacons arrive unverified and attacker-chosen; this device's own echo is skipped.
                if (!LanFraming.TryParseBeacon(datagram.Buffer, out var beacon) ||
                    string.Equals(beacon!.DeviceId, _options.DeviceId, StringComparison.Ordinal) ||
                    !await IsBeaconTrustedAsync(beacon, cancellationToken).ConfigureAwait(false))
                {
                    continue;
                }

                var now = _options.TimeProvider.GetUtcNow();
                foreach (var entry in _discovered)
                {
                    if (entry.Value.SeenAt < now - _options.PeerTimeout)
                    {
                        _discovered.TryRemove(entry.Key, out _);
                    }
                }

                if (_discovered.Count < _options.MaxPeers || _discovered.ContainsKey(beacon.DeviceId))
                {
                    var peer = new LanStaticPeer(datagram.RemoteEndPoint.Address.ToString(), beacon.Port, beacon.UserId, beacon.DeviceId);
                    _discovered[beacon.DeviceId] = (peer, now);
                }
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                // A verifier that fails refuses this beacon only.
            }
        }
    }

    /// <summary>
    /// Without a verifier every well-formed beacon is taken. With one, the beacon must carry a
    /// timestamp within <see cref="LanTransportOptions.BeaconMaxAge"/> of now (either way, so a
    /// future-dated beacon cannot be replayed later) and a signature the verifier accepts.
    /// </summary>
    private async ValueTask<bool> IsBeaconTrustedAsync(LanBeacon beacon, CancellationToken cancellationToken)
    {
        if (_options.BeaconVerifier is not { } verifier)
        {
            return true;
        }

        var now = _options.TimeProvider.GetUtcNow().ToUnixTimeMilliseconds();
        var maxAge = (long)_options.BeaconMaxAge.TotalMilliseconds;
        if (beacon.Timestamp is not { } timestamp || timestamp < now - maxAge || timestamp > now + maxAge)
        {
            return false;
        }

        return await verifier.VerifyAsync(beacon, LanFraming.BeaconSigningBytes(beacon), cancellationToken).ConfigureAwait(false);
    }

    private async ValueTask CloseSocketsAsync()
    {
        _running?.Cancel();
        _listener?.Stop();
        _discovery?.Dispose();
        await Task.WhenAll(_loops).ConfigureAwait(false);
        _running?.Dispose();
        _running = null;
        _listener = null;
        _discovery = null;
        _loops = [];
    }
}
