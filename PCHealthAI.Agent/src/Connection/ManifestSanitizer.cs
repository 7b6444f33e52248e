using PCHealthAI.Domain.Agent;

namespace PCHealthAI.Agent.Connection;

/// <summary>
/// The manifest's consistency guardrail: only fixes whose input schema is a closed object of
/// scalars are advertised, so the hub can never be offered a fix it could call with arguments the
/// fix does not check.
/// </summary>
public static class ManifestSanitizer
{
    public static DeviceManifest Sanitize(DeviceManifest manifest) => manifest with
    {
        Fixes = manifest.Fixes.Where(f => JsonSchema.IsScalarObjectSchema(f.InputSchema, out _)).ToList(),
    };
}
