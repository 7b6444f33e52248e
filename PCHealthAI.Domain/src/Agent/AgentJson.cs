using System.Text.Json;
using System.Text.Json.Serialization;

namespace PCHealthAI.Domain.Agent;

/// <summary>
/// The agent surface's JSON policy — the single place the MCP server and the
/// manifest generators agree on wire shape (camelCase members, snake_case enum
/// names, absent optionals).
/// </summary>
public static class AgentJson
{
    /// <summary>
    /// Null members are left out rather than written as null, so consumers must treat an absent
    /// member as null.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        // snake_case matches the manifest's enum-string wire form for any
        // multi-word enum member; single-word members (Unknown, Server, Laptop)
        // serialize as their lowercase name.
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) },
    };
}
