/*
 * Decodes envelope payloads as UTF-8 text or JSON, and picks a transport for an envelope. The
 * router first keeps only transports that CanCarry the envelope. It then ranks them by guaranteed
 * delivery, then by acknowledgements, then by lower expected latency, and takes the first.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Lorrirex;

public static class MessageEnvelopePayloadExtensions
{
    public static string GetTextPayload(this MessageEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        // Under Encoding.UTF8's default fallback, invalid byte sequences decode to replacement
        // characters instead of throwing.
        return Encoding.UTF8.GetString(envelope.Payload);
    }

    public static T? GetJsonPayload<T>(
        this MessageEnvelope envelope,
        JsonSerializerOptions? serializerOptions = null)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        // Malformed JSON, including an empty payload, throws JsonException rather than returning
        // default.
        return JsonSerializer.Deserialize<T>(envelope.Payload, serializerOptions);
    }
}

public sealed class CapabilityBasedMessageRouter : IMessageRouter
{
    public static bool CanCarry(IMessageTransport transport, MessageEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(envelope);

        // For example, a 2000-byte payload rules out a transport whose MaxPayloadBytes is 1024.
        // The binary-support check applies only when the encoding is Binary.
        return transport.State == TransportState.Started &&
               transport.Capabilities.MaxPayloadBytes >= envelope.Payload.Length &&
               (envelope.PayloadEncoding != PayloadEncoding.Binary ||
                transport.Capabilities.SupportsBinaryPayloads);
    }

    public ValueTask<IMessageTransport?> SelectTransportAsync(
        MessageEnvelope envelope,
        IReadOnlyCollection<IMessageTransport> transports,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(transports);

        cancellationToken.ThrowIfCancellationRequested();

        // Sorting a bool descending puts true first. The result is null when no transport
        // qualifies, and the ValueTask always completes synchronously.
        var selected = transports
            .Where(transport => CanCarry(transport, envelope))
            .OrderByDescending(transport => transport.Capabilities.SupportsGuaranteedDelivery)
            .ThenByDescending(transport => transport.Capabilities.SupportsAcknowledgements)
            .ThenBy(transport => transport.Capabilities.ExpectedLatency)
            .FirstOrDefault();

        return ValueTask.FromResult(selected);
    }
}
