/*
 * Supplies System.Text.Json with serialization metadata for the game manifest types and the
 * primitives, arrays and dictionaries they use. A serializer options instance calls the explicit
 * resolver method with a Type, and an exact type comparison picks the matching Create_ builder.
 * The public GetTypeInfo override does not use that list directly: it asks the options object,
 * which reaches this resolver through its own lookup. The two static helpers let a converter
 * registered on the options take over a type: the first matching converter is found, and a
 * converter factory is unwrapped into the concrete converter it produces.
 */
#pragma warning disable
namespace GI_Subtitles.Services.Games
{
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.Collections.Immutable;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Converters;
    using global::System.Text.Json.Serialization.Metadata;
    using global::System.Threading;

    internal sealed partial class GameManifestJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Each get-only property holds the metadata for one manifest type, so a caller can pass
        /// JsonTypeInfo&lt;T&gt; to JsonSerializer directly. Being get-only, these can only be
        /// assigned in a constructor or initializer.
        /// </summary>
        public JsonTypeInfo<GameAnswers> GameAnswers { get; }
        public JsonTypeInfo<GameAnswersInk> GameAnswersInk { get; }
        public JsonTypeInfo<GameAssist> GameAssist { get; }
        public JsonTypeInfo<GameAssistAnchor> GameAssistAnchor { get; }
        public JsonTypeInfo<GameAssistBox> GameAssistBox { get; }
        public JsonTypeInfo<GameAssistCanvas> GameAssistCanvas { get; }
        public JsonTypeInfo<GameAssistChecked> GameAssistChecked { get; }
        public JsonTypeInfo<GameAssistReader> GameAssistReader { get; }
        public JsonTypeInfo<GameAssistScreen> GameAssistScreen { get; }
        public JsonTypeInfo<GameCodes> GameCodes { get; }
        public JsonTypeInfo<GameDesktop> GameDesktop { get; }
        public JsonTypeInfo<GameDetect> GameDetect { get; }
        public JsonTypeInfo<GameDialogueRect> GameDialogueRect { get; }
        public JsonTypeInfo<GameLookSpec> GameLookSpec { get; }
        public JsonTypeInfo<GameManifest> GameManifest { get; }
        public JsonTypeInfo<GameNews> GameNews { get; }
        public JsonTypeInfo<GamePacing> GamePacing { get; }
        public JsonTypeInfo<GameRect> GameRect { get; }
        public JsonTypeInfo<GameRedeemHow> GameRedeemHow { get; }
        public JsonTypeInfo<GameResets> GameResets { get; }
        public JsonTypeInfo<GameResetServer> GameResetServer { get; }
        public JsonTypeInfo<GameSessionCheck> GameSessionCheck { get; }
        public JsonTypeInfo<GameSite> GameSite { get; }
        public JsonTypeInfo<GameSource> GameSource { get; }
        public JsonTypeInfo<GameStamina> GameStamina { get; }
        public JsonTypeInfo<GameStaminaDigits> GameStaminaDigits { get; }
        public JsonTypeInfo<GameStaminaPool> GameStaminaPool { get; }
        public JsonTypeInfo<GameStaminaScreen> GameStaminaScreen { get; }
        public JsonTypeInfo<GameTranslation> GameTranslation { get; }
        public JsonTypeInfo<GameVision> GameVision { get; }

        /// <summary>
        /// Scans options.Converters in list order and returns the first converter whose CanConvert
        /// accepts the type. For example, if entries 0 and 2 both accept double, entry 0 is used.
        /// Null entries are skipped by the null-conditional check. Returns null when no entry
        /// matches.
        /// </summary>
        private static JsonConverter? GetRuntimeConverterForType(Type type, JsonSerializerOptions options)
        {
            for (int i = 0; i < options.Converters.Count; i++)
            {
                JsonConverter? localConverter = options.Converters[i];
                if (localConverter?.CanConvert(type) == true)
                {
                    // CanConvert was already checked just above, so ExpandConverter is told to
                    // skip repeating that check.
                    return ExpandConverter(type, localConverter, options, validateCanConvert: false);
                }
            }
            return null;
        }

        /// <summary>
        /// Turns a converter that may be a factory into one concrete converter for the type. It
        /// unwraps one level only: a factory that returns another factory is rejected rather than
        /// expanded again.
        /// </summary>
        private static JsonConverter ExpandConverter(Type type, JsonConverter converter, JsonSerializerOptions options, bool validateCanConvert = true)
        {
            // The check is on by default. It catches a converter supplied for a type it does not
            // handle before it is used.
            if (validateCanConvert && !converter.CanConvert(type))
            {
                throw new InvalidOperationException(string.Format("The converter '{0}' is not compatible with the type '{1}'.", converter.GetType(), type));
            }

            if (converter is JsonConverterFactory factory)
            {
                converter = factory.CreateConverter(type, options);
                // A null result or a nested factory cannot serialize anything itself, so either
                // one fails immediately instead of surfacing later during a read or write.
                if (converter is null || converter is JsonConverterFactory)
                {
                    throw new InvalidOperationException(string.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
                }
            }

            return converter;
        }

        /// <inheritdoc/>
        public override JsonTypeInfo? GetTypeInfo(Type type)
        {
            // Goes through Options so the options' own resolver chain and its caching apply.
            // TryGetTypeInfo returns null when no metadata is found instead of throwing.
            Options.TryGetTypeInfo(type, out JsonTypeInfo? typeInfo);
            return typeInfo;
        }

        /// <summary>
        /// Matches by exact Type equality, so subclasses and other closed generics are not served.
        /// For example, List&lt;string&gt; or int[] falls through to null. Because each test is an
        /// exact match, reordering the checks does not change results. The options argument is
        /// passed on so each builder produces metadata tied to those options.
        /// </summary>
        JsonTypeInfo? IJsonTypeInfoResolver.GetTypeInfo(Type type, JsonSerializerOptions options)
        {
            if (type == typeof(bool))
            {
                return Create_Boolean(options);
            }

            // bool? is a distinct Type from bool, so each nullable primitive needs its own branch
            // and builder.
            if (type == typeof(bool?))
            {
                return Create_NullableBoolean(options);
            }

            if (type == typeof(double))
            {
                return Create_Double(options);
            }

            if (type == typeof(double?))
            {
                return Create_NullableDouble(options);
            }

            // Array types are separate Types from their element types, so double[] has its own
            // builder apart from double.
            if (type == typeof(double[]))
            {
                return Create_DoubleArray(options);
            }

            if (type == typeof(GameAnswers))
            {
                return Create_GameAnswers(options);
            }

            if (type == typeof(GameAnswersInk))
            {
                return Create_GameAnswersInk(options);
            }

            if (type == typeof(GameAssist))
            {
                return Create_GameAssist(options);
            }

            if (type == typeof(GameAssistAnchor))
            {
                return Create_GameAssistAnchor(options);
            }

            // Only GameAssistAnchor and GameResetServer have array metadata here; an array of any
            // other manifest type returns null.
            if (type == typeof(GameAssistAnchor[]))
            {
                return Create_GameAssistAnchorArray(options);
            }

            if (type == typeof(GameAssistBox))
            {
                return Create_GameAssistBox(options);
            }

            if (type == typeof(GameAssistCanvas))
            {
                return Create_GameAssistCanvas(options);
            }

            if (type == typeof(GameAssistChecked))
            {
                return Create_GameAssistChecked(options);
            }

            if (type == typeof(GameAssistReader))
            {
                return Create_GameAssistReader(options);
            }

            if (type == typeof(GameAssistScreen))
            {
                return Create_GameAssistScreen(options);
            }

            if (type == typeof(GameCodes))
            {
                return Create_GameCodes(options);
            }

            if (type == typeof(GameDesktop))
            {
                return Create_GameDesktop(options);
            }

            if (type == typeof(GameDetect))
            {
                return Create_GameDetect(options);
            }

            if (type == typeof(GameDialogueRect))
            {
                return Create_GameDialogueRect(options);
            }

            if (type == typeof(GameLookSpec))
            {
                return Create_GameLookSpec(options);
            }

            if (type == typeof(GameManifest))
            {
                return Create_GameManifest(options);
            }

            if (type == typeof(GameNews))
            {
                return Create_GameNews(options);
            }

            if (type == typeof(GamePacing))
            {
                return Create_GamePacing(options);
            }

            if (type == typeof(GameRect))
            {
                return Create_GameRect(options);
            }

            if (type == typeof(GameRedeemHow))
            {
                return Create_GameRedeemHow(options);
            }

            if (type == typeof(GameResets))
            {
                return Create_GameResets(options);
            }

            if (type == typeof(GameResetServer))
            {
                return Create_GameResetServer(options);
            }

            if (type == typeof(GameResetServer[]))
            {
                return Create_GameResetServerArray(options);
            }

            if (type == typeof(GameSessionCheck))
            {
                return Create_GameSessionCheck(options);
            }

            if (type == typeof(GameSite))
            {
                return Create_GameSite(options);
            }

            if (type == typeof(GameSource))
            {
                return Create_GameSource(options);
            }

            if (type == typeof(GameStamina))
            {
                return Create_GameStamina(options);
            }

            if (type == typeof(GameStaminaDigits))
            {
                return Create_GameStaminaDigits(options);
            }

            if (type == typeof(GameStaminaPool))
            {
                return Create_GameStaminaPool(options);
            }

            if (type == typeof(GameStaminaScreen))
            {
                return Create_GameStaminaScreen(options);
            }

            if (type == typeof(GameTranslation))
            {
                return Create_GameTranslation(options);
            }

            if (type == typeof(GameVision))
            {
                return Create_GameVision(options);
            }

            // Only these exact closed dictionary types are recognised. A Dictionary<string, int>,
            // or a dictionary with a different key type, gets no metadata from this resolver.
            if (type == typeof(Dictionary<string, GameAssistReader>))
            {
                return Create_DictionaryStringGameAssistReader(options);
            }

            if (type == typeof(Dictionary<string, GameAssistScreen>))
            {
                return Create_DictionaryStringGameAssistScreen(options);
            }

            if (type == typeof(Dictionary<string, string>))
            {
                return Create_DictionaryStringString(options);
            }

            // int and long each come with a nullable form; other integer widths such as short are
            // not listed and resolve to null.
            if (type == typeof(int))
            {
                return Create_Int32(options);
            }

            if (type == typeof(int?))
            {
                return Create_NullableInt32(options);
            }

            if (type == typeof(long))
            {
                return Create_Int64(options);
            }

            if (type == typeof(long?))
            {
                return Create_NullableInt64(options);
            }

            if (type == typeof(string))
            {
                return Create_String(options);
            }

            // string[] is the only reference-element array besides the two manifest arrays above.
            if (type == typeof(string[]))
            {
                return Create_StringArray(options);
            }
            // Null tells the caller that this resolver has no metadata for the type. When
            // resolvers are combined, for example with JsonTypeInfoResolver.Combine, null lets the
            // next resolver in the chain try. If this resolver is used on its own, serializing
            // such a type fails.
            return null;
        }
    }
}
#pragma warning restore
