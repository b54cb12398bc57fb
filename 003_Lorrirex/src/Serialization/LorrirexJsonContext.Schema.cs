/*
 * Supplies System.Text.Json contract metadata for ConversationChangeNotice, ConversationKind and
 * ConversationParticipant, so these types are read and written through precomputed getters,
 * creator delegates and property tables instead of reflecting over them at run time. Each Create_
 * method first lets a converter registered in the options take over through
 * TryGetTypeInfoForRuntimeCustomConverter, and builds its own metadata only when none applies.
 * Object types are deserialized by collecting member values into an argument array that a creator
 * delegate consumes by index, so the property tables, parameter tables and creator lambdas must
 * stay aligned. Notices can also be written by a direct handler that nests the conversation's own
 * handler.
 */
#nullable enable

namespace Lorrirex.Serialization;

using global::System;
using global::System.CodeDom.Compiler;
using global::System.Collections.Generic;
using global::System.Diagnostics;
using global::System.Diagnostics.CodeAnalysis;
using global::System.Reflection;
using global::System.Text.Json;
using global::System.Text.Json.Serialization;
using global::System.Text.Json.Serialization.Metadata;

public sealed partial class LorrirexJsonContext
{
    /// <summary>
    /// The result is returned whether it came from a runtime converter or from the object metadata
    /// built here, and in both cases this context is recorded as its resolver.
    /// </summary>
    private JsonTypeInfo<ConversationChangeNotice> Create_ConversationChangeNotice(JsonSerializerOptions options)
    {
        // When the options hold a converter for ConversationChangeNotice, the Try call fills
        // jsonTypeInfo from it and this whole block is skipped, including the direct write
        // handler.
        if (!TryGetTypeInfoForRuntimeCustomConverter<ConversationChangeNotice>(options, out JsonTypeInfo<ConversationChangeNotice> jsonTypeInfo))
        {
            // ObjectCreator is null, so a notice can only be built through the four-argument
            // constructor. The creator reads args by position: 0 is ChangeType, 1 is Conversation,
            // 2 is AffectedUserId and 3 is At, matching ConversationChangeNoticeCtorParamInit.
            // Only args[2] is cast without the null-forgiving operator, in line with
            // AffectedUserId being the one nullable parameter. For example, when the JSON has no
            // AffectedUserId, args[2] stays null and the constructor receives null for it.
            JsonObjectInfoValues<ConversationChangeNotice> objectInfo = new JsonObjectInfoValues<ConversationChangeNotice>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new ConversationChangeNotice((string)args[0]!, (Conversation)args[1]!, (string?)args[2], (global::System.DateTimeOffset)args[3]!),
                PropertyMetadataInitializer = _ => ConversationChangeNoticePropInit(options),
                ConstructorParameterMetadataInitializer = ConversationChangeNoticeCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(ConversationChangeNotice).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, new[] { typeof(string), typeof(Conversation), typeof(string), typeof(global::System.DateTimeOffset) }),
                SerializeHandler = ConversationChangeNoticeSerializeHandler
            };

            // The property and parameter tables are passed as delegates and are not built in this
            // method.
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<ConversationChangeNotice>(options, objectInfo);
            // A null NumberHandling adds no type-level override, so the number handling from the
            // options applies.
            jsonTypeInfo.NumberHandling = null;
        }

        // This is set on both paths so the type info reports this context as its resolver even
        // when a runtime converter produced it.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Returns four property entries whose names match the constructor parameters, which is how
    /// values read from JSON are routed into constructor arguments. Every setter throws because
    /// each property is init-only, so values reach the object only through the constructor.
    /// </summary>
    private static JsonPropertyInfo[] ConversationChangeNoticePropInit(JsonSerializerOptions options)
    {
        // The array length must equal the number of entries filled below. Adding a property needs
        // both a larger array and a new slot.
        JsonPropertyInfo[] properties = new JsonPropertyInfo[4];

        // The getter casts the boxed notice back to its type. JsonPropertyName is null, so the
        // JSON name comes from PropertyName and the naming policy in the options.
        JsonPropertyInfoValues<string> info0 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ConversationChangeNotice),
            Converter = null,
            Getter = static obj => ((ConversationChangeNotice)obj).ChangeType,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ChangeType",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ConversationChangeNotice).GetProperty("ChangeType", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(string), Type.EmptyTypes, null)
        };
        properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        // Marking the getter and setter non-nullable lets options that respect nullable
        // annotations reject a null ChangeType when writing and when reading. AffectedUserId below
        // gets no such marks.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        // Because this entry is typed as Conversation, nested reads and writes go through that
        // type's own metadata.
        JsonPropertyInfoValues<Conversation> info1 = new JsonPropertyInfoValues<Conversation>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ConversationChangeNotice),
            Converter = null,
            Getter = static obj => ((ConversationChangeNotice)obj).Conversation,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Conversation",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ConversationChangeNotice).GetProperty("Conversation", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(Conversation), Type.EmptyTypes, null)
        };
        properties[1] = JsonMetadataServices.CreatePropertyInfo<Conversation>(options, info1);
        // These are the same non-nullable marks as ChangeType, so a null conversation is refused
        // under nullable-annotation checks.
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;

        // AffectedUserId is the only string on the notice left nullable, matching IsNullable true
        // for parameter position 2.
        JsonPropertyInfoValues<string> info2 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ConversationChangeNotice),
            Converter = null,
            Getter = static obj => ((ConversationChangeNotice)obj).AffectedUserId,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "AffectedUserId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ConversationChangeNotice).GetProperty("AffectedUserId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(string), Type.EmptyTypes, null)
        };
        // With no IsGetNullable or IsSetNullable marks, null is accepted in both directions.
        properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

        // At is a value type, so it needs no nullability marks, and a JSON null cannot be read
        // into it.
        JsonPropertyInfoValues<global::System.DateTimeOffset> info3 = new JsonPropertyInfoValues<global::System.DateTimeOffset>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ConversationChangeNotice),
            Converter = null,
            Getter = static obj => ((ConversationChangeNotice)obj).At,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "At",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ConversationChangeNotice).GetProperty("At", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(global::System.DateTimeOffset), Type.EmptyTypes, null)
        };
        properties[3] = JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset>(options, info3);

        return properties;
    }

    /// <summary>
    /// Writes a notice straight to the Utf8JsonWriter, using the PropName_ fields as names and
    /// bypassing the property table above. A change to a property entry is therefore not reflected
    /// here and must be mirrored in this handler as well.
    /// </summary>
    private void ConversationChangeNoticeSerializeHandler(Utf8JsonWriter writer, ConversationChangeNotice value)
    {
        // A null notice is written as the JSON null literal rather than as an empty object.
        if (value is null)
        {
            writer.WriteNullValue();
        }
        else
        {
            writer.WriteStartObject();
            // Members are written in a fixed order: ChangeType, Conversation, AffectedUserId, At.
            writer.WriteString(PropName_changeType, value.ChangeType);
            // The name is written on its own so that ConversationSerializeHandler can write the
            // nested object as the value in place.
            writer.WritePropertyName(PropName_conversation);
            ConversationSerializeHandler(writer, value.Conversation);
            // A null AffectedUserId is still written, with a JSON null value, because this path
            // applies no ignore condition.
            writer.WriteString(PropName_affectedUserId, value.AffectedUserId);
            // WriteString on a DateTimeOffset writes an ISO 8601 string that includes the offset.
            writer.WriteString(PropName_at, value.At);
            writer.WriteEndObject();
        }
    }

    /// <summary>
    /// Position must equal the index the creator lambda reads from args. Name is what links each
    /// parameter to the property of the same name in ConversationChangeNoticePropInit.
    /// </summary>
    private static JsonParameterInfoValues[] ConversationChangeNoticeCtorParamInit()
    {
        return
        [
            new JsonParameterInfoValues
            {
                // HasDefaultValue is false for all four parameters, so a member missing from the
                // JSON passes default(T) to the constructor. Only AffectedUserId is marked
                // IsNullable.
                Name = "ChangeType",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "Conversation",
                ParameterType = typeof(Conversation),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "AffectedUserId",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "At",
                ParameterType = typeof(global::System.DateTimeOffset),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        ];
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public JsonTypeInfo<ConversationKind> ConversationKind
    {
        // The value is cached in _ConversationKind on first access. Options.GetTypeInfo resolves
        // the type through the options' resolver chain. If two threads read this property at once,
        // both may call GetTypeInfo, and the later assignment wins.
        get => _ConversationKind ??= (JsonTypeInfo<ConversationKind>)Options.GetTypeInfo(typeof(ConversationKind));
    }

    /// <summary>
    /// Enums need no property table; they are handled as a single value entirely by a converter.
    /// </summary>
    private JsonTypeInfo<ConversationKind> Create_ConversationKind(JsonSerializerOptions options)
    {
        // A converter for ConversationKind registered in the options wins here. Otherwise the enum
        // converter from GetEnumConverter is used.
        if (!TryGetTypeInfoForRuntimeCustomConverter<ConversationKind>(options, out JsonTypeInfo<ConversationKind> jsonTypeInfo))
        {
            // CreateValueInfo wraps the converter alone, with no property or constructor metadata.
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<ConversationKind>(options, JsonMetadataServices.GetEnumConverter<ConversationKind>(options));
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public JsonTypeInfo<ConversationParticipant> ConversationParticipant
    {
        // Uses the same lazy caching pattern as ConversationKind, stored in
        // _ConversationParticipant.
        get => _ConversationParticipant ??= (JsonTypeInfo<ConversationParticipant>)Options.GetTypeInfo(typeof(ConversationParticipant));
    }

    /// <summary>
    /// Unlike the notice, a participant is created with its parameterless constructor plus
    /// init-only assignments, yet it still goes through the argument-array creator.
    /// </summary>
    private JsonTypeInfo<ConversationParticipant> Create_ConversationParticipant(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<ConversationParticipant>(options, out JsonTypeInfo<ConversationParticipant> jsonTypeInfo))
        {
            // The creator assigns eight init-only members from args[0] through args[7] in an
            // object initializer, so each slot stands for a property rather than a real
            // constructor parameter. Key, the ninth property, has no slot. Slots 4 to 6 are cast
            // without the null-forgiving operator because RemovedAt, LastReadMessageId and
            // LastReadSequence are nullable. For example, JSON holding Endpoint, Role and Status
            // fills args[0], args[1] and args[2], and the initializer assigns those three members.
            JsonObjectInfoValues<ConversationParticipant> objectInfo = new JsonObjectInfoValues<ConversationParticipant>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new ConversationParticipant { Endpoint = (EndpointAddress)args[0]!, Role = (ConversationRole)args[1]!, Status = (ConversationParticipantStatus)args[2]!, JoinedAt = (global::System.DateTimeOffset)args[3]!, RemovedAt = (global::System.DateTimeOffset?)args[4], LastReadMessageId = (string?)args[5], LastReadSequence = (long?)args[6], Metadata = (IReadOnlyDictionary<string, string>)args[7]! },
                PropertyMetadataInitializer = _ => ConversationParticipantPropInit(options),
                ConstructorParameterMetadataInitializer = ConversationParticipantCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(ConversationParticipant).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, Type.EmptyTypes),
                SerializeHandler = ConversationParticipantSerializeHandler
            };

            // As with the notice, the tables come from initializer delegates, and
            // ConversationParticipantSerializeHandler serves direct writes.
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<ConversationParticipant>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Returns nine property entries. The first eight feed the creator's argument slots, while Key
    /// is output-only.
    /// </summary>
    private static JsonPropertyInfo[] ConversationParticipantPropInit(JsonSerializerOptions options)
    {
        // There are nine entries against eight creator arguments; the extra one is Key.
        JsonPropertyInfo[] properties = new JsonPropertyInfo[9];

        JsonPropertyInfoValues<EndpointAddress> info0 = new JsonPropertyInfoValues<EndpointAddress>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ConversationParticipant),
            Converter = null,
            Getter = static obj => ((ConversationParticipant)obj).Endpoint,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Endpoint",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ConversationParticipant).GetProperty("Endpoint", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(EndpointAddress), Type.EmptyTypes, null)
        };
        properties[0] = JsonMetadataServices.CreatePropertyInfo<EndpointAddress>(options, info0);
        // Endpoint is required, so deserializing JSON that lacks it fails with a JsonException
        // instead of building a participant without an endpoint.
        properties[0].IsRequired = true;
        // Endpoint also may not be null when the options respect nullable annotations.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        // Because this entry is typed as ConversationRole, reading and writing go through that
        // type's own metadata.
        JsonPropertyInfoValues<ConversationRole> info1 = new JsonPropertyInfoValues<ConversationRole>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ConversationParticipant),
            Converter = null,
            Getter = static obj => ((ConversationParticipant)obj).Role,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Role",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ConversationParticipant).GetProperty("Role", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(ConversationRole), Type.EmptyTypes, null)
        };
        properties[1] = JsonMetadataServices.CreatePropertyInfo<ConversationRole>(options, info1);

        JsonPropertyInfoValues<ConversationParticipantStatus> info2 = new JsonPropertyInfoValues<ConversationParticipantStatus>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ConversationParticipant),
            Converter = null,
            Getter = static obj => ((ConversationParticipant)obj).Status,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Status",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ConversationParticipant).GetProperty("Status", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(ConversationParticipantStatus), Type.EmptyTypes, null)
        };
        properties[2] = JsonMetadataServices.CreatePropertyInfo<ConversationParticipantStatus>(options, info2);

        // JoinedAt is a non-nullable DateTimeOffset, so a JSON null for it is rejected.
        JsonPropertyInfoValues<global::System.DateTimeOffset> info3 = new JsonPropertyInfoValues<global::System.DateTimeOffset>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ConversationParticipant),
            Converter = null,
            Getter = static obj => ((ConversationParticipant)obj).JoinedAt,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "JoinedAt",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ConversationParticipant).GetProperty("JoinedAt", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(global::System.DateTimeOffset), Type.EmptyTypes, null)
        };
        properties[3] = JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset>(options, info3);

        // RemovedAt is DateTimeOffset?, so an absent or null value leaves it null.
        JsonPropertyInfoValues<global::System.DateTimeOffset?> info4 = new JsonPropertyInfoValues<global::System.DateTimeOffset?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ConversationParticipant),
            Converter = null,
            Getter = static obj => ((ConversationParticipant)obj).RemovedAt,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "RemovedAt",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ConversationParticipant).GetProperty("RemovedAt", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(global::System.DateTimeOffset?), Type.EmptyTypes, null)
        };
        properties[4] = JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset?>(options, info4);

        // LastReadMessageId is a string with no nullability marks, so null passes both ways.
        JsonPropertyInfoValues<string> info5 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ConversationParticipant),
            Converter = null,
            Getter = static obj => ((ConversationParticipant)obj).LastReadMessageId,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "LastReadMessageId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ConversationParticipant).GetProperty("LastReadMessageId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(string), Type.EmptyTypes, null)
        };
        properties[5] = JsonMetadataServices.CreatePropertyInfo<string>(options, info5);

        // LastReadSequence is long?, so a JSON null maps to null rather than an error. Number
        // handling comes from the options because NumberHandling is null.
        JsonPropertyInfoValues<long?> info6 = new JsonPropertyInfoValues<long?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ConversationParticipant),
            Converter = null,
            Getter = static obj => ((ConversationParticipant)obj).LastReadSequence,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "LastReadSequence",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ConversationParticipant).GetProperty("LastReadSequence", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(long?), Type.EmptyTypes, null)
        };
        properties[6] = JsonMetadataServices.CreatePropertyInfo<long?>(options, info6);

        // Metadata is declared as IReadOnlyDictionary<string, string>; when reading, the library
        // builds a Dictionary<string, string> for that interface.
        JsonPropertyInfoValues<IReadOnlyDictionary<string, string>> info7 = new JsonPropertyInfoValues<IReadOnlyDictionary<string, string>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ConversationParticipant),
            Converter = null,
            Getter = static obj => ((ConversationParticipant)obj).Metadata,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Metadata",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ConversationParticipant).GetProperty("Metadata", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(IReadOnlyDictionary<string, string>), Type.EmptyTypes, null)
        };
        properties[7] = JsonMetadataServices.CreatePropertyInfo<IReadOnlyDictionary<string, string>>(options, info7);
        // Under nullable-annotation checks a null Metadata is refused, while an empty JSON object
        // is still accepted.
        properties[7].IsGetNullable = false;
        properties[7].IsSetNullable = false;

        // Key has a getter but a null Setter, unlike the others, whose setters throw. With no
        // setter and no creator slot, Key is written out but skipped on reading, so a Key value in
        // the input has no effect on the built participant.
        JsonPropertyInfoValues<string> info8 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ConversationParticipant),
            Converter = null,
            Getter = static obj => ((ConversationParticipant)obj).Key,
            Setter = null,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Key",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ConversationParticipant).GetProperty("Key", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(string), Type.EmptyTypes, null)
        };
        properties[8] = JsonMetadataServices.CreatePropertyInfo<string>(options, info8);
        // Only the getter is marked non-nullable, since there is no setter to mark.
        properties[8].IsGetNullable = false;

        return properties;
    }
}
