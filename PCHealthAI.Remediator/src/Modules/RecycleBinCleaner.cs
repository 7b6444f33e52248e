using System.Runtime.InteropServices;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;

namespace PCHealthAI.Remediator.Modules;

/// <summary>Empties the Recycle Bin of every drive through the shell, without prompts or sounds.</summary>
public class RecycleBinCleaner : IFixModule
{
    public ActionId ActionId => ActionId.CleanRecycleBin;
    public bool RequiresAdmin => false;

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct SHQUERYRBINFO
    {
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string? pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(IntPtr hwnd, string? pszRootPath, uint dwFlags);

    // SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND
    private const uint Silent = 0x7;

    public Task<FixResult> ExecuteAsync(Dictionary<string, string>? parameters)
    {
        var result = new FixResult { ActionId = ActionId };
        try
        {
            long before = QuerySize();
            result.BeforeMetric = $"{before / 1048576} MB";
            int hr = SHEmptyRecycleBin(IntPtr.Zero, null, Silent);
            // Emptying an already empty bin returns a failure code; that is still a clean bin.
            if (hr != 0 && before > 0)
                return Task.FromResult(result.Fail($"Emptying the Recycle Bin failed (HRESULT 0x{hr:X8})"));
            long after = QuerySize();
            result.AfterMetric = $"{after / 1048576} MB";
            result.Status = FixStatus.Success;
            result.Message = $"Recycle Bin emptied: {(before - after) / 1048576} MB freed";
        }
        catch (Exception ex)
        {
            result.Fail(ex.Message);
        }
        return Task.FromResult(result);
    }

    private static long QuerySize()
    {
        var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
        int hr = SHQueryRecycleBin(null, ref info);
        return hr == 0 ? info.i64Size : 0;
    }
}
