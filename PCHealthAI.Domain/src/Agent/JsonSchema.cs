using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PCHealthAI.Domain.Agent;

/// <summary>
/// One scalar parameter a fix's tool takes.
/// </summary>
public sealed record SchemaProp(
    string Name,
    /// <summary><c>"string"</c>, <c>"number"</c>, <c>"integer"</c>, or <c>"boolean"</c>.</summary>
    string Type,
    string Description,
    string[]? Enum = null,
    bool Required = false);

/// <summary>
/// Hand-authored JSON Schema for a fix's parameters.
///
/// <para>Why hand-authored, not derived from the POCO: the agent surface is
/// SELECTED and CURATED, and each tool's description must carry the safety
/// context a model sees nothing of otherwise — "restart explorer" must say it
/// closes the visible desktop, "uninstall" must say it is the only
/// irreversible action in the catalog. A generated tool listing is
/// exactly the "generated-looking CLI is not an agent surface" trap in
/// the MCP server plan.</para>
/// </summary>
public static class JsonSchema
{
    private static readonly HashSet<string> ScalarTypes = new(StringComparer.Ordinal)
    {
        "string", "number", "integer", "boolean",
    };

    /// <summary>The empty <c>{type:"object"}</c> schema for argument-less fixes.</summary>
    public static JsonElement Empty() => Object();

    public static JsonElement Object(params SchemaProp[] props)
    {
        var properties = new JsonObject();
        var required = new JsonArray();
        foreach (var p in props)
        {
            // Only scalar types are accepted, so every emitted schema passes IsScalarObjectSchema;
            // an array or object type fails here at build time rather than at tool-call time.
            if (!ScalarTypes.Contains(p.Type))
                throw new ArgumentException($"Schema property '{p.Name}' has non-scalar type '{p.Type}'.", nameof(props));
            // A repeated name would otherwise silently overwrite the earlier property and could
            // leave its name twice in required.
            if (properties.ContainsKey(p.Name))
                throw new ArgumentException($"Duplicate schema property '{p.Name}'.", nameof(props));

            var node = new JsonObject { ["type"] = p.Type, ["description"] = p.Description };
            // Both a null and an empty Enum skip the keyword, because an empty enum array would
            // reject every value.
            if (p.Enum is { Length: > 0 })
                node["enum"] = new JsonArray(p.Enum.Select(v => (JsonNode?)JsonValue.Create(v)).ToArray());
            properties[p.Name] = node;
            if (p.Required) required.Add(p.Name);
        }

        // additionalProperties false makes unknown argument names fail validation instead of
        // passing through to the fix.
        var schema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = properties,
            ["additionalProperties"] = false,
        };
        // Required is written only when non-empty, so an argument-less fix yields just type,
        // properties and additionalProperties.
        if (required.Count > 0) schema["required"] = required;

        // Round-tripping through text turns the mutable JsonObject into a JsonElement; Clone
        // detaches it from the JsonDocument so the element outlives the parsed document without
        // holding pooled buffers.
        return JsonDocument.Parse(schema.ToJsonString()).RootElement.Clone();
    }

    /// <summary>
    /// A usable JSON-Schema <em>object</em> shape: <c>type: object</c>,
    /// <c>additionalProperties: false</c>, and every declared property a
    /// scalar. Used by the manifest's internal-consistency guardrail —
    /// ACCEPTANCE SEMANTICS ONLY: a payload this accepts is not guaranteed to
    /// be a fully valid JSON Schema instance. (The catalog derives schemas
    /// through <see cref="Object"/>, which only ever emits the safe subset.)
    /// </summary>
    public static bool IsScalarObjectSchema(JsonElement schema, out string problem)
    {
        problem = null!;
        // Checks run in order and stop at the first failure, so problem names only one issue; it
        // is non-null only when the method returns false.
        if (schema.ValueKind != JsonValueKind.Object
            || !schema.TryGetProperty("type", out var type)
            || type.ValueKind != JsonValueKind.String || type.GetString() != "object")
        {
            problem = "schema must be type: object";
            return false;
        }
        // A missing additionalProperties or a schema-valued one (such as {}) is rejected as well
        // as true; only the literal false passes.
        if (!schema.TryGetProperty("additionalProperties", out var addl)
            || addl.ValueKind != JsonValueKind.False)
        {
            problem = "schema must set additionalProperties: false";
            return false;
        }
        if (!schema.TryGetProperty("properties", out var props) || props.ValueKind != JsonValueKind.Object)
        {
            problem = "schema must have a properties object";
            return false;
        }
        // An empty properties object passes, which is the shape Empty() produces.
        foreach (var p in props.EnumerateObject())
        {
            if (p.Value.ValueKind != JsonValueKind.Object
                || !p.Value.TryGetProperty("type", out var pt)
                || pt.ValueKind != JsonValueKind.String
                || !ScalarTypes.Contains(pt.GetString()!))
            {
                problem = $"property '{p.Name}' must have a scalar type";
                return false;
            }
        }
        return true;
    }
}
