/*
 * Writes values under HKLM that tell Windows setup or in-place upgrades to skip hardware checks,
 * and records the earlier values so they can be backed up. The private constructor fixes each
 * instance to one ActionId, and only the TpmBypass and SetupBypass factories call it. That id
 * selects which key and values both ExecuteAsync and CaptureStateAsync touch. Both methods return
 * completed tasks: errors end up as a Failed result or a null backup instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Win32;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;

namespace PCHealthAI.Remediator.Modules;

public class Win11BypassModule : IFixModule
{
    private readonly ActionId _actionId;
    public ActionId ActionId => _actionId;
    public bool RequiresAdmin => true;
    /// <summary>
    /// Built anew on each access from the instance's ActionId, with an empty parameter schema.
    /// </summary>
    public Domain.Agent.FixDescriptor Descriptor => FixCatalog.Describe(
        ActionId, RequiresAdmin, Domain.Agent.JsonSchema.Empty(), false);

    private Win11BypassModule(ActionId actionId) => _actionId = actionId;

    /// <summary>
    /// The parameters are not read. The stored ActionId alone decides which values are written.
    /// </summary>
    public Task<FixResult> ExecuteAsync(Dictionary<string, string> parameters)
    {
        var result = new FixResult { ActionId = ActionId };
        try
        {
            if (_actionId == ActionId.ApplyWin11TpmBypass)
            {
                // CreateSubKey opens the key writable, or creates it if absent. Writing under HKLM
                // normally needs elevation, which matches RequiresAdmin. Without elevation the
                // call throws, and the catch below turns that into a Failed result.
                using var key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\Setup\MoSetup", true);
                // The value is stored as DWORD 1, and any existing value of that name is
                // overwritten.
                key!.SetValue("AllowUpgradesWithUnsupportedTPMOrCPU", 1, RegistryValueKind.DWord);
                result.Status = FixStatus.Success;
                result.Message = "TPM/CPU bypass applied — in-place upgrades will skip TPM 2.0 and CPU checks";
            }
            else if (_actionId == ActionId.ApplyWin11SetupBypass)
            {
                using var key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\Setup\LabConfig", true);
                key!.SetValue("BypassTPMCheck", 1, RegistryValueKind.DWord);
                key.SetValue("BypassSecureBootCheck", 1, RegistryValueKind.DWord);
                key.SetValue("BypassRAMCheck", 1, RegistryValueKind.DWord);
                result.Status = FixStatus.Success;
                result.Message = "Setup bypass applied — Windows 11 setup will skip TPM, Secure Boot, and RAM checks";
            }
        }
        catch (Exception ex)
        {
            result.Status = FixStatus.Failed;
            result.Error = ex.Message;
        }
        return Task.FromResult(result);
    }

    /// <summary>
    /// Records the current values before ExecuteAsync overwrites them, so they can be restored. Any
    /// id other than ApplyWin11TpmBypass is treated as the LabConfig variant.
    /// </summary>
    public Task<BackupEntry?> CaptureStateAsync(Dictionary<string, string> parameters)
    {
        try
        {
            string subKey;
            string[] valueNames;

            if (_actionId == ActionId.ApplyWin11TpmBypass)
            {
                subKey = @"SYSTEM\Setup\MoSetup";
                valueNames = new[] { "AllowUpgradesWithUnsupportedTPMOrCPU" };
            }
            else
            {
                subKey = @"SYSTEM\Setup\LabConfig";
                valueNames = new[] { "BypassTPMCheck", "BypassSecureBootCheck", "BypassRAMCheck" };
            }

            var backup = new Dictionary<string, string> { ["subKey"] = subKey };
            // OpenSubKey opens the key read-only and returns null when the key does not exist. In
            // that case every value is recorded as the string "null", and the same happens for a
            // single missing value. Example: if LabConfig holds only BypassTPMCheck=1, the data is
            // subKey, BypassTPMCheck "1", BypassSecureBootCheck "null" and BypassRAMCheck "null".
            using var key = Registry.LocalMachine.OpenSubKey(subKey);
            foreach (var name in valueNames)
            {
                object? val = key?.GetValue(name);
                // A DWORD comes back as an int, so ToString records it in decimal, such as "1".
                backup[name] = val?.ToString() ?? "null";
            }

            return Task.FromResult<BackupEntry?>(new BackupEntry
            {
                ActionId = ActionId,
                BackupType = BackupType.RegistrySnapshot,
                Title = $"Win11 Bypass: {_actionId}",
                Data = backup
            });
        }
        catch { return Task.FromResult<BackupEntry?>(null); }
    }

    /// <summary>
    /// These two factories are the only way to create instances, so _actionId is always one of the
    /// two ids handled above.
    /// </summary>
    public static IFixModule TpmBypass() => new Win11BypassModule(ActionId.ApplyWin11TpmBypass);
    public static IFixModule SetupBypass() => new Win11BypassModule(ActionId.ApplyWin11SetupBypass);
}
