using Lorrirex.Serialization;
using Microsoft.Extensions.Logging;

namespace Lorrirex;

/// <summary>
/// Peer-to-peer mesh over any <see cref="IBleMeshRadio"/>: messages are CBOR-encoded, split
/// into radio-sized fragments, flooded through connected peers with a hop limit, and reassembled
/// on the far side. One logical flow feeds the whole mesh, so a message relayed across several
/// phones arrives exactly once at the application.
/// </summary>
/// <remarks>
/// Only one instance should drive a given radio; <see cref="DisposeAsync"/> disposes it only when
/// <see cref="BleMeshTransportOptions.DisposeRadio"/> is set. Activation fails while the radio is
/// unavailable, and sending needs at least one connected peer; the transport never reaches a server.
/// </remarks>
public sealed class BleMeshMessageTransport : MessageTransportBase
{
    /// <summary>
    /// Fixed for the lifetime of this instance; every send encodes through it and every assembled
    /// frame decodes through it.
    /// </summary>
    private readonly CborEnvelopeCodec _codec = CborEnvelopeCodec.Instance;
    private readonly IBleMeshRadio _radio;
    private readonly BleMeshTransportOptions _options;
    private readonly ILogger<BleMeshMessageTransport>? _logger;
    private readonly BleMeshReassembler _reassembler;
    private readonly BleMeshSeenCache _seen;
    // Activate/Deactivate/StopAsync/DisposeAsync race by design: session wiring and app
    // lifecycle can tear the transport down while activation is still awaiting the radio.
    // Intent therefore lives in _activated, which every teardown path clears even when it
    // could not acquire the gate, and a holder that finds the intent withdrawn stops the
    // radio it just started.
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    /// <summary>
    /// Reassembler and seen cache are not thread safe. Radio callbacks and SendAsync both touch
    /// them under this lock.
    /// </summary>
    private readonly object _receiveLock = new();
    /// <summary>
    /// Volatile because deactivation can clear it without holding the gate, and ActivateAsync
    /// re-reads it after awaiting the radio.
    /// </summary>
    private volatile bool _activated;
    /// <summary>
    /// Read and written only under the lifecycle gate, or on the gate-less deactivation path, so
    /// the handler is attached at most once.
    /// </summary>
    private bool _radioHooked;

    /// <param name="radio">The byte transport to carry frames over; disposed with this instance when <see cref="BleMeshTransportOptions.DisposeRadio"/> is set.</param>
    public BleMeshMessageTransport(IBleMeshRadio radio, BleMeshTransportOptions? options = null, ILogger<BleMeshMessageTransport>? logger = null)
    {
        _radio = radio ?? throw new ArgumentNullException(nameof(radio));
        _options = options ?? new BleMeshTransportOptions();
        _logger = logger;
        // When the reassembler drops an incomplete frame, its dedup entries are forgotten too, so
        // a later resend is not filtered as an echo.
        _seen = new BleMeshSeenCache(_options.SeenFragmentCapacity);
        _reassembler = new BleMeshReassembler(
            _options.ReassemblyTimeout,
            _options.MaxConcurrentReassemblies,
            _options.MaxEnvelopeBytes,
            onDiscarded: _seen.Forget);

        Capabilities = new TransportCapabilities
        {
            TransportName = _options.Name,
            Mode = TransportMode.PeerToPeer,
            CanReachServer = false,
            CanRoutePeerToPeer = true,
            SupportsAcknowledgements = false,
            SupportsGuaranteedDelivery = false,
            SupportsBinaryPayloads = true,
            SupportsText = true,
            SupportsFiles = false,
            SupportsRealtimeDelivery = true,
            SupportsStoreAndForward = true,
            MaxPayloadBytes = _options.MaxPayloadBytes,
            MaxRecommendedParticipants = 8,
            ExpectedLatency = TimeSpan.FromSeconds(2),
        };
    }

    public override string Name => _options.Name;

    public override TransportCapabilities Capabilities { get; }

    /// <summary>Peers currently reachable over the radio.</summary>
    public IReadOnlyList<string> ConnectedPeers => _radio.ConnectedPeers;

    /// <summary>
    /// Takes the session's users and devices like the other peer transports. The mesh floods every
    /// frame to all connected peers and lets receivers filter, so it keeps no address book.
    /// </summary>
    public void SetRoute(IReadOnlyList<LorrirexUser> users, IReadOnlyList<LorrirexDevice> devices)
    {
        ArgumentNullException.ThrowIfNull(users);
        ArgumentNullException.ThrowIfNull(devices);
    }

    public override async ValueTask StartAsync(CancellationToken cancellationToken = default)
    {
        // With AutoStart off, the host lifecycle starts the radio only after ActivateAsync has
        // recorded the intent.
        if (!_options.AutoStart && !_activated)
        {
            return;
        }

        await ActivateAsync(cancellationToken).ConfigureAwait(false);
    }

    public override ValueTask StopAsync(CancellationToken cancellationToken = default) => DeactivateAsync(cancellationToken);

    /// <summary>
    /// Starts the radio when it is available and its packets are large enough for the mesh
    /// format. Returns false when the lifecycle gate could not be acquired in time, the radio is
    /// unavailable or unsuitable, the start failed, or the intent was withdrawn during the start.
    /// </summary>
    public async ValueTask<bool> ActivateAsync(CancellationToken cancellationToken = default)
    {
        if (!await _lifecycleGate.WaitAsync(_options.ActivateGateTimeout, cancellationToken).ConfigureAwait(false))
        {
            return false;
        }

        try
        {
            // The intent is set before any await, so a concurrent DeactivateAsync that clears it
            // is observed after the radio starts.
            _activated = true;
            // Repeated activation is idempotent and leaves an already started radio as it is.
            if (State == TransportState.Started)
            {
                return true;
            }

            if (!_radio.IsAvailable)
            {
                _logger?.LogInformation(
                    "BLE mesh radio is unavailable on this device; transport {Transport} stays inactive.",
                    Name);
                SetState(TransportState.Failed);
                return false;
            }

            if (_radio.MaxPacketBytes < BleMeshFraming.MinimumPacketBytes)
            {
                _logger?.LogWarning(
                    "BLE mesh radio packet size {PacketBytes} is below the required {MinimumBytes}; transport {Transport} stays inactive.",
                    _radio.MaxPacketBytes,
                    BleMeshFraming.MinimumPacketBytes,
                    Name);
                SetState(TransportState.Failed);
                return false;
            }

            SetState(TransportState.Starting);
            try
            {
                // The handler is attached before the radio starts, so packets arriving during
                // start-up are not missed.
                HookRadio();
                await _radio.StartAsync(cancellationToken).ConfigureAwait(false);
                if (!_activated)
                {
                    // Intent was withdrawn while the radio was starting (session rewiring or
                    // app lifecycle); don't leave a radio running nobody asked for.
                    await StopRadioBestEffortAsync().ConfigureAwait(false);
                    UnhookRadio();
                    SetState(TransportState.Stopped);
                    return false;
                }

                SetState(TransportState.Started);
                _logger?.LogInformation("BLE mesh transport {Transport} started.", Name);
                return true;
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "BLE mesh transport {Transport} failed to start.", Name);
                // On failure the handler is detached, so a retry with HookRadio does not
                // double-subscribe.
                UnhookRadio();
                SetState(TransportState.Failed);
                return false;
            }
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Stops the radio and drops reassembly/dedup state. Best effort: a radio that cannot be
    /// stopped must not keep live state or a wedged gate behind it.
    /// </summary>
    public async ValueTask DeactivateAsync(CancellationToken cancellationToken = default)
    {
        // A caller that gave up waiting still withdraws the intent and proceeds best effort:
        // session rewiring and lifecycle change while an earlier activation's holder is
        // stuck in the radio must not be dropped. The holder's own teardown is idempotent.
        var gateHeld = await _lifecycleGate.WaitAsync(_options.DeactivateGateTimeout, cancellationToken).ConfigureAwait(false);

        try
        {
            // This is cleared even without the gate, so an activation stuck in the radio sees the
            // withdrawn intent and stops its own radio.
            _activated = false;
            // Only the gate holder may trust the Stopped state; without the gate, teardown is
            // always run in case an activation is mid-start.
            if (gateHeld && State == TransportState.Stopped)
            {
                return;
            }

            if (!gateHeld)
            {
                _logger?.LogWarning(
                    "BLE mesh transport {Transport} deactivating without its lifecycle gate (holder appears stuck).",
                    Name);
            }

            SetState(TransportState.Stopping);
            await StopRadioBestEffortAsync().ConfigureAwait(false);
            UnhookRadio();
            // Clearing under the receive lock keeps in-flight packet processing from seeing
            // half-cleared state.
            lock (_receiveLock)
            {
                _reassembler.Clear();
                _seen.Clear();
            }

            SetState(TransportState.Stopped);
        }
        finally
        {
            // Releasing a gate that was never acquired would raise its count above one and let two
            // holders in.
            if (gateHeld)
            {
                _lifecycleGate.Release();
            }
        }
    }

    private async ValueTask StopRadioBestEffortAsync()
    {
        try
        {
            await _radio.StopAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "BLE mesh radio stop failed for transport {Transport}.", Name);
        }
    }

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
                $"Envelope {envelope.MessageId} encodes to {encoded.Length} bytes; the mesh limit is {_options.MaxEnvelopeBytes}.");
        }

        var frameId = BleMeshFraming.DeriveFrameId(envelope.MessageId);
        // The ttl is the smaller of the transport budget and the envelope's remaining hops,
        // clamped to one byte. For example, MaxHops 4 and an envelope with 3 hops left give a ttl
        // of 3. A negative remainder becomes 0, so the frame is sent but never relayed.
        var ttl = (byte)Math.Clamp(Math.Min(_options.MaxHops, envelope.MaxHops - envelope.HopCount), 0, 255);
        var packets = BleMeshFraming.Fragment(frameId, ttl, encoded, _radio.MaxPacketBytes);

        // Count the message as seen before transmitting so an echo racing back over the radio
        // is not repackaged as a second logical message.
        lock (_receiveLock)
        {
            foreach (var packet in packets)
            {
                // Re-parsing the packets produced here yields exactly the fragments a peer would
                // echo back, so the dedup keys match.
                if (BleMeshFraming.TryParse(packet, out var parsed))
                {
                    _seen.TryMark(parsed);
                }
            }
        }

        var peers = _radio.ConnectedPeers;
        if (peers.Count == 0)
        {
            throw new NoTransportAvailableException(envelope.MessageId);
        }

        var deliveredToAnyPeer = false;
        foreach (var peer in peers)
        {
            var complete = true;
            foreach (var packet in packets)
            {
                // A peer counts as delivered only if every fragment went through; a failed
                // fragment skips that peer's remaining fragments.
                if (!await _radio.TrySendAsync(peer, packet, cancellationToken).ConfigureAwait(false))
                {
                    complete = false;
                    break;
                }
            }

            deliveredToAnyPeer |= complete;
        }

        // One fully served peer is enough, because the mesh floods the frame onward.
        if (!deliveredToAnyPeer)
        {
            throw new NoTransportAvailableException(envelope.MessageId);
        }
    }

    public override async ValueTask DisposeAsync()
    {
        // Deactivation runs before the radio may be disposed, so the radio is stopped and unhooked
        // first.
        await DeactivateAsync().ConfigureAwait(false);
        if (_options.DisposeRadio)
        {
            await _radio.DisposeAsync().ConfigureAwait(false);
        }
    }

    private void HookRadio()
    {
        if (_radioHooked)
        {
            return;
        }

        _radio.PacketReceived += OnPacketReceived;
        _radioHooked = true;
    }

    private void UnhookRadio()
    {
        if (!_radioHooked)
        {
            return;
        }

        _radio.PacketReceived -= OnPacketReceived;
        _radioHooked = false;
    }

    private void OnPacketReceived(object? sender, BleMeshPacketReceivedEventArgs args)
    {
        // Callbacks may arrive on a platform BLE thread; never block it on the lifecycle gate,
        // and never let an exception escape a fire-and-forget continuation.
        _ = ProcessPacketAsync(args.PeerId, args.Packet);
    }

    private async Task ProcessPacketAsync(string sourcePeerId, byte[] packet)
    {
        try
        {
            if (!BleMeshFraming.TryParse(packet, out var fragment))
            {
                return;
            }

            byte[]? assembled;
            MessageEnvelope? envelope;
            lock (_receiveLock)
            {
                var now = _options.TimeProvider.GetUtcNow();
                // Stale frames are evicted before dedup, so their forgotten fragments can be
                // accepted again as new.
                _reassembler.EvictStale(now);
                // Dedup runs before relay, so each distinct fragment is forwarded at most once per
                // node, which ends the flood.
                if (!_seen.TryMark(fragment))
                {
                    // Fragment already seen; drop the flood echo.
                    return;
                }

                assembled = _reassembler.Add(fragment, now);
            }

            // The original packet is relayed with its ttl lowered by one. Relay runs for every new
            // fragment, whether or not this node completes the frame.
            if (_options.EnableRelay && fragment.Ttl > 0)
            {
                await RelayAsync(sourcePeerId, packet).ConfigureAwait(false);
            }

            if (assembled is null)
            {
                return;
            }

            try
            {
                envelope = _codec.DecodeEnvelope(assembled);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(
                    ex,
                    "Dropping undecodable mesh frame from peer {PeerId} ({Bytes} bytes).",
                    sourcePeerId,
                    assembled.Length);
                return;
            }

            // Expired envelopes are still relayed as fragments but are not published here.
            if (envelope.IsExpired(_options.TimeProvider.GetUtcNow()))
            {
                return;
            }

            await PublishReceivedAsync(envelope).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "BLE mesh packet processing failed for transport {Transport}.", Name);
        }
    }

    private async Task RelayAsync(string sourcePeerId, byte[] packet)
    {
        byte[] relayed;
        try
        {
            relayed = BleMeshFraming.WithDecrementedTtl(packet);
        }
        catch (InvalidOperationException)
        {
            return;
        }

        foreach (var peer in _radio.ConnectedPeers)
        {
            // The fragment is not sent back to the peer it came from; other echoes are removed by
            // the seen cache.
            if (string.Equals(peer, sourcePeerId, StringComparison.Ordinal))
            {
                continue;
            }

            try
            {
                await _radio.TrySendAsync(peer, relayed).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Relay is best effort; one unreachable peer must not stop the flood.
                _logger?.LogDebug(ex, "Mesh relay to peer {PeerId} failed.", peer);
            }
        }
    }
}
