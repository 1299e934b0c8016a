using System.Text.Json;
using System.Text.Json.Serialization;

namespace GI_Subtitles.Services.Games
{
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,  // camelCase JSONネーミング
        ReadCommentHandling = JsonCommentHandling.Skip,  // JSONファイルのコメントを無視
        AllowTrailingCommas = true)]  // 末尾にカンマを許す(地味に便利)
    [JsonSerializable(typeof(GameManifest))]  // この型のシリアライズ情報を生成する
    internal sealed partial class GameManifestJsonContext : JsonSerializerContext { }
}
