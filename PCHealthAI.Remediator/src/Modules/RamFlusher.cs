using System.Management;
using System.Runtime.InteropServices;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;

namespace PCHealthAI.Remediator.Modules;

/// <summary>
/// Empties working sets and purges the standby list through NtSetSystemInformation, after enabling
/// the profile-single-process privilege, which only an elevated process holds.
/// </summary>
public class RamFlusher : IFixModule
{
    public ActionId ActionId => ActionId.FlushStandbyMemory;
    public bool RequiresAdmin => true;

    private const int SystemMemoryListInformation = 80;
    private const int MemoryEmptyWorkingSets = 2;
    private const int MemoryPurgeStandbyList = 4;
    private const uint StatusPrivilegeNotHeld = 0xC0000061;
    private const uint TokenAdjustPrivileges = 0x20, TokenQuery = 0x8, SePrivilegeEnabled = 0x2;

    [StructLayout(LayoutKind.Sequential)]
    private struct TokenPrivileges
    {
        public int PrivilegeCount;
        public long Luid;
        public uint Attributes;
    }

    [DllImport("ntdll.dll")]
    private static extern uint NtSetSystemInformation(int infoClass, ref int info, int length);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LookupPrivilegeValue(string? system, string name, out long luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TokenPrivileges state, int length, IntPtr previous, IntPtr returnLength);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    public Task<FixResult> ExecuteAsync(Dictionary<string, string>? parameters)
    {
        var result = new FixResult { ActionId = ActionId };
        try
        {
            long before = StandbyMb();
            result.BeforeMetric = $"Standby: {before:N0} MB";
            EnablePrivilege("SeProfileSingleProcessPrivilege");

            int command = MemoryEmptyWorkingSets;
            NtSetSystemInformation(SystemMemoryListInformation, ref command, sizeof(int));
            command = MemoryPurgeStandbyList;
            uint status = NtSetSystemInformation(SystemMemoryListInformation, ref command, sizeof(int));
            if (status == StatusPrivilegeNotHeld)
                return Task.FromResult(result.Fail("Flushing standby memory failed: administrator rights required"));
            if (status != 0)
                return Task.FromResult(result.Fail($"Flushing standby memory failed (NTSTATUS 0x{status:X8})"));

            long after = StandbyMb();
            result.AfterMetric = $"Standby: {after:N0} MB (freed {Math.Max(0, before - after) / 1024.0:F1} GB)";
            result.Status = FixStatus.Success;
            result.Message = "Standby memory flushed";
        }
        catch (Exception ex)
        {
            result.Fail(ex.Message);
        }
        return Task.FromResult(result);
    }

    private static void EnablePrivilege(string name)
    {
        if (!OpenProcessToken(GetCurrentProcess(), TokenAdjustPrivileges | TokenQuery, out var token)) return;
        try
        {
            if (!LookupPrivilegeValue(null, name, out var luid)) return;
            var state = new TokenPrivileges { PrivilegeCount = 1, Luid = luid, Attributes = SePrivilegeEnabled };
            AdjustTokenPrivileges(token, false, ref state, 0, IntPtr.Zero, IntPtr.Zero);
        }
        finally { CloseHandle(token); }
    }

    /// <summary>The standby cache in MB, from the same counters the RAM collector reads; 0 when unreadable.</summary>
    private static long StandbyMb()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT StandbyCacheNormalPriorityBytes, StandbyCacheReserveBytes, StandbyCacheCoreBytes FROM Win32_PerfFormattedData_PerfOS_Memory");
            foreach (ManagementObject perf in searcher.Get())
                return (Convert.ToInt64(perf["StandbyCacheNormalPriorityBytes"] ?? 0)
                      + Convert.ToInt64(perf["StandbyCacheReserveBytes"] ?? 0)
                      + Convert.ToInt64(perf["StandbyCacheCoreBytes"] ?? 0)) / 1048576;
        }
        catch { }
        return 0;
    }
}
