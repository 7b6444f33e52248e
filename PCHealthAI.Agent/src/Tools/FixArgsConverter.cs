using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using PCHealthAI.Classifier;
using PCHealthAI.Domain.Agent;

namespace PCHealthAI.Agent.Tools;

/// <summary>
/// Turns a model-written JSON object into the string map FixArgs needs, keeping only scalars.
/// </summary>
public static class FixArgsConverter
{
    /// <summary>
    /// apply_fix carries its parameters as a JSON object the model wrote. The
    /// Remediator's FixArgs is keyed by string with string values, so simple
    /// scalars are stringified; structured values are rejected rather than
    /// guessed at. The holdout is still the gate, which re-checks every
    /// parameter with the same rule it applies to fixes it generated itself.
    /// </summary>
    public static Dictionary<string, string> ToStringArgs(JsonElement args)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // Missing or null args mean no parameters, not an error.
        if (args.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return result;
        }

        if (args.ValueKind != JsonValueKind.Object)
        {
            throw new ArgumentException("apply_fix args must be an object.");
        }

        foreach (var prop in args.EnumerateObject())
        {
            switch (prop.Value.ValueKind)
            {
                case JsonValueKind.String:
                    // Ordinal keys, so "Name" and "name" are separate entries; a duplicate name in
                    // the JSON keeps the last value.
                    result[prop.Name] = prop.Value.GetString() ?? string.Empty;
                    break;
                case JsonValueKind.Number:
                    // Raw text keeps the number exactly as written, for example 1.50 stays "1.50"
                    // instead of being reparsed as 1.5.
                    result[prop.Name] = prop.Value.GetRawText();
                    break;
                case JsonValueKind.True:
                    result[prop.Name] = "true";
                    break;
                case JsonValueKind.False:
                    result[prop.Name] = "false";
                    break;
                // A null property is left out, the same as if it had been absent.
                case JsonValueKind.Null:
                    break;
                default:
                    // Arrays and objects throw instead of being flattened into a string.
                    throw new ArgumentException($"apply_fix arg '{prop.Name}' must be a scalar.");
            }
        }

        return result;
    }
}
