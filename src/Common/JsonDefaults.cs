using System.Text.Json;

namespace GI_Subtitles.Common
{
    /// <summary>The serializer settings the program's own JSON files share.</summary>
    public static class JsonDefaults
    {
        public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

        public static readonly JsonSerializerOptions Indented = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    }
}
