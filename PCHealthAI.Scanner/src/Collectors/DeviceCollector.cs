/*
 * Fills profile.Devices from WMI in two passes. The first pass adds each Plug and Play device with
 * a non-zero ConfigManagerErrorCode and marks it as a problem with that code. The second pass adds
 * signed display and network drivers with their version and date, marked OK. A driver entry is
 * skipped when a device of the same name was already added, so a faulty device keeps its problem
 * entry. An exception in either pass ends collection, and entries added before it stay in the
 * list.
 */
using System.Management;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;

namespace PCHealthAI.Scanner.Collectors;

/// <summary>
/// Collects Device Manager data (devices, driver issues)
/// </summary>
public class DeviceCollector : ICollector
{
    public ScanCategory Category => ScanCategory.Device;

    public Task CollectAsync(SystemProfile profile)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT * FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0");

            foreach (ManagementObject mo in searcher.Get())
            {
                // HasProblem can be set to true without a check because the query only returns
                // devices with a non-zero error code.
                profile.Devices.Add(new DeviceEntry
                {
                    Name = mo["Name"]?.ToString() ?? "Unknown Device",
                    DeviceClass = mo["PNPClass"]?.ToString() ?? "",
                    Manufacturer = mo["Manufacturer"]?.ToString() ?? "",
                    Status = mo["Status"]?.ToString() ?? "",
                    HasProblem = true,
                    ProblemCode = Convert.ToInt32(mo["ConfigManagerErrorCode"] ?? 0)
                });
            }

            // Also get signed drivers with versions
            using var driverSearcher = new ManagementObjectSearcher(
                "SELECT * FROM Win32_PnPSignedDriver WHERE DeviceClass = 'DISPLAY' OR DeviceClass = 'NET'");

            foreach (ManagementObject mo in driverSearcher.Get())
            {
                var name = mo["DeviceName"]?.ToString() ?? "";
                // Drivers without a device name are skipped, because the name is the only key used
                // to detect duplicates below.
                if (string.IsNullOrEmpty(name)) continue;

                // Check if already in devices list
                if (profile.Devices.Any(d => d.Name == name)) continue;

                // Status is written as "OK" here rather than read from WMI.
                profile.Devices.Add(new DeviceEntry
                {
                    Name = name,
                    DeviceClass = mo["DeviceClass"]?.ToString() ?? "",
                    Manufacturer = mo["Manufacturer"]?.ToString() ?? "",
                    DriverVersion = mo["DriverVersion"]?.ToString() ?? "",
                    DriverDate = mo["DriverDate"]?.ToString() ?? "",
                    Status = "OK",
                    HasProblem = false
                });
            }
        }
        catch { }

        return Task.CompletedTask;
    }
}
