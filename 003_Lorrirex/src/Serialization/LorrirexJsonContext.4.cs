using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lorrirex.Serialization;

/// <summary>
/// Source-generated <see cref="JsonSerializerContext"/> covering the wire
/// types the Lorrirex SDK serializes.
/// </summary>
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web)]
[JsonSerializable(typeof(LorrirexSocketFrame))]
[JsonSerializable(typeof(MessageEnvelope))]
[JsonSerializable(typeof(LorrirexMessageRecord))]
[JsonSerializable(typeof(LorrirexBootstrapResponse))]
public sealed partial class LorrirexJsonContext : JsonSerializerContext;
