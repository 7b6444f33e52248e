/*
 * Lists a fixed catalogue of utility tools and runs a download command for a chosen tool name. The
 * catalogue is built in the constructor, and each item carries a name, description, category and
 * version, while DownloadUrl stays empty. The command sets IsDownloading and a status message,
 * pauses briefly, and then reports the download as pending without fetching anything. ToolItem is
 * the entry type held in the collection.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PCHealthAI.Core.ViewModels;

public partial class ToolsDownloaderViewModel : ViewModelBase
{
    [ObservableProperty] private ObservableCollection<ToolItem> _tools = new();
    [ObservableProperty] private bool _isDownloading;
    [ObservableProperty] private string _downloadStatus = "";

    public ToolsDownloaderViewModel()
    {
        // The entries are hard-coded here and nothing else in this class adds to or removes from
        // the collection.
        Tools = new ObservableCollection<ToolItem>
        {
            new() { Name = "GPU-Z", Description = "GPU information utility", Category = "Diagnostics", Version = "2.59" },
            new() { Name = "CPU-Z", Description = "CPU information utility", Category = "Diagnostics", Version = "2.09" },
            new() { Name = "CrystalDiskInfo", Description = "Disk health monitoring", Category = "Storage", Version = "9.3" },
            new() { Name = "HWiNFO", Description = "Hardware monitoring & analysis", Category = "Diagnostics", Version = "8.0" },
            new() { Name = "DDU", Description = "Display Driver Uninstaller", Category = "Drivers", Version = "18.0" },
            new() { Name = "NVCleanstall", Description = "NVIDIA driver installer (clean)", Category = "Drivers", Version = "1.16" },
        };
    }

    [RelayCommand]
    private async Task DownloadToolAsync(string toolName)
    {
        // IsDownloading stays true only for the pause below, so a bound UI can show progress
        // during it.
        IsDownloading = true;
        DownloadStatus = $"Downloading {toolName}...";
        // After 500 ms the status changes to the pending message and the flag is cleared, whatever
        // the tool name.
        await Task.Delay(500);
        DownloadStatus = $"{toolName} download pending - configure server tool repository";
        IsDownloading = false;
    }
}

public class ToolItem : ObservableObject
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Category { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public string Version { get; set; } = "";
}
