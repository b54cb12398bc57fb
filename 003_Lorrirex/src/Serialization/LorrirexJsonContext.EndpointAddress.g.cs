#pragma warning disable CS0618 // Suppress CS0618 warnings for obsolete members in generated code
namespace Lorrirex.Serialization
{
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.Runtime.CompilerServices;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    public sealed partial class LorrirexJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lorrirex.EndpointAddress> Create_EndpointAddress(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A converter registered at runtime in the options takes precedence; when one is
            // found, none of the metadata below is built and only the resolver is stamped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Lorrirex.EndpointAddress>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lorrirex.EndpointAddress> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Lorrirex.EndpointAddress>
                {
                    // Leaving this null means the type has no parameterless creation path, so
                    // deserialization always goes through the three-argument constructor.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Lorrirex.EndpointAddress((string)args[0], (global::Lorrirex.EndpointKind)args[1], (string)args[2]),
                    PropertyMetadataInitializer = _ => EndpointAddressPropInit(options),
                    ConstructorParameterMetadataInitializer = EndpointAddressCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Lorrirex.EndpointAddress).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, types: [typeof(global::System.String), typeof(global::Lorrirex.EndpointKind), typeof(global::System.String)], modifiers: null),
                    SerializeHandler = EndpointAddressSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // Null means no per-type number handling is set, so the options' number handling
                // applies.
                jsonTypeInfo.NumberHandling = null;
            }

            // Stamped on both paths so the contract records this context as its source even when a
            // runtime converter supplied it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] EndpointAddressPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Four properties are described, one more than the constructor's three parameters,
            // because Key is serialized but not passed to the constructor.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Lorrirex.EndpointAddress),
                Converter = null,
                Getter = static obj => ((global::Lorrirex.EndpointAddress)obj).Id,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Lorrirex.EndpointAddress).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.String), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info0);
            // Marked non-nullable on get, so a null Id is treated as a contract violation when
            // nullable annotations are respected by the options.
            properties[0].IsGetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Lorrirex.EndpointKind>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Lorrirex.EndpointAddress),
                Converter = null,
                Getter = static obj => ((global::Lorrirex.EndpointAddress)obj).Kind,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Kind",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Lorrirex.EndpointAddress).GetProperty("Kind", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::Lorrirex.EndpointKind), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Lorrirex.EndpointKind>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Lorrirex.EndpointAddress),
                Converter = null,
                Getter = static obj => ((global::Lorrirex.EndpointAddress)obj).DisplayName,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "DisplayName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Lorrirex.EndpointAddress).GetProperty("DisplayName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.String), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Lorrirex.EndpointAddress),
                Converter = null,
                Getter = static obj => ((global::Lorrirex.EndpointAddress)obj).Key,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Key",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Lorrirex.EndpointAddress).GetProperty("Key", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.String), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info3);
            // Key gets the same non-nullable rule as Id, while Kind and DisplayName leave it
            // unset.
            properties[3].IsGetNullable = false;

            return properties;
        }
        /// <summary>
        /// This fast path writes the object directly without consulting property metadata, so
        /// renaming, adding or reordering a property has to be mirrored here as well as in
        /// EndpointAddressPropInit.
        /// </summary>
        private void EndpointAddressSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Lorrirex.EndpointAddress? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_id, value.Id);
            writer.WritePropertyName(PropName_kind);
            // Kind is written through the EndpointKind contract rather than as a raw number, so
            // any enum converter set on the options applies here too.
            JsonSerializer.Serialize(writer, value.Kind, this.EndpointKind);
            writer.WriteString(PropName_displayName, value.DisplayName);
            // Key is written here even though the constructor takes no key argument; on read it
            // has no setter, so a Key in the input cannot be assigned back.
            writer.WriteString(PropName_key, value.Key);
            writer.WriteEndObject();
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] EndpointAddressCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                // Names are matched against JSON property names to fill constructor arguments; id
                // has no default, so input without it leaves the argument unset.
                Name = "id",
                ParameterType = typeof(global::System.String),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "kind",
                ParameterType = typeof(global::Lorrirex.EndpointKind),
                Position = 1,
                HasDefaultValue = true,
                DefaultValue = global::Lorrirex.EndpointKind.User,
                IsNullable = false,
            },
            new()
            {
                Name = "displayName",
                ParameterType = typeof(global::System.String),
                Position = 2,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
        };
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lorrirex.EndpointKind> EndpointKind
        {
            // The contract is resolved once through Options and cached, so later calls reuse the
            // same instance and honour any resolver customisation on those options.
            get => _EndpointKind ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lorrirex.EndpointKind>)Options.GetTypeInfo(typeof(global::Lorrirex.EndpointKind));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lorrirex.EndpointKind> Create_EndpointKind(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Lorrirex.EndpointKind>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lorrirex.EndpointKind> jsonTypeInfo))
            {
                // Enums use the options-aware enum converter, so a naming or string-enum setting
                // on the options decides whether values are written as names or numbers.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Lorrirex.EndpointKind>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::Lorrirex.EndpointKind>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lorrirex.MessageEnvelope> MessageEnvelope
        {
            get => _MessageEnvelope ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lorrirex.MessageEnvelope>)Options.GetTypeInfo(typeof(global::Lorrirex.MessageEnvelope));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lorrirex.MessageEnvelope> Create_MessageEnvelope(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Lorrirex.MessageEnvelope>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lorrirex.MessageEnvelope> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Lorrirex.MessageEnvelope>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Lorrirex.MessageEnvelope
                    {
                        MessageId = (global::System.String)args[0],
                        ConversationId = (global::System.String)args[1],
                        Sender = (global::Lorrirex.EndpointAddress)args[2],
                        Recipient = (global::Lorrirex.MessageRecipient)args[3],
                        CreatedAt = (global::System.DateTimeOffset)args[4],
                        TimeToLive = (global::System.Nullable<global::System.TimeSpan>)args[5],
                        HopCount = (global::System.Int32)args[6],
                        MaxHops = (global::System.Int32)args[7],
                        Priority = (global::Lorrirex.MessagePriority)args[8],
                        PayloadType = (global::System.String)args[9],
                        Payload = (global::System.Byte[])args[10],
                        PayloadEncoding = (global::Lorrirex.PayloadEncoding)args[11],
                        Signature = (global::System.String)args[12],
                        PreviousMessageId = (global::System.String)args[13],
                        Headers = (global::System.Collections.Generic.IReadOnlyDictionary<global::System.String, global::System.String>)args[14],
                    },
                    PropertyMetadataInitializer = _ => MessageEnvelopePropInit(options),
                    ConstructorParameterMetadataInitializer = MessageEnvelopeCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Lorrirex.MessageEnvelope).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = MessageEnvelopeSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // As for EndpointAddress, number handling falls back to the options.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set on both paths for the same reason as in Create_EndpointAddress.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0618
