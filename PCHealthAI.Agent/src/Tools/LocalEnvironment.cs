/*
 * Collects the current process's values for each name in PathPolicy.ExpandableVariables into a
 * map, keeping only non-blank ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using PCHealthAI.Classifier;
using PCHealthAI.Domain.Agent;

namespace PCHealthAI.Agent.Tools;

public static class LocalEnvironment
{
    /// <summary>The set the path policy understands, read from this machine.</summary>
    public static IReadOnlyDictionary<string, string> Build()
    {
        // Keys compare case-insensitively, so lookups ignore how a name is capitalised.
        var env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in PathPolicy.ExpandableVariables)
        {
            var value = Environment.GetEnvironmentVariable(name);
            // Unset, empty or whitespace-only variables are left out entirely.
            if (!string.IsNullOrWhiteSpace(value))
            {
                env[name] = value;
            }
        }

        return env;
    }
}
