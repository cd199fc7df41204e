using System.Text.Json.Nodes;

namespace Dordetix.Api;

/// <summary>
/// El jugador, sin cuenta. El id viene del backend con la forma `cg_000001`.
/// </summary>
public sealed class Profile
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";

    /// <summary>El código legible del jugador: `CG-000001`.</summary>
    public string Code => Id.StartsWith("cg_", StringComparison.Ordinal)
        ? "CG-" + Id.Substring(3).PadLeft(6, '0')
        : "";

    public static Profile? From(JsonNode? n)
    {
        var id = Json.Str(n, "id");
        // Nodes without an id yield no profile at all.
        if (string.IsNullOrEmpty(id)) return null;
        // A missing name falls back to "Jugador".
        return new Profile { Id = id, Name = Json.Str(n, "name") ?? "Jugador" };
    }
}
