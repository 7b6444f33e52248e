/*
 * Defines the contract for running fixes: applying a list of recommendations or one fix by name,
 * looking modules up by ActionId or name, listing descriptors, and reporting progress text through
 * an event.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;
using PCHealthAI.Remediator.Modules;
using PCHealthAI.Domain.Agent;
using PCHealthAI.Infrastructure;
using Microsoft.Win32;
using PCHealthAI.Infrastructure.Backup;

namespace PCHealthAI.Remediator;

public interface IRemediationService
{
    event Action<string>? ProgressChanged;
    Task<List<FixResult>> ApplyAsync(List<Recommendation> recommendations);
    IReadOnlyDictionary<ActionId, IFixModule> AvailableModules { get; }
    IReadOnlyList<FixDescriptor> Descriptors { get; }
    bool TryGetByName(string fixName, out IFixModule? module);
    /// <summary>
    /// Because args is nullable, implementations must accept a call with no arguments.
    /// </summary>
    Task<FixResult> ApplyFixAsync(string fixName, Dictionary<string, string>? args);
}
