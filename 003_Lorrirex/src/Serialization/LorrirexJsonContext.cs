using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lorrirex.Serialization;

[JsonSourceGenerationOptions(JsonSerializerDefaults.Web)]
[JsonSerializable(typeof(LorrirexSocketFrame))]
[JsonSerializable(typeof(MessageEnvelope))]
[JsonSerializable(typeof(LorrirexMessageRecord))]
[JsonSerializable(typeof(LorrirexBootstrapResponse))]
public sealed partial class LorrirexJsonContext : JsonSerializerContext
{
}
