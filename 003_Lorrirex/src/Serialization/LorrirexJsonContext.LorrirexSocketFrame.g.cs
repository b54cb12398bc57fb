using System;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Lorrirex.Serialization;

public sealed partial class LorrirexJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
    /// <summary>
    /// Property metadata for LorrirexSocketFrame, in the order the serialize handler writes them. Each
    /// slot's index has to stay in line with the Position of the matching constructor parameter in
    /// LorrirexSocketFrameCtorParamInit, because deserialization fills these members through the
    /// constructor argument array.
    /// </summary>
    private static JsonPropertyInfo[] LorrirexSocketFramePropInit(JsonSerializerOptions options)
    {
        // The array holds ten entries, one per frame member. Adding or removing a member means
        // changing this size, the info blocks, the constructor parameter list and the serialize
        // handler together.
        var properties = new JsonPropertyInfo[10];
        var info0 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Lorrirex.Serialization.LorrirexSocketFrame),
            Converter = null,
            Getter = static obj => ((global::Lorrirex.Serialization.LorrirexSocketFrame)obj).Type,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Type",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Lorrirex.Serialization.LorrirexSocketFrame).GetProperty("Type", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        // Every setter throws, because the members are init-only. Values therefore reach a
        // LorrirexSocketFrame only through the constructor parameters, never through these property
        // infos.
        properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
        // Type is the only frame member marked non-nullable for both reading and writing. Its
        // constructor parameter is likewise the only one with no default value.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        // From here on, every payload member is a nullable reference. A frame normally carries one
        // of them, and the rest stay null.
        var info1 = new JsonPropertyInfoValues<global::Lorrirex.Serialization.LorrirexMessageRecord?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Lorrirex.Serialization.LorrirexSocketFrame),
            Converter = null,
            Getter = static obj => ((global::Lorrirex.Serialization.LorrirexSocketFrame)obj).Message,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Message",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Lorrirex.Serialization.LorrirexSocketFrame).GetProperty("Message", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Lorrirex.Serialization.LorrirexMessageRecord), global::System.Array.Empty<global::System.Type>(), null),
        };
        // No nullability flags are set here or on the later members, so null is accepted for them
        // in both directions.
        properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

        var info2 = new JsonPropertyInfoValues<global::Lorrirex.Serialization.DeliveryReceipt?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Lorrirex.Serialization.LorrirexSocketFrame),
            Converter = null,
            Getter = static obj => ((global::Lorrirex.Serialization.LorrirexSocketFrame)obj).Receipt,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Receipt",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Lorrirex.Serialization.LorrirexSocketFrame).GetProperty("Receipt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Lorrirex.Serialization.DeliveryReceipt), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

        var info3 = new JsonPropertyInfoValues<global::Lorrirex.Serialization.PresenceUpdate?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Lorrirex.Serialization.LorrirexSocketFrame),
            Converter = null,
            Getter = static obj => ((global::Lorrirex.Serialization.LorrirexSocketFrame)obj).Presence,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Presence",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Lorrirex.Serialization.LorrirexSocketFrame).GetProperty("Presence", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Lorrirex.Serialization.PresenceUpdate), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

        var info4 = new JsonPropertyInfoValues<global::Lorrirex.Serialization.TypingNotice?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Lorrirex.Serialization.LorrirexSocketFrame),
            Converter = null,
            Getter = static obj => ((global::Lorrirex.Serialization.LorrirexSocketFrame)obj).Typing,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Typing",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Lorrirex.Serialization.LorrirexSocketFrame).GetProperty("Typing", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Lorrirex.Serialization.TypingNotice), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);

        // Error is a plain string, not a payload object, so it is written with WriteString instead
        // of a nested handler.
        var info5 = new JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Lorrirex.Serialization.LorrirexSocketFrame),
            Converter = null,
            Getter = static obj => ((global::Lorrirex.Serialization.LorrirexSocketFrame)obj).Error,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Error",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Lorrirex.Serialization.LorrirexSocketFrame).GetProperty("Error", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);

        var info6 = new JsonPropertyInfoValues<global::Lorrirex.Serialization.ReadNotice?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Lorrirex.Serialization.LorrirexSocketFrame),
            Converter = null,
            Getter = static obj => ((global::Lorrirex.Serialization.LorrirexSocketFrame)obj).Read,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Read",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Lorrirex.Serialization.LorrirexSocketFrame).GetProperty("Read", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Lorrirex.Serialization.ReadNotice), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);

        // MessageId is also a bare string, like Error and Type.
        var info7 = new JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Lorrirex.Serialization.LorrirexSocketFrame),
            Converter = null,
            Getter = static obj => ((global::Lorrirex.Serialization.LorrirexSocketFrame)obj).MessageId,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "MessageId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Lorrirex.Serialization.LorrirexSocketFrame).GetProperty("MessageId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[7] = JsonMetadataServices.CreatePropertyInfo(options, info7);

        var info8 = new JsonPropertyInfoValues<global::Lorrirex.Serialization.ConversationChangeNotice?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Lorrirex.Serialization.LorrirexSocketFrame),
            Converter = null,
            Getter = static obj => ((global::Lorrirex.Serialization.LorrirexSocketFrame)obj).Conversation,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Conversation",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Lorrirex.Serialization.LorrirexSocketFrame).GetProperty("Conversation", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Lorrirex.Serialization.ConversationChangeNotice), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[8] = JsonMetadataServices.CreatePropertyInfo(options, info8);

        var info9 = new JsonPropertyInfoValues<global::Lorrirex.Serialization.ContactChangeNotice?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Lorrirex.Serialization.LorrirexSocketFrame),
            Converter = null,
            Getter = static obj => ((global::Lorrirex.Serialization.LorrirexSocketFrame)obj).Contact,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Contact",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Lorrirex.Serialization.LorrirexSocketFrame).GetProperty("Contact", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Lorrirex.Serialization.ContactChangeNotice), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[9] = JsonMetadataServices.CreatePropertyInfo(options, info9);

        return properties;
    }

    /// <summary>
    /// This is the fast-path writer. It emits every member in a fixed order and skips none of them,
    /// even when they are null. A frame that holds only a Message still writes all nine other keys,
    /// with null values.
    /// </summary>
    private void LorrirexSocketFrameSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Lorrirex.Serialization.LorrirexSocketFrame? value)
    {
        // A null frame is written as the JSON literal null and not as an empty object.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();

        // The PropName_ fields are written as given, so the wire names come from those fields and
        // not from PropertyName in the metadata above.
        writer.WriteString(PropName_type, value.Type);
        // The property name has to be written before calling the nested handler. Each nested
        // handler writes either a value or null itself, but it never writes the key.
        writer.WritePropertyName(PropName_message);
        LorrirexMessageRecordSerializeHandler(writer, value.Message);
        writer.WritePropertyName(PropName_receipt);
        DeliveryReceiptSerializeHandler(writer, value.Receipt);
        writer.WritePropertyName(PropName_presence);
        PresenceUpdateSerializeHandler(writer, value.Presence);
        writer.WritePropertyName(PropName_typing);
        TypingNoticeSerializeHandler(writer, value.Typing);
        // When Error is null, WriteString with a null string writes a JSON null, so the key is
        // still present.
        writer.WriteString(PropName_error, value.Error);
        writer.WritePropertyName(PropName_read);
        ReadNoticeSerializeHandler(writer, value.Read);
        writer.WriteString(PropName_messageId, value.MessageId);
        writer.WritePropertyName(PropName_conversation);
        ConversationChangeNoticeSerializeHandler(writer, value.Conversation);
        writer.WritePropertyName(PropName_contact);
        ContactChangeNoticeSerializeHandler(writer, value.Contact);

        // This must match the WriteStartObject call above. An early return between the two would
        // leave the writer's output unbalanced.
        writer.WriteEndObject();
    }

    /// <summary>
    /// Constructor parameter metadata for LorrirexSocketFrame. Position N maps to args[N] in the
    /// creator, and Name is matched against the incoming JSON property names. Only Type (position
    /// 0) is required. Every other parameter has a null default, so a frame that leaves out all
    /// payloads still deserializes.
    /// </summary>
    private static JsonParameterInfoValues[] LorrirexSocketFrameCtorParamInit() => new JsonParameterInfoValues[]
    {
        new JsonParameterInfoValues
        {
            // Type has no default value and is not nullable, so it is the one field a frame has to
            // supply.
            Name = "Type",
            ParameterType = typeof(string),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new JsonParameterInfoValues
        {
            Name = "Message",
            ParameterType = typeof(global::Lorrirex.Serialization.LorrirexMessageRecord),
            Position = 1,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        },
        new JsonParameterInfoValues
        {
            Name = "Receipt",
            ParameterType = typeof(global::Lorrirex.Serialization.DeliveryReceipt),
            Position = 2,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        },
        new JsonParameterInfoValues
        {
            Name = "Presence",
            ParameterType = typeof(global::Lorrirex.Serialization.PresenceUpdate),
            Position = 3,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        },
        new JsonParameterInfoValues
        {
            Name = "Typing",
            ParameterType = typeof(global::Lorrirex.Serialization.TypingNotice),
            Position = 4,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        },
        new JsonParameterInfoValues
        {
            Name = "Error",
            ParameterType = typeof(string),
            Position = 5,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        },
        new JsonParameterInfoValues
        {
            Name = "Read",
            ParameterType = typeof(global::Lorrirex.Serialization.ReadNotice),
            Position = 6,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        },
        new JsonParameterInfoValues
        {
            Name = "MessageId",
            ParameterType = typeof(string),
            Position = 7,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        },
        new JsonParameterInfoValues
        {
            Name = "Conversation",
            ParameterType = typeof(global::Lorrirex.Serialization.ConversationChangeNotice),
            Position = 8,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        },
        new JsonParameterInfoValues
        {
            Name = "Contact",
            ParameterType = typeof(global::Lorrirex.Serialization.ContactChangeNotice),
            Position = 9,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        }
    };

    /// <summary>
    /// Metadata for type <see cref="global::Lorrirex.Serialization.LorrirexUser"/>.
    /// </summary>
    public JsonTypeInfo<global::Lorrirex.Serialization.LorrirexUser> LorrirexUser => _LorrirexUser ??= (JsonTypeInfo<global::Lorrirex.Serialization.LorrirexUser>)Options.GetTypeInfo(typeof(global::Lorrirex.Serialization.LorrirexUser));

    /// <summary>
    /// This builds LorrirexUser metadata unless a converter registered at runtime already handles the
    /// type, in which case that converter's info is used instead. Either way, the result is tagged
    /// with this context as its resolver.
    /// </summary>
    private JsonTypeInfo<global::Lorrirex.Serialization.LorrirexUser> Create_LorrirexUser(JsonSerializerOptions options)
    {
        // A runtime converter found in the options takes priority over the generated object
        // contract. When one exists, none of the property or constructor metadata below is used.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Lorrirex.Serialization.LorrirexUser>(options, out JsonTypeInfo<global::Lorrirex.Serialization.LorrirexUser> jsonTypeInfo))
        {
            // LorrirexUser is created through the parameterized-creator path even though the real
            // constructor takes no arguments. The twelve args are assigned to init-only members in
            // an object initializer.
            var objectInfo = new JsonObjectInfoValues<global::Lorrirex.Serialization.LorrirexUser>
            {
                // ObjectCreator is null, so there is no parameterless fallback, and every instance
                // is built from the args array. The indexes 0 to 11 must match the positions in
                // LorrirexUserCtorParamInit. The casts are unchecked: a value type slot (Status, Role,
                // CreatedAt, UpdatedAt) that holds null would throw here. LastSeenAt is the only
                // nullable timestamp.
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::Lorrirex.Serialization.LorrirexUser(){ Id = (string)args[0], DisplayName = (string)args[1], UserName = (string)args[2], Email = (string)args[3], Status = (global::Lorrirex.Serialization.UserStatus)args[4], Role = (global::Lorrirex.Serialization.LorrirexRole)args[5], LastSeenAt = (global::System.DateTimeOffset?)args[6], CreatedAt = (global::System.DateTimeOffset)args[7], UpdatedAt = (global::System.DateTimeOffset)args[8], AvatarBase64 = (string)args[9], AvatarVersion = (string)args[10], Metadata = (global::System.Collections.Generic.IReadOnlyDictionary<string, string>)args[11] },
                PropertyMetadataInitializer = _ => LorrirexUserPropInit(options),
                ConstructorParameterMetadataInitializer = LorrirexUserCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Lorrirex.Serialization.LorrirexUser).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                SerializeHandler = LorrirexUserSerializeHandler
            };

            // The metadata is created with the same options that were passed in, so any
            // per-options settings such as naming policy apply to the property names produced by
            // LorrirexUserPropInit.
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Lorrirex.Serialization.LorrirexUser>(options, objectInfo);
            // Setting NumberHandling to null means no type-level override, so number handling
            // falls back to the options and any per-property settings.
            jsonTypeInfo.NumberHandling = null;
        }

        // This runs on both branches, so even converter-backed infos record this context as their
        // source resolver.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
