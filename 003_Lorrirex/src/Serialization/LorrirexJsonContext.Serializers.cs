/*
 * Supplies System.Text.Json metadata and fast writers for message-delivery and conversation types,
 * using the web defaults, so these types can be serialized without reflecting over their shapes at
 * run time. Each public property fetches its type's JsonTypeInfo from Options on first read and
 * keeps it in a backing field; Options routes that request to the matching private Create_ method.
 * That method either uses a converter supplied on the options or builds the metadata itself. For
 * DeliveryReceipt, three pieces must stay aligned: the property list, the constructor-parameter
 * list whose positions index the constructor's argument array, and the hand-ordered writer.
 */
using System;
using System.CodeDom.Compiler;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Lorrirex.Serialization
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.42308")]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(global::System.Text.Json.JsonSerializerDefaults.Web)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Lorrirex.LorrirexSocketFrame))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Lorrirex.MessageEnvelope))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Lorrirex.Storage.LorrirexMessageRecord))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Lorrirex.Transport.Http.LorrirexBootstrapResponse))]
    public sealed partial class LorrirexJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Cached metadata for the ConversationParticipantStatus enum. The ConversationParticipant
        /// writer passes it when writing the participant's Status.
        /// </summary>
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lorrirex.ConversationParticipantStatus> ConversationParticipantStatus
        {
            // On the first read the backing field is null, so Options is asked for the type info,
            // which is built through this context's Create_ method, and the result is stored.
            // Later reads return the stored instance. The cast is needed because GetTypeInfo
            // returns the non-generic JsonTypeInfo.
            get => _ConversationParticipantStatus ?? (_ConversationParticipantStatus = (System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lorrirex.ConversationParticipantStatus>)Options.GetTypeInfo(typeof(global::Lorrirex.ConversationParticipantStatus)));
        }

        /// <summary>
        /// Builds the enum metadata for ConversationParticipantStatus when Options first requests
        /// it.
        /// </summary>
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lorrirex.ConversationParticipantStatus> Create_ConversationParticipantStatus(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A converter registered on the options for this type at run time takes precedence,
            // and its type info is used as is.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Lorrirex.ConversationParticipantStatus>(options, out JsonTypeInfo<global::Lorrirex.ConversationParticipantStatus> jsonTypeInfo))
            {
                // Otherwise the built-in enum converter handles values, which by default reads and
                // writes the enum's underlying integer.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Lorrirex.ConversationParticipantStatus>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::Lorrirex.ConversationParticipantStatus>(options));
            }
            // Both branches tag the result with this context as the resolver that produced it, so
            // the serializer can tell that the metadata came from here.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Cached metadata for ConversationRole. The participant writer uses it for the Role
        /// property.
        /// </summary>
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lorrirex.ConversationRole> ConversationRole
        {
            // Uses the same fetch-and-store pattern as ConversationParticipantStatus: a null
            // backing field triggers one GetTypeInfo call.
            get => _ConversationRole ?? (_ConversationRole = (System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lorrirex.ConversationRole>)Options.GetTypeInfo(typeof(global::Lorrirex.ConversationRole)));
        }

        /// <summary>
        /// Follows the same shape as Create_ConversationParticipantStatus: a runtime converter is
        /// checked first, and the built-in enum converter is the fallback.
        /// </summary>
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lorrirex.ConversationRole> Create_ConversationRole(global::System.Text.Json.JsonSerializerOptions options)
        {
            // If the options carry a converter for ConversationRole, its metadata is used, and the
            // enum converter below is never created.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Lorrirex.ConversationRole>(options, out JsonTypeInfo<global::Lorrirex.ConversationRole> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Lorrirex.ConversationRole>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::Lorrirex.ConversationRole>(options));
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Cached metadata for the ConversationVisibility enum, fetched through Options on first
        /// read.
        /// </summary>
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lorrirex.ConversationVisibility> ConversationVisibility
        {
            get => _ConversationVisibility ?? (_ConversationVisibility = (System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lorrirex.ConversationVisibility>)Options.GetTypeInfo(typeof(global::Lorrirex.ConversationVisibility)));
        }

        /// <summary>
        /// Builds the ConversationVisibility enum metadata, preferring a converter supplied on the
        /// options.
        /// </summary>
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lorrirex.ConversationVisibility> Create_ConversationVisibility(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Lorrirex.ConversationVisibility>(options, out JsonTypeInfo<global::Lorrirex.ConversationVisibility> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Lorrirex.ConversationVisibility>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::Lorrirex.ConversationVisibility>(options));
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Cached object metadata for DeliveryReceipt. DeliveryReceiptSerializeHandler is
        /// registered on it as the fast writer.
        /// </summary>
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lorrirex.DeliveryReceipt> DeliveryReceipt
        {
            get => _DeliveryReceipt ?? (_DeliveryReceipt = (System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lorrirex.DeliveryReceipt>)Options.GetTypeInfo(typeof(global::Lorrirex.DeliveryReceipt)));
        }

        /// <summary>
        /// Builds the DeliveryReceipt metadata. Reading goes through the nine-argument constructor,
        /// because every property is init-only and its setter lambda throws.
        /// </summary>
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lorrirex.DeliveryReceipt> Create_DeliveryReceipt(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Lorrirex.DeliveryReceipt>(options, out JsonTypeInfo<global::Lorrirex.DeliveryReceipt> jsonTypeInfo))
            {
                // Gathers how to create, read and write a DeliveryReceipt. CreateObjectInfo below
                // combines these pieces into one type info.
                var objectInfo = new JsonObjectInfoValues<global::Lorrirex.DeliveryReceipt>
                {
                    // There is no parameterless creator, so the deserializer collects every value
                    // first and then calls the parameterized creator once. Argument i is cast to
                    // the type at Position i in DeliveryReceiptCtorParamInit; for example, args[1]
                    // holds Status and args[6] holds Sequence. Reordering one list without the
                    // other breaks reading. The property initializer captures options, so the
                    // property infos are built against the same options instance.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Lorrirex.DeliveryReceipt((string)args[0], (global::Lorrirex.DeliveryStatus)args[1], (global::Lorrirex.EndpointAddress)args[2], (global::System.DateTimeOffset)args[3], (string)args[4], (string)args[5], (long?)args[6], (long?)args[7], (long?)args[8]),
                    PropertyMetadataInitializer = _ => DeliveryReceiptPropInit(options),
                    ConstructorParameterMetadataInitializer = DeliveryReceiptCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(DeliveryReceipt).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, new Type[] { typeof(string), typeof(DeliveryStatus), typeof(EndpointAddress), typeof(DateTimeOffset), typeof(string), typeof(string), typeof(long?), typeof(long?), typeof(long?) }, modifiers: null),
                    SerializeHandler = DeliveryReceiptSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // A null value here means no type-level number handling, so the setting on the
                // options applies. Under the web defaults that setting lets numbers be read from
                // JSON strings, so "5" is accepted for Sequence.
                jsonTypeInfo.NumberHandling = default;
            }
            // The result is tagged with this context in both branches, as with the enum metadata.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Builds one JsonPropertyInfo per DeliveryReceipt property, at indexes 0 to 8 in the same
        /// order as the constructor parameters. The matching names let the deserializer pair each
        /// property with its constructor argument.
        /// </summary>
        private static JsonPropertyInfo[] DeliveryReceiptPropInit(JsonSerializerOptions options)
        {
            // The length must equal the number of blocks below, or a slot would stay null.
            var properties = new JsonPropertyInfo[9];
            // Each setter throws because the property is init-only; values read from JSON arrive
            // through the constructor instead. JsonPropertyName is null, so the JSON name comes
            // from PropertyName after the options' naming policy, which is camelCase under the web
            // defaults. AttributeProviderFactory finds the property by name and type through
            // reflection, and only when attribute data is requested.
            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Lorrirex.DeliveryReceipt),
                Converter = null,
                Getter = static obj => ((global::Lorrirex.DeliveryReceipt)obj).MessageId,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "MessageId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(DeliveryReceipt).GetProperty("MessageId", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, typeof(string), Array.Empty<Type>(), modifiers: null)
            };
            // MessageId is a non-nullable string, so its getter and setter are both flagged as not
            // accepting null. The serializer enforces these flags only when the options ask it to
            // respect nullable annotations.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            // Status has the DeliveryStatus enum type. Converter is null, so its converter comes
            // from the DeliveryStatus metadata resolved through the options.
            var info1 = new JsonPropertyInfoValues<global::Lorrirex.DeliveryStatus>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Lorrirex.DeliveryReceipt),
                Converter = null,
                Getter = static obj => ((global::Lorrirex.DeliveryReceipt)obj).Status,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Status",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(DeliveryReceipt).GetProperty("Status", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, typeof(DeliveryStatus), Array.Empty<Type>(), modifiers: null)
            };
            // No nullability flags are set, because Status is a value type and cannot be null.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            // ReportedBy is a nested EndpointAddress object, and its converter is resolved through
            // the options.
            var info2 = new JsonPropertyInfoValues<global::Lorrirex.EndpointAddress>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Lorrirex.DeliveryReceipt),
                Converter = null,
                Getter = static obj => ((global::Lorrirex.DeliveryReceipt)obj).ReportedBy,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ReportedBy",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(DeliveryReceipt).GetProperty("ReportedBy", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, typeof(EndpointAddress), Array.Empty<Type>(), modifiers: null)
            };
            // Like MessageId, ReportedBy is marked non-nullable for both reading and writing.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            // ReportedAt is a DateTimeOffset value type, so it carries no nullability flags.
            var info3 = new JsonPropertyInfoValues<global::System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Lorrirex.DeliveryReceipt),
                Converter = null,
                Getter = static obj => ((global::Lorrirex.DeliveryReceipt)obj).ReportedAt,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ReportedAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(DeliveryReceipt).GetProperty("ReportedAt", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, typeof(DateTimeOffset), Array.Empty<Type>(), modifiers: null)
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            // TransportName is a nullable string, so, unlike MessageId, no non-null flags follow
            // its creation.
            var info4 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Lorrirex.DeliveryReceipt),
                Converter = null,
                Getter = static obj => ((global::Lorrirex.DeliveryReceipt)obj).TransportName,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "TransportName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(DeliveryReceipt).GetProperty("TransportName", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, typeof(string), Array.Empty<Type>(), modifiers: null)
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            // Reason is also a nullable string and gets no non-null flags.
            var info5 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Lorrirex.DeliveryReceipt),
                Converter = null,
                Getter = static obj => ((global::Lorrirex.DeliveryReceipt)obj).Reason,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Reason",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(DeliveryReceipt).GetProperty("Reason", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, typeof(string), Array.Empty<Type>(), modifiers: null)
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

            // Sequence, Revision and PreviousRevision are long? values. A JSON null leaves the
            // value null.
            var info6 = new JsonPropertyInfoValues<long?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Lorrirex.DeliveryReceipt),
                Converter = null,
                Getter = static obj => ((global::Lorrirex.DeliveryReceipt)obj).Sequence,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Sequence",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(DeliveryReceipt).GetProperty("Sequence", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, typeof(long?), Array.Empty<Type>(), modifiers: null)
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);

            // Revision follows the same long? pattern as Sequence.
            var info7 = new JsonPropertyInfoValues<long?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Lorrirex.DeliveryReceipt),
                Converter = null,
                Getter = static obj => ((global::Lorrirex.DeliveryReceipt)obj).Revision,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Revision",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(DeliveryReceipt).GetProperty("Revision", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, typeof(long?), Array.Empty<Type>(), modifiers: null)
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);

            // PreviousRevision is the last of the nine properties and fills index 8.
            var info8 = new JsonPropertyInfoValues<long?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Lorrirex.DeliveryReceipt),
                Converter = null,
                Getter = static obj => ((global::Lorrirex.DeliveryReceipt)obj).PreviousRevision,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "PreviousRevision",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(DeliveryReceipt).GetProperty("PreviousRevision", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, typeof(long?), Array.Empty<Type>(), modifiers: null)
            };
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);
            // The array order sets the property order for the general metadata path; the fast
            // writer below repeats this order by hand.
            return properties;
        }

        /// <summary>
        /// Fast writer for DeliveryReceipt. It writes all nine properties in declaration order,
        /// including those whose value is null. Each name comes from a PropName_ field, not from
        /// the naming policy at call time.
        /// </summary>
        private void DeliveryReceiptSerializeHandler(Utf8JsonWriter writer, global::Lorrirex.DeliveryReceipt? value)
        {
            // A null receipt is written as a JSON null rather than as an empty object.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            // A null MessageId is written as a JSON null by this WriteString overload.
            writer.WriteString(PropName_messageId, value.MessageId);
            writer.WritePropertyName(PropName_status);
            // Status goes through the full serializer with the cached DeliveryStatus metadata, so
            // a custom enum converter on the options applies here too.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Status, this.DeliveryStatus);
            writer.WritePropertyName(PropName_reportedBy);
            // The EndpointAddress writer emits only the value, which is why the property name is
            // written first.
            EndpointAddressSerializeHandler(writer, value.ReportedBy);
            // DateTimeOffset is written as an ISO 8601 string, and the offset is kept; for
            // example, a +02:00 offset stays in the output.
            writer.WriteString(PropName_reportedAt, value.ReportedAt);
            // TransportName and Reason may be null, in which case they appear as a JSON null.
            writer.WriteString(PropName_transportName, value.TransportName);
            writer.WriteString(PropName_reason, value.Reason);
            writer.WritePropertyName(PropName_sequence);
            // Nullable longs use the NullableInt64 metadata, so a null Sequence writes null and 42
            // writes the number 42.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Sequence, NullableInt64);
            writer.WritePropertyName(PropName_revision);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Revision, NullableInt64);
            writer.WritePropertyName(PropName_previousRevision);
            // PreviousRevision takes the same path; for example, Revision 7 with a null
            // PreviousRevision writes 7 and then null.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.PreviousRevision, NullableInt64);
            // Closes the object opened by WriteStartObject. The null branch returned early, so
            // opens and closes stay balanced.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Constructor parameter descriptions for DeliveryReceipt. Each Position matches the args
        /// index in the constructor lambda and the index in DeliveryReceiptPropInit.
        /// </summary>
        private static JsonParameterInfoValues[] DeliveryReceiptCtorParamInit() =>
        [
            new()
            {
                // The first four parameters declare no default value. The remaining five default
                // to null, so JSON that omits TransportName, Reason, Sequence, Revision or
                // PreviousRevision still builds a receipt with those set to null.
                Name = "MessageId",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Status",
                ParameterType = typeof(global::Lorrirex.DeliveryStatus),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "ReportedBy",
                ParameterType = typeof(global::Lorrirex.EndpointAddress),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "ReportedAt",
                ParameterType = typeof(global::System.DateTimeOffset),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "TransportName",
                ParameterType = typeof(string),
                Position = 4,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Reason",
                ParameterType = typeof(string),
                Position = 5,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Sequence",
                ParameterType = typeof(long?),
                Position = 6,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Revision",
                ParameterType = typeof(long?),
                Position = 7,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "PreviousRevision",
                ParameterType = typeof(long?),
                Position = 8,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
        ];

        /// <summary>
        /// Cached metadata for the DeliveryStatus enum, which the receipt writer uses for Status.
        /// </summary>
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lorrirex.DeliveryStatus> DeliveryStatus
        {
            get => _DeliveryStatus ?? (_DeliveryStatus = (System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lorrirex.DeliveryStatus>)Options.GetTypeInfo(typeof(global::Lorrirex.DeliveryStatus)));
        }

        /// <summary>
        /// Builds the DeliveryStatus enum metadata with the same runtime-converter check as the
        /// other enums.
        /// </summary>
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lorrirex.DeliveryStatus> Create_DeliveryStatus(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A converter supplied on the options for DeliveryStatus replaces the built-in enum
            // converter.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Lorrirex.DeliveryStatus>(options, out JsonTypeInfo<global::Lorrirex.DeliveryStatus> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Lorrirex.DeliveryStatus>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::Lorrirex.DeliveryStatus>(options));
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Cached metadata for EndpointAddress, resolved through Options on first read like the
        /// other properties.
        /// </summary>
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lorrirex.EndpointAddress> EndpointAddress
        {
            get => _EndpointAddress ?? (_EndpointAddress = (System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lorrirex.EndpointAddress>)Options.GetTypeInfo(typeof(global::Lorrirex.EndpointAddress)));
        }

        /// <summary>
        /// Fast writer for ConversationParticipant. It writes nine properties in a fixed order. The
        /// endpoint and the metadata dictionary go to their own writers, and the enums and nullable
        /// values go through cached metadata.
        /// </summary>
        private void ConversationParticipantSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Lorrirex.ConversationParticipant? value)
        {
            // A null participant is written as a JSON null.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            writer.WritePropertyName(PropName_endpoint);
            // EndpointAddressSerializeHandler writes only the value, which is why the property
            // name goes first.
            EndpointAddressSerializeHandler(writer, value.Endpoint);
            writer.WritePropertyName(PropName_role);
            // Role and Status are written through their enum metadata, so converters on the
            // options still apply.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Role, ConversationRole);
            writer.WritePropertyName(PropName_status);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Status, ConversationParticipantStatus);
            // JoinedAt is a non-nullable DateTimeOffset and is written directly as a string.
            writer.WriteString(PropName_joinedAt, value.JoinedAt);
            writer.WritePropertyName(PropName_removedAt);
            // RemovedAt uses the NullableDateTimeOffset metadata and writes null when unset, or a
            // date string otherwise.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.RemovedAt, NullableDateTimeOffset);
            // A null LastReadMessageId becomes a JSON null.
            writer.WriteString(PropName_lastReadMessageId, value.LastReadMessageId);
            writer.WritePropertyName(PropName_lastReadSequence);
            // LastReadSequence is a long? and is written as a number or null.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.LastReadSequence, NullableInt64);
            writer.WritePropertyName(PropName_metadata);
            // Metadata is an IReadOnlyDictionary<string, string>, and its own handler writes the
            // value.
            IReadOnlyDictionaryStringStringSerializeHandler(writer, value.Metadata);
            // Key is written last. It has no entry in ConversationParticipantCtorParamInit, so it
            // appears in the output without being one of the values used to build a participant on
            // read.
            writer.WriteString(PropName_key, value.Key);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Initializer descriptions for ConversationParticipant. IsMemberInitializer marks each
        /// entry as a property set through an object initializer rather than a constructor
        /// argument, and Position indexes the collected argument array.
        /// </summary>
        private static JsonParameterInfoValues[] ConversationParticipantCtorParamInit() =>
        [
            new()
            {
                // Endpoint, Role, Status, JoinedAt and Metadata are marked non-nullable, while
                // RemovedAt, LastReadMessageId and LastReadSequence accept null. No entry declares
                // a default value.
                Name = "Endpoint",
                ParameterType = typeof(global::Lorrirex.EndpointAddress),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Role",
                ParameterType = typeof(global::Lorrirex.ConversationRole),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Status",
                ParameterType = typeof(global::Lorrirex.ConversationParticipantStatus),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "JoinedAt",
                ParameterType = typeof(global::System.DateTimeOffset),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "RemovedAt",
                ParameterType = typeof(global::System.DateTimeOffset?),
                Position = 4,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "LastReadMessageId",
                ParameterType = typeof(string),
                Position = 5,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "LastReadSequence",
                ParameterType = typeof(long?),
                Position = 6,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Metadata",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, string>),
                Position = 7,
                IsNullable = false,
                IsMemberInitializer = true,
            },
        ];
    }
}
