#nullable enable

namespace Lorrirex.Serialization;

using global::System.CodeDom.Compiler;
using global::System.Collections.Generic;
using global::System.Diagnostics;
using global::System.Diagnostics.CodeAnalysis;
using global::System.Reflection;
using global::System.Text.Json;
using global::System.Text.Json.Serialization;
using global::System.Text.Json.Serialization.Metadata;

[JsonSourceGenerationOptions(JsonSerializerDefaults.Web)]
[JsonSerializable(typeof(LorrirexSocketFrame))]
[JsonSerializable(typeof(MessageEnvelope))]
[JsonSerializable(typeof(LorrirexMessageRecord))]
[JsonSerializable(typeof(LorrirexBootstrapResponse))]
[GeneratedCode("System.Text.Json.SourceGeneration", "10.0.14.42308")]
public sealed partial class LorrirexJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
}
