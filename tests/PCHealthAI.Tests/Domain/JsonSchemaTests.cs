using PCHealthAI.Domain.Agent;

namespace PCHealthAI.Tests.Domain;

public class JsonSchemaTests
{
    [Fact]
    public void Object_rejects_a_non_scalar_type_and_a_duplicate_name()
    {
        // An array property is refused because Object builds only scalar properties; the second
        // call repeats a name.
        Assert.Throws<ArgumentException>(() => JsonSchema.Object(new SchemaProp("items", "array", "list")));
        Assert.Throws<ArgumentException>(() => JsonSchema.Object(
            new SchemaProp("drive", "string", "a"), new SchemaProp("drive", "string", "b")));
    }

    [Fact]
    public void IsScalarObjectSchema_accepts_Objects_output_and_rejects_open_schemas()
    {
        var schema = JsonSchema.Object(new SchemaProp("drive", "string", "Drive letter", Required: true));
        Assert.True(JsonSchema.IsScalarObjectSchema(schema, out _));

        // An object schema with no additionalProperties is open, and the problem text must name
        // that keyword.
        using var open = System.Text.Json.JsonDocument.Parse("""{"type":"object","properties":{}}""");
        Assert.False(JsonSchema.IsScalarObjectSchema(open.RootElement, out var problem));
        Assert.Contains("additionalProperties", problem);
    }

    [Fact]
    public void SnakeCase_keeps_an_acronym_run_together()
    {
        // A run of capitals stays one word, so DVR becomes dvr.
        Assert.Equal("disable_game_dvr", NameConventions.SnakeCase("DisableGameDVR"));
        Assert.Equal("gpu_hags", NameConventions.SnakeCase("GPUHags"));
    }
}
