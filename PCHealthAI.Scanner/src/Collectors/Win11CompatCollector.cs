using System.Management;
using Microsoft.Win32;
using PCHealthAI.Domain.Models;

namespace PCHealthAI.Scanner.Collectors;

/// <summary>
/// Checks the Windows 11 hardware requirements: TPM 2.0, Secure Boot, UEFI, a 64-bit CPU of at
/// least 1 GHz with 2 cores, 4 GB of RAM, a 64 GB system disk and a DirectX 12 (WDDM 2.x) driver.
/// </summary>
public class Win11CompatCollector : IWin11CompatCollector
{
    public Task<Win11CompatResult> CheckAsync()
    {
        var r = new Win11CompatResult();

        // Each requirement in its own try, so one unreadable source fails only its own check.
        try
        {
            using var tpm = new ManagementObjectSearcher(@"root\CIMV2\Security\MicrosoftTpm", "SELECT SpecVersion FROM Win32_Tpm");
            foreach (ManagementObject t in tpm.Get())
            {
                r.TpmPresent = true;
                // SpecVersion reads like "2.0, 0, 1.38"; the first part is the highest supported.
                r.TpmVersion = t["SpecVersion"]?.ToString()?.Split(',')[0].Trim() ?? "";
                break;
            }
        }
        catch { }
        r.TpmPasses = r.TpmPresent && double.TryParse(r.TpmVersion, System.Globalization.CultureInfo.InvariantCulture, out var v) && v >= 2.0;

        try
        {
            using var control = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control");
            // PEFirmwareType: 1 = legacy BIOS, 2 = UEFI.
            r.UefiMode = control?.GetValue("PEFirmwareType") is 2;
            using var secureBoot = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State");
            r.SecureBootEnabled = secureBoot?.GetValue("UEFISecureBootEnabled") is 1;
        }
        catch { }
        r.UefiPasses = r.UefiMode;
        r.SecureBootPasses = r.SecureBootEnabled;

        try
        {
            using var cpu = new ManagementObjectSearcher("SELECT Name, NumberOfCores, MaxClockSpeed, AddressWidth FROM Win32_Processor");
            foreach (ManagementObject c in cpu.Get())
            {
                r.CpuName = c["Name"]?.ToString()?.Trim() ?? "";
                r.CpuPasses = Convert.ToInt32(c["NumberOfCores"] ?? 0) >= 2
                              && Convert.ToInt32(c["MaxClockSpeed"] ?? 0) >= 1000
                              && Convert.ToInt32(c["AddressWidth"] ?? 0) == 64;
                break;
            }
        }
        catch { }

        try
        {
            using var cs = new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem");
            foreach (ManagementObject c in cs.Get())
            {
                r.RamGb = Math.Round(Convert.ToInt64(c["TotalPhysicalMemory"] ?? 0) / 1073741824.0, 1);
                break;
            }
        }
        catch { }
        // Firmware reserves some memory, so a 4 GB machine reports a little under 4.
        r.RamPasses = r.RamGb >= 3.5;

        try
        {
            var systemRoot = Path.GetPathRoot(Environment.SystemDirectory);
            if (!string.IsNullOrEmpty(systemRoot))
                r.SystemDiskGb = Math.Round(new DriveInfo(systemRoot).TotalSize / 1073741824.0, 1);
        }
        catch { }
        r.DiskPasses = r.SystemDiskGb >= 64;

        try
        {
            using var gpu = new ManagementObjectSearcher("SELECT DriverVersion FROM Win32_VideoController");
            foreach (ManagementObject g in gpu.Get())
            {
                // WDDM 2.0 drivers, the first with DirectX 12, are versioned 20.x and up.
                var major = g["DriverVersion"]?.ToString()?.Split('.')[0];
                if (int.TryParse(major, out var m) && m >= 20) r.DirectX12Support = true;
            }
        }
        catch { }

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var product = key?.GetValue("ProductName")?.ToString() ?? "";
            var display = key?.GetValue("DisplayVersion")?.ToString() ?? "";
            r.CurrentWindowsVersion = $"{product} {display}".Trim();
        }
        catch { }

        r.IsCompatible = r.TpmPasses && r.SecureBootPasses && r.UefiPasses && r.CpuPasses && r.RamPasses && r.DiskPasses;
        return Task.FromResult(r);
    }
}
