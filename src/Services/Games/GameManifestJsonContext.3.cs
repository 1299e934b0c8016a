using System.Text.Json;
using System.Text.Json.Serialization;

namespace GI_Subtitles.Services.Games;

[JsonSourceGenerationOptions(
    ReadCommentHandling = JsonCommentHandling.Skip,
    AllowTrailingCommas = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(GameManifest))]
internal sealed partial class GameManifestJsonContext : JsonSerializerContext;
