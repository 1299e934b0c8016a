#pragma warning disable CS8618
#pragma warning disable CS0162
#pragma warning disable IL2026
#pragma warning disable IL3050

namespace GI_Subtitles.Services.Games
{
    internal sealed partial class GameManifestJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the five-entry property table used by GameStamina's object metadata; each slot is
        /// filled in turn and the whole array is returned, so the array order is the order in which
        /// the properties are described to the serializer.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] GameStaminaPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Sized to match the five slots filled below; adding a property means raising this
            // count as well as adding a slot, or the assignment to the extra index throws.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];
            // Hold is an int?, so it can carry a JSON null. The getter and setter are static
            // lambdas that cast the untyped object, so they must only ever receive GameStamina
            // instances.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?>
            {
                // These flags describe a public, non-virtual property, and the null Converter
                // leaves the choice of int? converter to the options.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GI_Subtitles.Services.Games.GameStamina),
                Converter = null,
                Getter = static obj => ((global::GI_Subtitles.Services.Games.GameStamina)obj).Hold,
                Setter = static (obj, value) => ((global::GI_Subtitles.Services.Games.GameStamina)obj).Hold = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Hold",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GI_Subtitles.Services.Games.GameStamina).GetProperty("Hold", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Binds the description to these options and produces the runtime property object that
            // the serializer stores in the table.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            // Reserve is a nested object; its own shape comes from GameStaminaPool's metadata,
            // resolved through the options rather than from this table.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::GI_Subtitles.Services.Games.GameStaminaPool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GI_Subtitles.Services.Games.GameStamina),
                Converter = null,
                Getter = static obj => ((global::GI_Subtitles.Services.Games.GameStamina)obj).Reserve,
                Setter = static (obj, value) => ((global::GI_Subtitles.Services.Games.GameStamina)obj).Reserve = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Reserve",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GI_Subtitles.Services.Games.GameStamina).GetProperty("Reserve", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::GI_Subtitles.Services.Games.GameStaminaPool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GI_Subtitles.Services.Games.GameStaminaPool),
                Converter = null,
                Getter = static obj => ((global::GI_Subtitles.Services.Games.GameStaminaPool)obj).Name,
                Setter = static (obj, value) => ((global::GI_Subtitles.Services.Games.GameStaminaPool)obj).Name = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GI_Subtitles.Services.Games.GameStaminaPool).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GI_Subtitles.Services.Games.GameStaminaPool),
                Converter = null,
                Getter = static obj => ((global::GI_Subtitles.Services.Games.GameStaminaPool)obj).Max,
                Setter = static (obj, value) => ((global::GI_Subtitles.Services.Games.GameStaminaPool)obj).Max = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Max",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GI_Subtitles.Services.Games.GameStaminaPool).GetProperty("Max", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GI_Subtitles.Services.Games.GameStaminaPool),
                Converter = null,
                Getter = static obj => ((global::GI_Subtitles.Services.Games.GameStaminaPool)obj).RegenSeconds,
                Setter = static (obj, value) => ((global::GI_Subtitles.Services.Games.GameStaminaPool)obj).RegenSeconds = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "RegenSeconds",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GI_Subtitles.Services.Games.GameStaminaPool).GetProperty("RegenSeconds", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            // The caller receives the filled table once, the first time the object metadata needs
            // its properties.
            return properties;
        }
        /// <summary>
        /// Writes a GameStamina directly without walking the property table. The fields go out in a
        /// fixed order, and Reserve is written inline through the pool handler rather than looked
        /// up again.
        /// </summary>
        private void GameStaminaSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::GI_Subtitles.Services.Games.GameStamina value)
        {
            // A null instance becomes the JSON literal null and the method returns before any
            // object brackets, so the caller never sees an empty {}.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // Every WriteStartObject must be matched by the WriteEndObject below; returning early
            // in between would leave the writer in an unbalanced state.
            writer.WriteStartObject();
            writer.WritePropertyName(PropName_hold);
            // Hold goes through JsonSerializer with the NullableInt32 metadata, so a null Hold
            // writes null and a Hold of 3 writes 3.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Hold, NullableInt32);
            writer.WritePropertyName(PropName_reserve);
            // Writes the nested pool through its handler; a null Reserve writes null under the
            // reserve key, because that handler checks for null first.
            GameStaminaPoolSerializeHandler(writer, value.Reserve);
            writer.WriteString(PropName_name, value.Name);
            writer.WriteNumber(PropName_max, value.Max);
            writer.WriteNumber(PropName_regenSeconds, value.RegenSeconds);
            // Closes the GameStamina object that was opened before the first property.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Public entry point for GameStaminaDigits metadata. The first read asks Options for the
        /// type info and the ??= keeps it, so later reads return the same instance.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GI_Subtitles.Services.Games.GameStaminaDigits> GameStaminaDigits
        {
            // The cast is needed because Options.GetTypeInfo returns the non-generic JsonTypeInfo.
            get => _GameStaminaDigits ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GI_Subtitles.Services.Games.GameStaminaDigits>)Options.GetTypeInfo(typeof(global::GI_Subtitles.Services.Games.GameStaminaDigits));
        }

        /// <summary>
        /// Produces GameStaminaDigits metadata for the given options. A converter supplied at
        /// runtime takes priority; otherwise the object description is assembled from the creator,
        /// the property table and the handler.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GI_Subtitles.Services.Games.GameStaminaDigits> Create_GameStaminaDigits(global::System.Text.Json.JsonSerializerOptions options)
        {
            // When this reports true, the returned info already wraps a custom converter and the
            // object description below is not built at all.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::GI_Subtitles.Services.Games.GameStaminaDigits>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GI_Subtitles.Services.Games.GameStaminaDigits> jsonTypeInfo))
            {
                // Collects everything the serializer needs to create, fill and write a
                // GameStaminaDigits.
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::GI_Subtitles.Services.Games.GameStaminaDigits>
                {
                    // Uses the parameterless constructor, and the parameterized creator is null,
                    // so reading JSON makes an empty instance first and then assigns each property
                    // through its setter.
                    ObjectCreator = () => new global::GI_Subtitles.Services.Games.GameStaminaDigits(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => GameStaminaDigitsPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::GI_Subtitles.Services.Games.GameStaminaDigits).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = GameStaminaDigitsSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };

                // Turns the description into the options-bound JsonTypeInfo, which is kept in the
                // out variable so both branches reach the shared tail.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::GI_Subtitles.Services.Games.GameStaminaDigits>(options, objectInfo);
                // A null NumberHandling at the type level leaves the options' own number handling
                // in force for every property.
                jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
            }
            // Set in both branches, including the runtime-converter one, so every returned info
            // records this context as the resolver that produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Builds the four-entry table for GameStaminaDigits, whose properties are all doubles; the
        /// order here is Width, MaxStart, InkLevel, MaxGap, the same order the handler writes them.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] GameStaminaDigitsPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Four slots, one per property filled below.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            // Width is a double with no per-property converter or number handling, so the options
            // decide, for example, whether named values such as NaN are allowed when reading.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GI_Subtitles.Services.Games.GameStaminaDigits),
                Converter = null,
                Getter = static obj => ((global::GI_Subtitles.Services.Games.GameStaminaDigits)obj).Width,
                Setter = static (obj, value) => ((global::GI_Subtitles.Services.Games.GameStaminaDigits)obj).Width = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Width",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GI_Subtitles.Services.Games.GameStaminaDigits).GetProperty("Width", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            // MaxStart follows the same shape as Width: a public double property with static
            // cast-based accessors.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GI_Subtitles.Services.Games.GameStaminaDigits),
                Converter = null,
                Getter = static obj => ((global::GI_Subtitles.Services.Games.GameStaminaDigits)obj).MaxStart,
                Setter = static (obj, value) => ((global::GI_Subtitles.Services.Games.GameStaminaDigits)obj).MaxStart = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "MaxStart",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GI_Subtitles.Services.Games.GameStaminaDigits).GetProperty("MaxStart", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            // InkLevel, again a plain double that is read and written through static lambdas.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GI_Subtitles.Services.Games.GameStaminaDigits),
                Converter = null,
                Getter = static obj => ((global::GI_Subtitles.Services.Games.GameStaminaDigits)obj).InkLevel,
                Setter = static (obj, value) => ((global::GI_Subtitles.Services.Games.GameStaminaDigits)obj).InkLevel = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "InkLevel",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GI_Subtitles.Services.Games.GameStaminaDigits).GetProperty("InkLevel", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            // MaxGap completes the table; its reflection lookup matches on the name "MaxGap" and
            // the type double.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GI_Subtitles.Services.Games.GameStaminaDigits),
                Converter = null,
                Getter = static obj => ((global::GI_Subtitles.Services.Games.GameStaminaDigits)obj).MaxGap,
                Setter = static (obj, value) => ((global::GI_Subtitles.Services.Games.GameStaminaDigits)obj).MaxGap = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "MaxGap",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GI_Subtitles.Services.Games.GameStaminaDigits).GetProperty("MaxGap", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            // Returns the table in the fixed Width, MaxStart, InkLevel, MaxGap order.
            return properties;
        }
        /// <summary>
        /// Writes a GameStaminaDigits as an object of four numbers, or null for a null instance.
        /// </summary>
        private void GameStaminaDigitsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::GI_Subtitles.Services.Games.GameStaminaDigits value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // WriteNumber writes the double's round-trip text, so a Width of 1.5 appears as 1.5; a
            // NaN or infinite value makes the writer throw instead of writing output.
            writer.WriteNumber(PropName_width, value.Width);
            writer.WriteNumber(PropName_maxStart, value.MaxStart);
            writer.WriteNumber(PropName_inkLevel, value.InkLevel);
            writer.WriteNumber(PropName_maxGap, value.MaxGap);
            // Closes the object opened above; all four numbers are always written, even when they
            // are zero.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Cached entry point for GameStaminaPool metadata, filled on the first read through
        /// Options in the same way as GameStaminaDigits.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GI_Subtitles.Services.Games.GameStaminaPool> GameStaminaPool
        {
            get => _GameStaminaPool ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GI_Subtitles.Services.Games.GameStaminaPool>)Options.GetTypeInfo(typeof(global::GI_Subtitles.Services.Games.GameStaminaPool));
        }

        /// <summary>
        /// Builds GameStaminaPool metadata. The GameStamina handler writes pools through
        /// GameStaminaPoolSerializeHandler directly, while other callers reach this through the
        /// cached property.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GI_Subtitles.Services.Games.GameStaminaPool> Create_GameStaminaPool(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A runtime converter registered for GameStaminaPool wins here, and the object
            // description below is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::GI_Subtitles.Services.Games.GameStaminaPool>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GI_Subtitles.Services.Games.GameStaminaPool> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::GI_Subtitles.Services.Games.GameStaminaPool>
                {
                    // Reading JSON creates the pool with its parameterless constructor, then sets
                    // Name, Max and RegenSeconds one at a time.
                    ObjectCreator = () => new global::GI_Subtitles.Services.Games.GameStaminaPool(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => GameStaminaPoolPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::GI_Subtitles.Services.Games.GameStaminaPool).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = GameStaminaPoolSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };

                // Binds the pool description to the options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::GI_Subtitles.Services.Games.GameStaminaPool>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
            }
            // Marks the result as coming from this context in both branches.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Builds the three-entry table for GameStaminaPool in the order Name, Max, RegenSeconds,
        /// which is also the order its handler writes them.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] GameStaminaPoolPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // One slot for each of the three properties filled below.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            // Name is a string, so a JSON null is simply assigned through the setter when reading.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GI_Subtitles.Services.Games.GameStaminaPool),
                Converter = null,
                Getter = static obj => ((global::GI_Subtitles.Services.Games.GameStaminaPool)obj).Name,
                Setter = static (obj, value) => ((global::GI_Subtitles.Services.Games.GameStaminaPool)obj).Name = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GI_Subtitles.Services.Games.GameStaminaPool).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            // Max is a non-nullable int; any reading of a JSON null or a quoted number is left to
            // the options and the default int converter.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GI_Subtitles.Services.Games.GameStaminaPool),
                Converter = null,
                Getter = static obj => ((global::GI_Subtitles.Services.Games.GameStaminaPool)obj).Max,
                Setter = static (obj, value) => ((global::GI_Subtitles.Services.Games.GameStaminaPool)obj).Max = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Max",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GI_Subtitles.Services.Games.GameStaminaPool).GetProperty("Max", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            // RegenSeconds is also an int, read and written through static lambdas that cast to
            // GameStaminaPool.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GI_Subtitles.Services.Games.GameStaminaPool),
                Converter = null,
                Getter = static obj => ((global::GI_Subtitles.Services.Games.GameStaminaPool)obj).RegenSeconds,
                Setter = static (obj, value) => ((global::GI_Subtitles.Services.Games.GameStaminaPool)obj).RegenSeconds = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "RegenSeconds",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GI_Subtitles.Services.Games.GameStaminaPool).GetProperty("RegenSeconds", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            // The table goes back to the deferred initializer in Create_GameStaminaPool.
            return properties;
        }
        /// <summary>
        /// Writes one pool. It is reached through SerializeHandler and also directly from
        /// GameStaminaSerializeHandler for Reserve, so any change to its output affects both.
        /// </summary>
        private void GameStaminaPoolSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::GI_Subtitles.Services.Games.GameStaminaPool value)
        {
            // A null pool writes the null literal; inside a GameStamina this is what appears under
            // the reserve key.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // WriteString writes a null Name as the JSON literal null rather than an empty string.
            writer.WriteString(PropName_name, value.Name);
            // Ints are written as plain numbers, so a Max of 160 and a RegenSeconds of 480 appear
            // as 160 and 480.
            writer.WriteNumber(PropName_max, value.Max);
            writer.WriteNumber(PropName_regenSeconds, value.RegenSeconds);
            // Closes the pool object; Name, Max and RegenSeconds are the only keys it contains.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Cached entry point for GameStaminaScreen metadata, fetched once through Options and kept
        /// in the ??= field.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GI_Subtitles.Services.Games.GameStaminaScreen> GameStaminaScreen
        {
            get => _GameStaminaScreen ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GI_Subtitles.Services.Games.GameStaminaScreen>)Options.GetTypeInfo(typeof(global::GI_Subtitles.Services.Games.GameStaminaScreen));
        }

        /// <summary>
        /// Builds GameStaminaScreen metadata on the same pattern, taking its table from
        /// GameStaminaScreenPropInit and its writer from GameStaminaScreenSerializeHandler.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GI_Subtitles.Services.Games.GameStaminaScreen> Create_GameStaminaScreen(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A converter supplied at runtime for GameStaminaScreen is used as is, and the object
            // description is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::GI_Subtitles.Services.Games.GameStaminaScreen>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GI_Subtitles.Services.Games.GameStaminaScreen> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::GI_Subtitles.Services.Games.GameStaminaScreen>
                {
                    // Screens are read by creating an empty instance with the parameterless
                    // constructor and then filling its properties.
                    ObjectCreator = () => new global::GI_Subtitles.Services.Games.GameStaminaScreen(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => GameStaminaScreenPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::GI_Subtitles.Services.Games.GameStaminaScreen).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = GameStaminaScreenSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };

                // Binds the screen description to the options in the same way as the other types.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::GI_Subtitles.Services.Games.GameStaminaScreen>(options, objectInfo);
                // No type-level number handling, so the options' setting applies to the screen's
                // properties.
                jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
            }
            // Records this context as the originating resolver whichever branch produced the info.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS8618
#pragma warning restore CS0162
#pragma warning restore IL2026
#pragma warning restore IL3050
