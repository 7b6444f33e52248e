/*
 * Maps each action id to the card the chat shows: description, risk tier, scan category, undo note
 * and the machine types it may run on. It then combines that card with a module's admin flag,
 * input schema and undo flag into a FixDescriptor. DefragModule builds its Descriptor through
 * Describe, and the descriptor's snake_case Name is the key RemediationService registers each
 * module under and sorts its descriptor list by. An id with no card here, such as DefragOptimize
 * or EnableFirewall, still gets a descriptor, but it is built from the fallback card.
 */
using System.Text.Json;
using PCHealthAI.Domain.Agent;
using PCHealthAI.Domain.Enums;

namespace PCHealthAI.Remediator;

// A one-line card for a fix module, as the chat shows it.
public sealed record FixCatalogEntry(
    string Description,
    RiskLevel RiskTier,
    ScanCategory Category,
    string UndoNote,
    IReadOnlyList<MachineType>? AllowedMachineTypes = null);

/// <summary>
/// Every member is static, so the table needs no instance or setup call before Describe is used.
/// </summary>
public static class FixCatalog
{
    /// <summary>
    /// NotVm without Server, so fixes using it are also withheld from servers.
    /// </summary>
    static readonly IReadOnlyList<MachineType> NotServerOrVm = new[]
    {
        MachineType.Desktop, MachineType.Laptop, MachineType.Unknown,
    };

    /// <summary>
    /// Every type here is a non-VM type, so fixes using it are withheld from VirtualMachine, HybridVm and
    /// PcDoctor.
    /// </summary>
    static readonly IReadOnlyList<MachineType> NotVm =
        new[] { MachineType.Desktop, MachineType.Laptop, MachineType.Server, MachineType.Unknown };

    /// <summary>
    /// A null AllowedMachineTypes, as on DevtoolUpgrade, ChkDskReadOnly and RegistryTweaks, sets no
    /// machine-type limit. WslUpdate is the only entry limited to PcDoctor alone, a type both
    /// shared lists leave out. The initializer uses the indexer, so a second card for an id already
    /// listed silently replaces the first instead of throwing.
    /// </summary>
    public static readonly IReadOnlyDictionary<ActionId, FixCatalogEntry> Entries =
        new Dictionary<ActionId, FixCatalogEntry>
        {
            [ActionId.CleanTempFiles] = new(
                "User and system temp folders — files untouched for over an hour",
                RiskLevel.Low, ScanCategory.Maintenance,
                "Deleted files cannot be restored.", NotVm),

            [ActionId.CleanBrowserCache] = new(
                "Chrome, Edge and Firefox cache folders (bookmarks and history are never touched)",
                RiskLevel.Low, ScanCategory.Maintenance,
                "Sites reload slower the first time while caches rebuild.", NotServerOrVm),

            [ActionId.CleanAppCache] = new(
                "CrashDumps, user Temp, and the npm / NuGet / pip package caches",
                RiskLevel.Low, ScanCategory.Maintenance, "Caches rebuild on next use.", NotVm),

            [ActionId.CleanRecycleBin] = new(
                "Empty the Recycle Bin",
                RiskLevel.Low, ScanCategory.Maintenance,
                "Emptied items cannot be restored.", NotServerOrVm),

            [ActionId.CleanWindowsUpdate] = new(
                "Stop the update service, clear downloaded update payloads, restart the service",
                RiskLevel.Low, ScanCategory.Repair,
                "Updates re-download on demand; total time depends on queue size and network bandwidth.",
                NotVm),

            [ActionId.CleanAllDisk] = new(
                "Discover and remove age-gated local-disk bloat — browser caches, app caches, update "
                + "leftovers — without deleting anything that could still be in use",
                RiskLevel.Low, ScanCategory.Maintenance,
                "Files cannot be restored; caches and update leftovers rebuild on demand.", NotVm),

            [ActionId.DevtoolUpgrade] = new(
                "Upgrade the named devtool via winget in a separate console, then report the version delta",
                RiskLevel.Low, ScanCategory.DevSuggestions,
                "The previous version stays installed; roll back by reinstalling it if the new one misbehaves."),

            [ActionId.WslUpdate] = new(
                "Update the WSL2 kernel, shut down running distros, then verify and report the kernel version",
                RiskLevel.Low, ScanCategory.DevSuggestions,
                "Running WSL distros are shut down — save their work first — and roll back via "
                + "'wsl --update --rollback' if the new kernel misbehaves.",
                new[] { MachineType.PcDoctor }),

            [ActionId.ChkDskReadOnly] = new(
                "Read-only chkdsk pass, then returns the volume's NTFS dirty-bit state",
                RiskLevel.Info, ScanCategory.Repair,
                "SAFE by construction — chkdsk runs without /F and writes nothing to the volume."),

            [ActionId.RegistryTweaks] = new(
                "Apply the nine gaming registry tweaks: Game Bar, Game DVR, fullscreen optimizations, "
                + "GPU scheduling, Nagle, network throttling, Cortana, telemetry and Superfetch",
                RiskLevel.Medium, ScanCategory.Registry,
                "Not backed up as one fix; apply the tweaks one at a time on the Registry Tweaks page to undo each."),
        };

    /// <summary>
    /// Short form for modules with no inputs and no undo: it passes an empty schema and undoable
    /// false. A module that takes parameters or can be undone needs the longer overload.
    /// </summary>
    public static FixDescriptor Describe(ActionId id, bool requiresAdmin) =>
        Describe(id, requiresAdmin, JsonSchema.Empty(), undoable: false);

    /// <summary>
    /// The card's description, risk, category, machine types and undo note pass through unchanged;
    /// the caller supplies only the admin flag, schema and undo flag.
    /// </summary>
    public static FixDescriptor Describe(ActionId id, bool requiresAdmin, JsonElement inputSchema, bool undoable)
    {
        // Fallback card: the description is the humanized id, e.g. FlushDns becomes "flush dns",
        // with no undo note and no machine-type limit.
        var entry = Entries.TryGetValue(id, out var e)
            ? e : new(Humanize(id), RiskLevel.High, ScanCategory.Uncategorized, string.Empty);
        // Name is the snake_case form of the enum member, and RemediationService keys its by-name
        // map on it. Renaming an ActionId member therefore changes the name callers must pass to
        // ApplyFixAsync.
        return new FixDescriptor(
            NameConventions.SnakeCase(id.ToString()), id, entry.Description, inputSchema,
            entry.RiskTier, entry.Category, requiresAdmin, entry.AllowedMachineTypes, entry.UndoNote, undoable);
    }

    /// <summary>
    /// Same snake_case text with underscores turned into spaces; it is used only as the fallback
    /// card's description.
    /// </summary>
    static string Humanize(ActionId id) => NameConventions.SnakeCase(id.ToString()).Replace('_', ' ');
}
