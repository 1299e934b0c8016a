#pragma warning disable

/// <summary>
/// Source generated JSON serialization logic for GI_Subtitles. Contains
/// serialization delegates for all types in the app's type graph that
/// are either serialized by the framework runtime, or have <see cref="JsonSerializableAttribute"/>
/// registrations on this context.
/// </summary>
namespace GI_Subtitles.Services.Games
{
    internal sealed partial class GameManifestJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private void GameManifestSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::GI_Subtitles.Services.Games.GameManifest? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            writer.WriteNumber(PropName_schema, value.Schema);
            writer.WriteString(PropName_id, value.Id);
            writer.WriteString(PropName_gameId, value.GameId);
            writer.WriteString(PropName_name, value.Name);
            writer.WriteString(PropName_shortName, value.ShortName);
            writer.WriteString(PropName_publisher, value.Publisher);
            writer.WriteString(PropName_status, value.Status);
            writer.WriteNumber(PropName_order, value.Order);
            writer.WritePropertyName(PropName_aliases);
            StringArraySerializeHandler(writer, value.Aliases);
            writer.WritePropertyName(PropName_legacyIds);
            StringArraySerializeHandler(writer, value.LegacyIds);
            writer.WritePropertyName(PropName_steamAppId);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.SteamAppId, NullableInt64);
            writer.WritePropertyName(PropName_detect);
            GameDetectSerializeHandler(writer, value.Detect);
            writer.WritePropertyName(PropName_desktop);
            GameDesktopSerializeHandler(writer, value.Desktop);
            writer.WritePropertyName(PropName_look);
            GameLookSpecSerializeHandler(writer, value.Look);
            writer.WritePropertyName(PropName_site);
            GameSiteSerializeHandler(writer, value.Site);
            writer.WritePropertyName(PropName_source);
            GameSourceSerializeHandler(writer, value.Source);
            writer.WritePropertyName(PropName_translation);
            GameTranslationSerializeHandler(writer, value.Translation);
            writer.WritePropertyName(PropName_news);
            GameNewsSerializeHandler(writer, value.News);
            writer.WritePropertyName(PropName_stamina);
            GameStaminaSerializeHandler(writer, value.Stamina);
            writer.WritePropertyName(PropName_resets);
            GameResetsSerializeHandler(writer, value.Resets);
            writer.WriteBoolean(PropName_isListed, value.IsListed);
            writer.WriteEndObject();
        }
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GI_Subtitles.Services.Games.GameNews> GameNews
        {
            get => _GameNews ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GI_Subtitles.Services.Games.GameNews>)Options.GetTypeInfo(typeof(global::GI_Subtitles.Services.Games.GameNews));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GI_Subtitles.Services.Games.GameNews> Create_GameNews(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::GI_Subtitles.Services.Games.GameNews>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GI_Subtitles.Services.Games.GameNews> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::GI_Subtitles.Services.Games.GameNews>
                {
                    ObjectCreator = () => new global::GI_Subtitles.Services.Games.GameNews(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => GameNewsPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::GI_Subtitles.Services.Games.GameNews).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = GameNewsSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::GI_Subtitles.Services.Games.GameNews>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] GameNewsPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::GI_Subtitles.Services.Games.GameCodes>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GI_Subtitles.Services.Games.GameNews),
                Converter = null,
                Getter = static obj => ((global::GI_Subtitles.Services.Games.GameNews)obj).Codes,
                Setter = static (obj, value) => ((global::GI_Subtitles.Services.Games.GameNews)obj).Codes = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Codes",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GI_Subtitles.Services.Games.GameNews).GetProperty("Codes", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::GI_Subtitles.Services.Games.GameCodes), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            return properties;
        }

        private void GameNewsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::GI_Subtitles.Services.Games.GameNews? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            writer.WritePropertyName(PropName_codes);
            GameCodesSerializeHandler(writer, value.Codes);
            writer.WriteEndObject();
        }
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GI_Subtitles.Services.Games.GamePacing> GamePacing
        {
            get => _GamePacing ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GI_Subtitles.Services.Games.GamePacing>)Options.GetTypeInfo(typeof(global::GI_Subtitles.Services.Games.GamePacing));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GI_Subtitles.Services.Games.GamePacing> Create_GamePacing(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::GI_Subtitles.Services.Games.GamePacing>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GI_Subtitles.Services.Games.GamePacing> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::GI_Subtitles.Services.Games.GamePacing>
                {
                    ObjectCreator = () => new global::GI_Subtitles.Services.Games.GamePacing(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => GamePacingPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::GI_Subtitles.Services.Games.GamePacing).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = GamePacingSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::GI_Subtitles.Services.Games.GamePacing>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] GamePacingPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<int>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GI_Subtitles.Services.Games.GamePacing),
                Converter = null,
                Getter = static obj => ((global::GI_Subtitles.Services.Games.GamePacing)obj).OcrIntervalMs,
                Setter = static (obj, value) => ((global::GI_Subtitles.Services.Games.GamePacing)obj).OcrIntervalMs = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "OcrIntervalMs",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GI_Subtitles.Services.Games.GamePacing).GetProperty("OcrIntervalMs", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Nullable<int>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<int>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GI_Subtitles.Services.Games.GamePacing),
                Converter = null,
                Getter = static obj => ((global::GI_Subtitles.Services.Games.GamePacing)obj).StabilityWindowFrames,
                Setter = static (obj, value) => ((global::GI_Subtitles.Services.Games.GamePacing)obj).StabilityWindowFrames = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "StabilityWindowFrames",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GI_Subtitles.Services.Games.GamePacing).GetProperty("StabilityWindowFrames", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Nullable<int>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<int>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GI_Subtitles.Services.Games.GamePacing),
                Converter = null,
                Getter = static obj => ((global::GI_Subtitles.Services.Games.GamePacing)obj).StableFramesChain,
                Setter = static (obj, value) => ((global::GI_Subtitles.Services.Games.GamePacing)obj).StableFramesChain = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "StableFramesChain",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GI_Subtitles.Services.Games.GamePacing).GetProperty("StableFramesChain", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Nullable<int>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<int>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GI_Subtitles.Services.Games.GamePacing),
                Converter = null,
                Getter = static obj => ((global::GI_Subtitles.Services.Games.GamePacing)obj).StableFramesDefault,
                Setter = static (obj, value) => ((global::GI_Subtitles.Services.Games.GamePacing)obj).StableFramesDefault = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "StableFramesDefault",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GI_Subtitles.Services.Games.GamePacing).GetProperty("StableFramesDefault", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Nullable<int>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<double>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GI_Subtitles.Services.Games.GamePacing),
                Converter = null,
                Getter = static obj => ((global::GI_Subtitles.Services.Games.GamePacing)obj).ForceOcrAfterSeconds,
                Setter = static (obj, value) => ((global::GI_Subtitles.Services.Games.GamePacing)obj).ForceOcrAfterSeconds = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ForceOcrAfterSeconds",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GI_Subtitles.Services.Games.GamePacing).GetProperty("ForceOcrAfterSeconds", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Nullable<double>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            return properties;
        }

        private void GamePacingSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::GI_Subtitles.Services.Games.GamePacing? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            writer.WritePropertyName(PropName_ocrIntervalMs);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.OcrIntervalMs, NullableInt32);
            writer.WritePropertyName(PropName_stabilityWindowFrames);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.StabilityWindowFrames, NullableInt32);
            writer.WritePropertyName(PropName_stableFramesChain);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.StableFramesChain, NullableInt32);
            writer.WritePropertyName(PropName_stableFramesDefault);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.StableFramesDefault, NullableInt32);
            writer.WritePropertyName(PropName_forceOcrAfterSeconds);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.ForceOcrAfterSeconds, NullableDouble);
            writer.WriteEndObject();
        }
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GI_Subtitles.Services.Games.GameRect> GameRect
        {
            get => _GameRect ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GI_Subtitles.Services.Games.GameRect>)Options.GetTypeInfo(typeof(global::GI_Subtitles.Services.Games.GameRect));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GI_Subtitles.Services.Games.GameRect> Create_GameRect(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::GI_Subtitles.Services.Games.GameRect>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GI_Subtitles.Services.Games.GameRect> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::GI_Subtitles.Services.Games.GameRect>
                {
                    ObjectCreator = () => new global::GI_Subtitles.Services.Games.GameRect(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => GameRectPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::GI_Subtitles.Services.Games.GameRect).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = GameRectSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::GI_Subtitles.Services.Games.GameRect>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] GameRectPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GI_Subtitles.Services.Games.GameRect),
                Converter = null,
                Getter = static obj => ((global::GI_Subtitles.Services.Games.GameRect)obj).X,
                Setter = static (obj, value) => ((global::GI_Subtitles.Services.Games.GameRect)obj).X = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "X",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GI_Subtitles.Services.Games.GameRect).GetProperty("X", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(double), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GI_Subtitles.Services.Games.GameRect),
                Converter = null,
                Getter = static obj => ((global::GI_Subtitles.Services.Games.GameRect)obj).Y,
                Setter = static (obj, value) => ((global::GI_Subtitles.Services.Games.GameRect)obj).Y = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Y",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GI_Subtitles.Services.Games.GameRect).GetProperty("Y", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(double), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GI_Subtitles.Services.Games.GameRect),
                Converter = null,
                Getter = static obj => ((global::GI_Subtitles.Services.Games.GameRect)obj).W,
                Setter = static (obj, value) => ((global::GI_Subtitles.Services.Games.GameRect)obj).W = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "W",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GI_Subtitles.Services.Games.GameRect).GetProperty("W", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(double), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GI_Subtitles.Services.Games.GameRect),
                Converter = null,
                Getter = static obj => ((global::GI_Subtitles.Services.Games.GameRect)obj).H,
                Setter = static (obj, value) => ((global::GI_Subtitles.Services.Games.GameRect)obj).H = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "H",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GI_Subtitles.Services.Games.GameRect).GetProperty("H", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(double), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            return properties;
        }

        private void GameRectSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::GI_Subtitles.Services.Games.GameRect? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            writer.WriteNumber(PropName_x, value.X);
            writer.WriteNumber(PropName_y, value.Y);
            writer.WriteNumber(PropName_w, value.W);
            writer.WriteNumber(PropName_h, value.H);
            writer.WriteEndObject();
        }
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GI_Subtitles.Services.Games.GameRedeemHow> GameRedeemHow
        {
            get => _GameRedeemHow ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GI_Subtitles.Services.Games.GameRedeemHow>)Options.GetTypeInfo(typeof(global::GI_Subtitles.Services.Games.GameRedeemHow));
        }
    }
}
#pragma warning restore
