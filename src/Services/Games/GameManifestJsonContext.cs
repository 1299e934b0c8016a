using System.Text.Json;
using System.Text.Json.Serialization;

namespace GI_Subtitles.Services.Games
{
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true)]
    [JsonSerializable(typeof(GameManifest))]
    internal sealed partial class GameManifestJsonContext : JsonSerializerContext
    {
    }
}
