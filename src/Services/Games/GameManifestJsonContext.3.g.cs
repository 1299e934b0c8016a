#pragma warning disable
#nullable enable annotations
#nullable disable warnings

// Suppress warnings about [Obsolete] member usage in generated code.
#pragma warning disable CS0612, CS0618

namespace GI_Subtitles.Services.Games
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "11.0.15.3018")]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::GI_Subtitles.Services.Games.GameManifest))]
    internal sealed partial class GameManifestJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static readonly global::System.Text.Json.JsonSerializerOptions s_defaultOptions = new global::System.Text.Json.JsonSerializerOptions()
        {
            AllowTrailingCommas = true,
            PropertyNamingPolicy = global::System.Text.Json.JsonNamingPolicy.CamelCase,
            ReadCommentHandling = global::System.Text.Json.JsonCommentHandling.Skip,
        };

        /// <summary>
        /// The default <see cref="global::System.Text.Json.Serialization.JsonSerializerContext"/> associated with a default <see cref="global::System.Text.Json.JsonSerializerOptions"/> instance.
        /// </summary>
        public static global::GI_Subtitles.Services.Games.GameManifestJsonContext Default { get; } = new global::GI_Subtitles.Services.Games.GameManifestJsonContext(new global::System.Text.Json.JsonSerializerOptions(s_defaultOptions));

        private static readonly global::System.Text.Json.JsonEncodedText PropName_canvas = global::System.Text.Json.JsonEncodedText.Encode("canvas");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_box = global::System.Text.Json.JsonEncodedText.Encode("box");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_optionRoles = global::System.Text.Json.JsonEncodedText.Encode("optionRoles");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_ink = global::System.Text.Json.JsonEncodedText.Encode("ink");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_pillPad = global::System.Text.Json.JsonEncodedText.Encode("pillPad");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_checked = global::System.Text.Json.JsonEncodedText.Encode("checked");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_level = global::System.Text.Json.JsonEncodedText.Encode("level");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_lineHeight = global::System.Text.Json.JsonEncodedText.Encode("lineHeight");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_screens = global::System.Text.Json.JsonEncodedText.Encode("screens");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_readers = global::System.Text.Json.JsonEncodedText.Encode("readers");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_template = global::System.Text.Json.JsonEncodedText.Encode("template");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_threshold = global::System.Text.Json.JsonEncodedText.Encode("threshold");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_edge = global::System.Text.Json.JsonEncodedText.Encode("edge");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_x = global::System.Text.Json.JsonEncodedText.Encode("x");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_y = global::System.Text.Json.JsonEncodedText.Encode("y");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_w = global::System.Text.Json.JsonEncodedText.Encode("w");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_h = global::System.Text.Json.JsonEncodedText.Encode("h");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_width = global::System.Text.Json.JsonEncodedText.Encode("width");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_height = global::System.Text.Json.JsonEncodedText.Encode("height");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_scale = global::System.Text.Json.JsonEncodedText.Encode("scale");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_version = global::System.Text.Json.JsonEncodedText.Encode("version");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_aspects = global::System.Text.Json.JsonEncodedText.Encode("aspects");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_source = global::System.Text.Json.JsonEncodedText.Encode("source");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_kind = global::System.Text.Json.JsonEncodedText.Encode("kind");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_locate = global::System.Text.Json.JsonEncodedText.Encode("locate");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_screen = global::System.Text.Json.JsonEncodedText.Encode("screen");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_spec = global::System.Text.Json.JsonEncodedText.Encode("spec");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_cap = global::System.Text.Json.JsonEncodedText.Encode("cap");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_vocabulary = global::System.Text.Json.JsonEncodedText.Encode("vocabulary");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_anchors = global::System.Text.Json.JsonEncodedText.Encode("anchors");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_redeemUrl = global::System.Text.Json.JsonEncodedText.Encode("redeemUrl");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_redeemHow = global::System.Text.Json.JsonEncodedText.Encode("redeemHow");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_dialogue = global::System.Text.Json.JsonEncodedText.Encode("dialogue");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_answer = global::System.Text.Json.JsonEncodedText.Encode("answer");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_pacing = global::System.Text.Json.JsonEncodedText.Encode("pacing");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_vision = global::System.Text.Json.JsonEncodedText.Encode("vision");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_sessionCheck = global::System.Text.Json.JsonEncodedText.Encode("sessionCheck");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_dialogueContext = global::System.Text.Json.JsonEncodedText.Encode("dialogueContext");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_upstreamTextMap = global::System.Text.Json.JsonEncodedText.Encode("upstreamTextMap");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_displayModeTip = global::System.Text.Json.JsonEncodedText.Encode("displayModeTip");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_playerNameTokens = global::System.Text.Json.JsonEncodedText.Encode("playerNameTokens");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_staminaScreen = global::System.Text.Json.JsonEncodedText.Encode("staminaScreen");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_assist = global::System.Text.Json.JsonEncodedText.Encode("assist");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_answers = global::System.Text.Json.JsonEncodedText.Encode("answers");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_processNames = global::System.Text.Json.JsonEncodedText.Encode("processNames");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_windowTitles = global::System.Text.Json.JsonEncodedText.Encode("windowTitles");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_requireTitle = global::System.Text.Json.JsonEncodedText.Encode("requireTitle");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_text = global::System.Text.Json.JsonEncodedText.Encode("text");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_accent = global::System.Text.Json.JsonEncodedText.Encode("accent");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_accentDark = global::System.Text.Json.JsonEncodedText.Encode("accentDark");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_glow = global::System.Text.Json.JsonEncodedText.Encode("glow");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_signal = global::System.Text.Json.JsonEncodedText.Encode("signal");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_ambience = global::System.Text.Json.JsonEncodedText.Encode("ambience");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_elementHues = global::System.Text.Json.JsonEncodedText.Encode("elementHues");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_schema = global::System.Text.Json.JsonEncodedText.Encode("schema");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_id = global::System.Text.Json.JsonEncodedText.Encode("id");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_gameId = global::System.Text.Json.JsonEncodedText.Encode("gameId");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_name = global::System.Text.Json.JsonEncodedText.Encode("name");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_shortName = global::System.Text.Json.JsonEncodedText.Encode("shortName");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_publisher = global::System.Text.Json.JsonEncodedText.Encode("publisher");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_status = global::System.Text.Json.JsonEncodedText.Encode("status");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_order = global::System.Text.Json.JsonEncodedText.Encode("order");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_aliases = global::System.Text.Json.JsonEncodedText.Encode("aliases");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_legacyIds = global::System.Text.Json.JsonEncodedText.Encode("legacyIds");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_steamAppId = global::System.Text.Json.JsonEncodedText.Encode("steamAppId");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_detect = global::System.Text.Json.JsonEncodedText.Encode("detect");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_desktop = global::System.Text.Json.JsonEncodedText.Encode("desktop");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_look = global::System.Text.Json.JsonEncodedText.Encode("look");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_site = global::System.Text.Json.JsonEncodedText.Encode("site");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_translation = global::System.Text.Json.JsonEncodedText.Encode("translation");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_news = global::System.Text.Json.JsonEncodedText.Encode("news");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_stamina = global::System.Text.Json.JsonEncodedText.Encode("stamina");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_resets = global::System.Text.Json.JsonEncodedText.Encode("resets");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_isListed = global::System.Text.Json.JsonEncodedText.Encode("isListed");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_codes = global::System.Text.Json.JsonEncodedText.Encode("codes");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_ocrIntervalMs = global::System.Text.Json.JsonEncodedText.Encode("ocrIntervalMs");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_stabilityWindowFrames = global::System.Text.Json.JsonEncodedText.Encode("stabilityWindowFrames");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_stableFramesChain = global::System.Text.Json.JsonEncodedText.Encode("stableFramesChain");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_stableFramesDefault = global::System.Text.Json.JsonEncodedText.Encode("stableFramesDefault");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_forceOcrAfterSeconds = global::System.Text.Json.JsonEncodedText.Encode("forceOcrAfterSeconds");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_path = global::System.Text.Json.JsonEncodedText.Encode("path");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_unlock = global::System.Text.Json.JsonEncodedText.Encode("unlock");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_servers = global::System.Text.Json.JsonEncodedText.Encode("servers");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_dailyHour = global::System.Text.Json.JsonEncodedText.Encode("dailyHour");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_weeklyDay = global::System.Text.Json.JsonEncodedText.Encode("weeklyDay");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_utcOffset = global::System.Text.Json.JsonEncodedText.Encode("utcOffset");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_blackSeconds = global::System.Text.Json.JsonEncodedText.Encode("blackSeconds");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_unmatchedReads = global::System.Text.Json.JsonEncodedText.Encode("unmatchedReads");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_quietSeconds = global::System.Text.Json.JsonEncodedText.Encode("quietSeconds");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_hub = global::System.Text.Json.JsonEncodedText.Encode("hub");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_guideKey = global::System.Text.Json.JsonEncodedText.Encode("guideKey");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_guessName = global::System.Text.Json.JsonEncodedText.Encode("guessName");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_mark = global::System.Text.Json.JsonEncodedText.Encode("mark");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_motif = global::System.Text.Json.JsonEncodedText.Encode("motif");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_host = global::System.Text.Json.JsonEncodedText.Encode("host");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_repo = global::System.Text.Json.JsonEncodedText.Encode("repo");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_branch = global::System.Text.Json.JsonEncodedText.Encode("branch");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_keySpace = global::System.Text.Json.JsonEncodedText.Encode("keySpace");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_hold = global::System.Text.Json.JsonEncodedText.Encode("hold");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_reserve = global::System.Text.Json.JsonEncodedText.Encode("reserve");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_max = global::System.Text.Json.JsonEncodedText.Encode("max");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_regenSeconds = global::System.Text.Json.JsonEncodedText.Encode("regenSeconds");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_maxStart = global::System.Text.Json.JsonEncodedText.Encode("maxStart");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_inkLevel = global::System.Text.Json.JsonEncodedText.Encode("inkLevel");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_maxGap = global::System.Text.Json.JsonEncodedText.Encode("maxGap");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_icon = global::System.Text.Json.JsonEncodedText.Encode("icon");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_search = global::System.Text.Json.JsonEncodedText.Encode("search");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_scales = global::System.Text.Json.JsonEncodedText.Encode("scales");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_minIconScore = global::System.Text.Json.JsonEncodedText.Encode("minIconScore");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_digits = global::System.Text.Json.JsonEncodedText.Encode("digits");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_minTextScore = global::System.Text.Json.JsonEncodedText.Encode("minTextScore");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_sampleSeconds = global::System.Text.Json.JsonEncodedText.Encode("sampleSeconds");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_confirmations = global::System.Text.Json.JsonEncodedText.Encode("confirmations");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_refillConfirmations = global::System.Text.Json.JsonEncodedText.Encode("refillConfirmations");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_targets = global::System.Text.Json.JsonEncodedText.Encode("targets");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_sources = global::System.Text.Json.JsonEncodedText.Encode("sources");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_classifier = global::System.Text.Json.JsonEncodedText.Encode("classifier");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_stripsSpeakerNameDecoration = global::System.Text.Json.JsonEncodedText.Encode("stripsSpeakerNameDecoration");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_subtitlePadVertical = global::System.Text.Json.JsonEncodedText.Encode("subtitlePadVertical");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_ocrJunkFilter = global::System.Text.Json.JsonEncodedText.Encode("ocrJunkFilter");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_sideRowFilter = global::System.Text.Json.JsonEncodedText.Encode("sideRowFilter");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_dialogueEvidence = global::System.Text.Json.JsonEncodedText.Encode("dialogueEvidence");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_fadedReadFilter = global::System.Text.Json.JsonEncodedText.Encode("fadedReadFilter");
    }
}
#pragma warning restore CS0612, CS0618
#nullable restore
