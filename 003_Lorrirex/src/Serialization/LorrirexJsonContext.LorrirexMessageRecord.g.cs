using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Lorrirex.Serialization;

public sealed partial class LorrirexJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
    private JsonTypeInfo<LorrirexMessageRecord> Create_LorrirexMessageRecord(JsonSerializerOptions options)
    {
        // A converter registered on the options at runtime for this type takes precedence; the
        // generated object metadata below is built only when none is found.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Lorrirex.Serialization.LorrirexMessageRecord>(options, out JsonTypeInfo<global::Lorrirex.Serialization.LorrirexMessageRecord> jsonTypeInfo))
        {
            var objectInfo = new JsonObjectInfoValues<global::Lorrirex.Serialization.LorrirexMessageRecord>
            {
                // Arguments arrive in constructor-parameter order, so the casts must match the
                // Position values in LorrirexMessageRecordCtorParamInit; reordering either side alone
                // breaks deserialization.
                ObjectWithParameterizedConstructorCreator = static args => new global::Lorrirex.Serialization.LorrirexMessageRecord((long)args[0], (MessageEnvelope)args[1], (DeliveryStatus)args[2], (string)args[3], (global::System.DateTimeOffset)args[4], (long)args[5], (global::System.Nullable<long>)args[6]),
                PropertyMetadataInitializer = _ => LorrirexMessageRecordPropInit(options),
                ConstructorParameterMetadataInitializer = LorrirexMessageRecordCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Lorrirex.Serialization.LorrirexMessageRecord).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, [typeof(long), typeof(MessageEnvelope), typeof(DeliveryStatus), typeof(string), typeof(global::System.DateTimeOffset), typeof(long), typeof(global::System.Nullable<long>)], null),
                SerializeHandler = LorrirexMessageRecordSerializeHandler
            };
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Lorrirex.Serialization.LorrirexMessageRecord>(options, objectInfo);
            // Number handling stays at the default, so numeric members are read and written only
            // as JSON numbers, never as quoted strings.
            jsonTypeInfo.NumberHandling = default;
        }
        // Set on both paths, including a type info supplied by a runtime converter, so the result
        // always reports this context as its resolver.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Array slots follow the declaration order of the record's properties, and the constructor
    /// parameter list uses the same order.
    /// </summary>
    private static JsonPropertyInfo[] LorrirexMessageRecordPropInit(JsonSerializerOptions options)
    {
        JsonPropertyInfo[] properties = new JsonPropertyInfo[7];
        var info0 = new JsonPropertyInfoValues<long>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Lorrirex.Serialization.LorrirexMessageRecord),
            Converter = null,
            Getter = static obj => ((global::Lorrirex.Serialization.LorrirexMessageRecord)obj).Sequence,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Sequence",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Lorrirex.Serialization.LorrirexMessageRecord).GetProperty("Sequence", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[0] = JsonMetadataServices.CreatePropertyInfo<long>(options, info0);
        var info1 = new JsonPropertyInfoValues<global::Lorrirex.Serialization.MessageEnvelope>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Lorrirex.Serialization.LorrirexMessageRecord),
            Converter = null,
            Getter = static obj => ((global::Lorrirex.Serialization.LorrirexMessageRecord)obj).Envelope,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Envelope",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Lorrirex.Serialization.LorrirexMessageRecord).GetProperty("Envelope", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Lorrirex.Serialization.MessageEnvelope), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[1] = JsonMetadataServices.CreatePropertyInfo<global::Lorrirex.Serialization.MessageEnvelope>(options, info1);
        // Envelope is marked non-nullable for both reading and writing, so when nullable
        // annotations are respected a JSON null here is rejected rather than stored.
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;
        var info2 = new JsonPropertyInfoValues<global::Lorrirex.Serialization.DeliveryStatus>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Lorrirex.Serialization.LorrirexMessageRecord),
            Converter = null,
            Getter = static obj => ((global::Lorrirex.Serialization.LorrirexMessageRecord)obj).Status,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Status",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Lorrirex.Serialization.LorrirexMessageRecord).GetProperty("Status", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Lorrirex.Serialization.DeliveryStatus), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[2] = JsonMetadataServices.CreatePropertyInfo<global::Lorrirex.Serialization.DeliveryStatus>(options, info2);
        var info3 = new JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Lorrirex.Serialization.LorrirexMessageRecord),
            Converter = null,
            Getter = static obj => ((global::Lorrirex.Serialization.LorrirexMessageRecord)obj).SourceTransport,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "SourceTransport",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Lorrirex.Serialization.LorrirexMessageRecord).GetProperty("SourceTransport", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[3] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info3);
        // SourceTransport is declared string? in the metadata yet flagged non-nullable here,
        // matching the non-nullable constructor parameter; a null in JSON is rejected when
        // nullable annotations are respected.
        properties[3].IsGetNullable = false;
        properties[3].IsSetNullable = false;
        var info4 = new JsonPropertyInfoValues<global::System.DateTimeOffset>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Lorrirex.Serialization.LorrirexMessageRecord),
            Converter = null,
            Getter = static obj => ((global::Lorrirex.Serialization.LorrirexMessageRecord)obj).StoredAt,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "StoredAt",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Lorrirex.Serialization.LorrirexMessageRecord).GetProperty("StoredAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTimeOffset), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[4] = JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset>(options, info4);
        var info5 = new JsonPropertyInfoValues<long>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Lorrirex.Serialization.LorrirexMessageRecord),
            Converter = null,
            Getter = static obj => ((global::Lorrirex.Serialization.LorrirexMessageRecord)obj).Revision,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Revision",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Lorrirex.Serialization.LorrirexMessageRecord).GetProperty("Revision", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[5] = JsonMetadataServices.CreatePropertyInfo<long>(options, info5);
        var info6 = new JsonPropertyInfoValues<global::System.Nullable<long>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Lorrirex.Serialization.LorrirexMessageRecord),
            Converter = null,
            Getter = static obj => ((global::Lorrirex.Serialization.LorrirexMessageRecord)obj).PreviousRevision,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "PreviousRevision",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Lorrirex.Serialization.LorrirexMessageRecord).GetProperty("PreviousRevision", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Nullable<long>), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[6] = JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<long>>(options, info6);
        return properties;
    }

    /// <summary>
    /// Fast-path writer; it must emit the same members as the metadata above, and any property
    /// added to the record has to be written here as well or it will be silently dropped from
    /// output.
    /// </summary>
    private void LorrirexMessageRecordSerializeHandler(Utf8JsonWriter writer, global::Lorrirex.Serialization.LorrirexMessageRecord? value)
    {
        if (value is null)
        {
            // A null record is written as a JSON null literal rather than an empty object.
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartObject();
        writer.WriteNumber(PropName_sequence, value.Sequence);
        writer.WritePropertyName(PropName_envelope);
        // The envelope is written inline by its own handler instead of going through
        // JsonSerializer, avoiding a metadata lookup for each message.
        MessageEnvelopeSerializeHandler(writer, value.Envelope);
        writer.WritePropertyName(PropName_status);
        // Status goes through the DeliveryStatus type info, so any enum converter configured for
        // it decides whether it appears as a name or a number.
        JsonSerializer.Serialize(writer, value.Status, this.DeliveryStatus);
        // A null SourceTransport is written as a JSON null.
        writer.WriteString(PropName_sourceTransport, value.SourceTransport);
        writer.WriteString(PropName_storedAt, value.StoredAt);
        writer.WriteNumber(PropName_revision, value.Revision);
        writer.WritePropertyName(PropName_previousRevision);
        // PreviousRevision is written even when it has no value, producing an explicit null rather
        // than omitting the property.
        JsonSerializer.Serialize(writer, value.PreviousRevision, NullableInt64);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Revision and PreviousRevision have defaults, so JSON that lacks them still deserializes: a
    /// missing Revision becomes 0 and a missing PreviousRevision becomes null. The other five have
    /// no default and take the type's default value when absent, unless required-parameter checks
    /// are enabled.
    /// </summary>
    private static JsonParameterInfoValues[] LorrirexMessageRecordCtorParamInit()
        => [
            new()
            {
                Name = "Sequence",
                ParameterType = typeof(long),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Envelope",
                ParameterType = typeof(global::Lorrirex.Serialization.MessageEnvelope),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Status",
                ParameterType = typeof(global::Lorrirex.Serialization.DeliveryStatus),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "SourceTransport",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "StoredAt",
                ParameterType = typeof(global::System.DateTimeOffset),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Revision",
                ParameterType = typeof(long),
                Position = 5,
                HasDefaultValue = true,
                DefaultValue = 0L,
                IsNullable = false,
            },
            new()
            {
                Name = "PreviousRevision",
                ParameterType = typeof(global::System.Nullable<long>),
                Position = 6,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
        ];

    /// <summary>
    /// Cached lazily; the first access resolves through Options, which calls back into
    /// Create_LorrirexRole.
    /// </summary>
    public JsonTypeInfo<LorrirexRole> LorrirexRole
        => _LorrirexRole ??= (JsonTypeInfo<LorrirexRole>)Options.GetTypeInfo(typeof(LorrirexRole));

    private JsonTypeInfo<LorrirexRole> Create_LorrirexRole(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Lorrirex.Serialization.LorrirexRole>(options, out JsonTypeInfo<global::Lorrirex.Serialization.LorrirexRole> jsonTypeInfo))
        {
            // Roles are a plain value, handled entirely by the enum converter the options supply,
            // so naming or numeric form follows those options.
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::Lorrirex.Serialization.LorrirexRole>(options, JsonMetadataServices.GetEnumConverter<global::Lorrirex.Serialization.LorrirexRole>(options));
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Cached lazily in the same way as LorrirexRole.
    /// </summary>
    public JsonTypeInfo<LorrirexSocketFrame> LorrirexSocketFrame
        => _LorrirexSocketFrame ??= (JsonTypeInfo<LorrirexSocketFrame>)Options.GetTypeInfo(typeof(LorrirexSocketFrame));

    /// <summary>
    /// A frame is one envelope for everything sent over the live connection; each payload kind has
    /// its own constructor argument.
    /// </summary>
    private JsonTypeInfo<LorrirexSocketFrame> Create_LorrirexSocketFrame(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Lorrirex.Serialization.LorrirexSocketFrame>(options, out JsonTypeInfo<global::Lorrirex.Serialization.LorrirexSocketFrame> jsonTypeInfo))
        {
            var objectInfo = new JsonObjectInfoValues<global::Lorrirex.Serialization.LorrirexSocketFrame>
            {
                // Ten positional arguments: the three string slots (0, 5 and 7) share a type, so
                // swapping their order here or in the parameter metadata would not fail at compile
                // time but would put values into the wrong members.
                ObjectWithParameterizedConstructorCreator = static args => new global::Lorrirex.Serialization.LorrirexSocketFrame((string)args[0], (LorrirexMessageRecord)args[1], (DeliveryReceipt)args[2], (PresenceUpdate)args[3], (TypingNotice)args[4], (string)args[5], (ReadNotice)args[6], (string)args[7], (ConversationChangeNotice)args[8], (ContactChangeNotice)args[9]),
                PropertyMetadataInitializer = _ => LorrirexSocketFramePropInit(options),
                ConstructorParameterMetadataInitializer = LorrirexSocketFrameCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Lorrirex.Serialization.LorrirexSocketFrame).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, [typeof(string), typeof(LorrirexMessageRecord), typeof(DeliveryReceipt), typeof(PresenceUpdate), typeof(TypingNotice), typeof(string), typeof(ReadNotice), typeof(string), typeof(ConversationChangeNotice), typeof(ContactChangeNotice)], null),
                SerializeHandler = LorrirexSocketFrameSerializeHandler
            };
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Lorrirex.Serialization.LorrirexSocketFrame>(options, objectInfo);
            // Frame numbers also keep default handling, matching the message record.
            jsonTypeInfo.NumberHandling = default;
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
