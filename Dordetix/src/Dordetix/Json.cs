using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dordetix;

/// <summary>Lectura tolerante del JSON del hub: un campo que falta o no tiene el tipo esperado da null.</summary>
public static class Json
{
    /// <summary>
    /// Names are camelCase on write and read in any case, for both Read and Write.
    /// </summary>
    static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Copies Options, so indented output keeps the same naming.
    /// </summary>
    static readonly JsonSerializerOptions Indented = new(Options) { WriteIndented = true };

    public static JsonNode? Get(JsonNode? n, string key) =>
        n is JsonObject o && o.TryGetPropertyValue(key, out var v) ? v : null;

    public static string? Str(JsonNode? n, string key) =>
        Get(n, key) is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    public static bool Bool(JsonNode? n, string key, bool fallback = false) =>
        Get(n, key) is JsonValue v && v.GetValueKind() is JsonValueKind.True or JsonValueKind.False ? v.GetValue<bool>() : fallback;

    public static int? Int(JsonNode? n, string key) =>
        Get(n, key) is JsonValue v && v.TryGetValue<int>(out var i) ? i : null;

    public static long? Long(JsonNode? n, string key) =>
        Get(n, key) is JsonValue v && v.TryGetValue<long>(out var l) ? l : null;

    /// <summary>Los elementos de un arreglo, sin los null.</summary>
    public static List<JsonNode> Items(JsonNode? n, string key) =>
        Get(n, key) is JsonArray a ? a.Where(x => x != null).Select(x => x!).ToList() : new List<JsonNode>();

    public static List<string> Strings(JsonNode? n, string key) =>
        Get(n, key) is JsonArray a
            ? a.OfType<JsonValue>().Where(v => v.GetValueKind() == JsonValueKind.String).Select(v => v.GetValue<string>()).ToList()
            : new List<string>();

    /// <summary>Null si el texto no es JSON.</summary>
    public static JsonNode? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Only malformed JSON is turned into null.
        try { return JsonNode.Parse(text); }
        catch (JsonException) { return null; }
    }

    public static T? Read<T>(string text) where T : class
    {
        // Malformed text gives null, and so does the JSON literal null.
        try { return JsonSerializer.Deserialize<T>(text, Options); }
        catch (JsonException) { return null; }
    }

    public static string Write(object? value, bool indented = false) =>
        JsonSerializer.Serialize(value, indented ? Indented : Options);
}
