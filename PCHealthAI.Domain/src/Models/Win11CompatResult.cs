/*
 * A Windows 11 compatibility report read from JSON that pairs each measured value, such as TPM
 * version, RAM or disk size, with a Passes flag for that requirement.
 */
using System.Text.Json.Serialization;

namespace PCHealthAI.Domain.Models;

public class Win11CompatResult
{
    /// <summary>
    /// IsCompatible is stored on its own and is not computed from the Passes flags, so whatever
    /// fills this object must keep them consistent.
    /// </summary>
    [JsonPropertyName("isCompatible")]
    public bool IsCompatible { get; set; }

    [JsonPropertyName("tpmPresent")]
    public bool TpmPresent { get; set; }

    [JsonPropertyName("tpmVersion")]
    public string TpmVersion { get; set; } = string.Empty;

    [JsonPropertyName("tpmPasses")]
    public bool TpmPasses { get; set; }

    [JsonPropertyName("secureBootEnabled")]
    public bool SecureBootEnabled { get; set; }

    [JsonPropertyName("secureBootPasses")]
    public bool SecureBootPasses { get; set; }

    [JsonPropertyName("uefiMode")]
    public bool UefiMode { get; set; }

    [JsonPropertyName("uefiPasses")]
    public bool UefiPasses { get; set; }

    [JsonPropertyName("cpuName")]
    public string CpuName { get; set; } = string.Empty;

    [JsonPropertyName("cpuPasses")]
    public bool CpuPasses { get; set; }

    [JsonPropertyName("ramGb")]
    public double RamGb { get; set; }

    [JsonPropertyName("ramPasses")]
    public bool RamPasses { get; set; }

    [JsonPropertyName("systemDiskGb")]
    public double SystemDiskGb { get; set; }

    [JsonPropertyName("diskPasses")]
    public bool DiskPasses { get; set; }

    /// <summary>
    /// DirectX12Support has no Passes companion, unlike the TPM, Secure Boot, UEFI, CPU, RAM and
    /// disk checks.
    /// </summary>
    [JsonPropertyName("directX12Support")]
    public bool DirectX12Support { get; set; }

    [JsonPropertyName("currentWindowsVersion")]
    public string CurrentWindowsVersion { get; set; } = string.Empty;
}
