#pragma warning disable CS0109 // Member does not hide an inherited member; new keyword is not required
#pragma warning disable CS8019 // Unnecessary using directive
#pragma warning restore CS0109
namespace Lorrirex.Serialization
{
    using global::System;
    using global::System.Buffers;
    using global::System.Buffers.Text;
    using global::System.Collections.Generic;
    using global::System.Collections.Immutable;
    using global::System.Globalization;
    using global::System.Runtime.CompilerServices;
    using global::System.Text.Encodings.Web;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Converters;
    using global::System.Text.Json.Serialization.Metadata;
    
    public sealed partial class LorrirexJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lorrirex.Serialization.MessagePriority> Create_MessagePriority(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Lorrirex.Serialization.MessagePriority>(options, out JsonTypeInfo<global::Lorrirex.Serialization.MessagePriority> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Lorrirex.Serialization.MessagePriority>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<Lorrirex.Serialization.MessagePriority>(options));
            }
    
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lorrirex.Serialization.MessageRecipient> MessageRecipient
            => _MessageRecipient ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lorrirex.Serialization.MessageRecipient>)Options.GetTypeInfo(typeof(global::Lorrirex.Serialization.MessageRecipient));
    
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lorrirex.Serialization.MessageRecipient> Create_MessageRecipient(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Lorrirex.Serialization.MessageRecipient>(options, out JsonTypeInfo<global::Lorrirex.Serialization.MessageRecipient> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Lorrirex.Serialization.MessageRecipient>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new Lorrirex.Serialization.MessageRecipient((global::Lorrirex.Serialization.RecipientKind)args[0], (string)args[1]),
                    PropertyMetadataInitializer = _ => MessageRecipientPropInit(options),
                    ConstructorParameterMetadataInitializer = MessageRecipientCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Lorrirex.Serialization.MessageRecipient).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, types: [typeof(global::Lorrirex.Serialization.RecipientKind), typeof(string)], modifiers: null),
                    SerializeHandler = MessageRecipientSerializeHandler
                };
    
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Lorrirex.Serialization.MessageRecipient>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
    
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] MessageRecipientPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Lorrirex.Serialization.RecipientKind>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Lorrirex.Serialization.MessageRecipient),
                Converter = null,
                Getter = static obj => ((global::Lorrirex.Serialization.MessageRecipient)obj).Kind,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Kind",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Lorrirex.Serialization.MessageRecipient).GetProperty(name: "Kind", bindingAttr: (global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance), binder: null, returnType: typeof(global::Lorrirex.Serialization.RecipientKind), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Lorrirex.Serialization.MessageRecipient),
                Converter = null,
                Getter = static obj => ((global::Lorrirex.Serialization.MessageRecipient)obj).Id,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Lorrirex.Serialization.MessageRecipient).GetProperty(name: "Id", bindingAttr: (global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance), binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;
            return properties;
        }
        private void MessageRecipientSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Lorrirex.Serialization.MessageRecipient? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
    
            writer.WriteStartObject();
            writer.WritePropertyName(PropName_kind);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Kind, this.RecipientKind);
            writer.WriteString(PropName_id, value.Id);
            writer.WriteEndObject();
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] MessageRecipientCtorParamInit() => [
            new()
            {
                Name = "kind",
                ParameterType = typeof(global::Lorrirex.Serialization.RecipientKind),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "id",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        ];
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lorrirex.Serialization.PayloadEncoding> PayloadEncoding
            => _PayloadEncoding ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lorrirex.Serialization.PayloadEncoding>)Options.GetTypeInfo(typeof(global::Lorrirex.Serialization.PayloadEncoding));
    
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lorrirex.Serialization.PayloadEncoding> Create_PayloadEncoding(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Lorrirex.Serialization.PayloadEncoding>(options, out JsonTypeInfo<global::Lorrirex.Serialization.PayloadEncoding> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Lorrirex.Serialization.PayloadEncoding>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<Lorrirex.Serialization.PayloadEncoding>(options));
            }
    
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lorrirex.Serialization.PresenceUpdate> PresenceUpdate
            => _PresenceUpdate ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lorrirex.Serialization.PresenceUpdate>)Options.GetTypeInfo(typeof(global::Lorrirex.Serialization.PresenceUpdate));
    
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lorrirex.Serialization.PresenceUpdate> Create_PresenceUpdate(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Lorrirex.Serialization.PresenceUpdate>(options, out JsonTypeInfo<global::Lorrirex.Serialization.PresenceUpdate> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Lorrirex.Serialization.PresenceUpdate>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new Lorrirex.Serialization.PresenceUpdate((string)args[0], (bool)args[1], (global::System.DateTimeOffset)args[2], (global::System.DateTimeOffset?)args[3]),
                    PropertyMetadataInitializer = _ => PresenceUpdatePropInit(options),
                    ConstructorParameterMetadataInitializer = PresenceUpdateCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Lorrirex.Serialization.PresenceUpdate).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, types: [typeof(string), typeof(bool), typeof(global::System.DateTimeOffset), typeof(global::System.DateTimeOffset?)], modifiers: null),
                    SerializeHandler = PresenceUpdateSerializeHandler
                };
    
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Lorrirex.Serialization.PresenceUpdate>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
    
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] PresenceUpdatePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Lorrirex.Serialization.PresenceUpdate),
                Converter = null,
                Getter = static obj => ((global::Lorrirex.Serialization.PresenceUpdate)obj).UserId,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "UserId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Lorrirex.Serialization.PresenceUpdate).GetProperty(name: "UserId", bindingAttr: (global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance), binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Lorrirex.Serialization.PresenceUpdate),
                Converter = null,
                Getter = static obj => ((global::Lorrirex.Serialization.PresenceUpdate)obj).IsOnline,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "IsOnline",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Lorrirex.Serialization.PresenceUpdate).GetProperty(name: "IsOnline", bindingAttr: (global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance), binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Lorrirex.Serialization.PresenceUpdate),
                Converter = null,
                Getter = static obj => ((global::Lorrirex.Serialization.PresenceUpdate)obj).At,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "At",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Lorrirex.Serialization.PresenceUpdate).GetProperty(name: "At", bindingAttr: (global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance), binder: null, returnType: typeof(global::System.DateTimeOffset), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Lorrirex.Serialization.PresenceUpdate),
                Converter = null,
                Getter = static obj => ((global::Lorrirex.Serialization.PresenceUpdate)obj).LastSeenAt,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "LastSeenAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Lorrirex.Serialization.PresenceUpdate).GetProperty(name: "LastSeenAt", bindingAttr: (global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance), binder: null, returnType: typeof(global::System.DateTimeOffset?), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            return properties;
        }
        private void PresenceUpdateSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Lorrirex.Serialization.PresenceUpdate? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
    
            writer.WriteStartObject();
            writer.WriteString(PropName_userId, value.UserId);
            writer.WriteBoolean(PropName_isOnline, value.IsOnline);
            writer.WriteString(PropName_at, value.At);
            writer.WritePropertyName(PropName_lastSeenAt);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.LastSeenAt, this.NullableDateTimeOffset);
            writer.WriteEndObject();
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] PresenceUpdateCtorParamInit() => [
            new()
            {
                Name = "UserId",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "IsOnline",
                ParameterType = typeof(bool),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "At",
                ParameterType = typeof(global::System.DateTimeOffset),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "LastSeenAt",
                ParameterType = typeof(global::System.DateTimeOffset?),
                Position = 3,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
        ];
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lorrirex.Serialization.ReadNotice> ReadNotice
            => _ReadNotice ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lorrirex.Serialization.ReadNotice>)Options.GetTypeInfo(typeof(global::Lorrirex.Serialization.ReadNotice));
    
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lorrirex.Serialization.ReadNotice> Create_ReadNotice(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Lorrirex.Serialization.ReadNotice>(options, out JsonTypeInfo<global::Lorrirex.Serialization.ReadNotice> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Lorrirex.Serialization.ReadNotice>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new Lorrirex.Serialization.ReadNotice((string)args[0], (string)args[1], (long)args[2], (global::System.DateTimeOffset)args[3]),
                    PropertyMetadataInitializer = _ => ReadNoticePropInit(options),
                    ConstructorParameterMetadataInitializer = ReadNoticeCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Lorrirex.Serialization.ReadNotice).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, types: [typeof(string), typeof(string), typeof(long), typeof(global::System.DateTimeOffset)], modifiers: null),
                    SerializeHandler = ReadNoticeSerializeHandler
                };
    
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Lorrirex.Serialization.ReadNotice>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
    
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ReadNoticePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Lorrirex.Serialization.ReadNotice),
                Converter = null,
                Getter = static obj => ((global::Lorrirex.Serialization.ReadNotice)obj).ConversationId,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ConversationId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Lorrirex.Serialization.ReadNotice).GetProperty(name: "ConversationId", bindingAttr: (global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance), binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Lorrirex.Serialization.ReadNotice),
                Converter = null,
                Getter = static obj => ((global::Lorrirex.Serialization.ReadNotice)obj).UserId,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "UserId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Lorrirex.Serialization.ReadNotice).GetProperty(name: "UserId", bindingAttr: (global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance), binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Lorrirex.Serialization.ReadNotice),
                Converter = null,
                Getter = static obj => ((global::Lorrirex.Serialization.ReadNotice)obj).LastReadSequence,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "LastReadSequence",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Lorrirex.Serialization.ReadNotice).GetProperty(name: "LastReadSequence", bindingAttr: (global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance), binder: null, returnType: typeof(long), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Lorrirex.Serialization.ReadNotice),
                Converter = null,
                Getter = static obj => ((global::Lorrirex.Serialization.ReadNotice)obj).At,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "At",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Lorrirex.Serialization.ReadNotice).GetProperty(name: "At", bindingAttr: (global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance), binder: null, returnType: typeof(global::System.DateTimeOffset), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            return properties;
        }
        private void ReadNoticeSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Lorrirex.Serialization.ReadNotice? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
    
            writer.WriteStartObject();
            writer.WriteString(PropName_conversationId, value.ConversationId);
            writer.WriteString(PropName_userId, value.UserId);
            writer.WriteNumber(PropName_lastReadSequence, value.LastReadSequence);
            writer.WriteString(PropName_at, value.At);
            writer.WriteEndObject();
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ReadNoticeCtorParamInit() => [
            new()
            {
                Name = "ConversationId",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "UserId",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "LastReadSequence",
                ParameterType = typeof(long),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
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
}
