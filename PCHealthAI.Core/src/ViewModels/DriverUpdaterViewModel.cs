/*
 * Reads details of the display adapter from WMI and exposes them as bindable properties for a
 * driver-update screen. The constructor takes the current driver version from the scan service's
 * cached profile and updates it whenever a new profile arrives. The check command then replaces
 * that value with a live WMI query on a worker thread, filling in name, version, date, memory and
 * vendor. The vendor it finds decides which download page the open command launches. No version
 * comparison happens here; the status text sends the user to the vendor's site to look for newer
 * drivers.
 */
using System;
using System.Threading.Tasks;
using System.Management;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PCHealthAI.Core.Services;

namespace PCHealthAI.Core.ViewModels
{
    public partial class DriverUpdaterViewModel : ViewModelBase
    {
        [ObservableProperty]
        private string _currentDriverVersion = "Unknown";

        [ObservableProperty]
        private string? _latestDriverVersion;

        [ObservableProperty]
        private bool _updateAvailable;

        [ObservableProperty]
        private bool _isDownloading;
        [ObservableProperty]
        private double _downloadProgress;

        [ObservableProperty]
        private string _downloadStatus = "";

        [ObservableProperty]
        private string _gpuName = "Unknown";

        [ObservableProperty]
        private string _driverDate = "Unknown";

        [ObservableProperty]
        private string _adapterRam = "Unknown";

        [ObservableProperty]
        private string? _downloadUrl;

        [ObservableProperty]
        private string _gpuManufacturer = "Unknown";

        [ObservableProperty]
        private bool _hasChecked;

        public DriverUpdaterViewModel(IScanDataService scanDataService)
        {
            // The handler replaces the version only when the new profile carries a non-empty one,
            // so a later scan without GPU data leaves the last known value in place instead of
            // blanking it.
            scanDataService.ProfileUpdated += () =>
            {
                var profile = scanDataService.LastProfile;
                if (profile != null && !string.IsNullOrEmpty(profile.Gpu.DriverVersion))
                {
                    CurrentDriverVersion = profile.Gpu.DriverVersion;
                }
            };

            // Only use cached data if driver version is available
            if (scanDataService.LastProfile != null && !string.IsNullOrEmpty(scanDataService.LastProfile.Gpu.DriverVersion))
            {
                CurrentDriverVersion = scanDataService.LastProfile.Gpu.DriverVersion;
            }
        }

        [RelayCommand]
        private async Task CheckForUpdatesAsync()
        {
            // Clearing HasChecked first hides the previous results while the query runs; it is set
            // again only if the query finishes without throwing.
            IsLoading = true;
            ErrorMessage = null;
            HasChecked = false;

            try
            {
                // Query actual GPU information via WMI
                await Task.Run(() =>
                {
                    // The query runs inside Task.Run because WMI calls block, and it requests
                    // exactly the four properties the loop reads from each row.
                    using var searcher = new ManagementObjectSearcher(
                        "SELECT Name, DriverVersion, DriverDate, AdapterRAM FROM Win32_VideoController");

                    foreach (ManagementObject mo in searcher.Get())
                    {
                        var name = mo["Name"]?.ToString() ?? "Unknown";
                        // Any adapter whose name contains "Microsoft", in any letter case, is
                        // skipped; if every controller matches, the loop sets nothing and the
                        // properties keep their earlier values.
                        if (name.Contains("Microsoft", StringComparison.OrdinalIgnoreCase))
                            continue; // Skip Microsoft Basic Display Adapter
                        GpuName = name;
                        CurrentDriverVersion = mo["DriverVersion"]?.ToString() ?? "Unknown";

                        var driverDateRaw = mo["DriverDate"]?.ToString();
                        // Dates shorter than 8 characters are reported as Unknown; WMI dates in
                        // DMTF form begin with yyyyMMdd, so when parsing fails the first 8
                        // characters still hold the raw date digits.
                        if (!string.IsNullOrEmpty(driverDateRaw) && driverDateRaw.Length >= 8)
                        {
                            try
                            {
                                var parsed = ManagementDateTimeConverter.ToDateTime(driverDateRaw);
                                DriverDate = parsed.ToString("yyyy-MM-dd");
                            }
                            catch
                            {
                                DriverDate = driverDateRaw.Substring(0, 8);
                            }
                        }
                        else
                        {
                            DriverDate = "Unknown";
                        }

                        var adapterRamRaw = mo["AdapterRAM"];
                        if (adapterRamRaw != null)
                        {
                            // Convert.ToInt64 accepts whichever numeric type WMI returns, and a
                            // size of zero or less is treated as unknown.
                            var ramBytes = Convert.ToInt64(adapterRamRaw);
                            if (ramBytes > 0)
                            {
                                // Sizes of 1 GiB or more show one decimal in GB, and smaller ones
                                // show whole MB: 4294967296 bytes gives "4.0 GB" and 536870912
                                // gives "512 MB".
                                AdapterRam = ramBytes >= 1024L * 1024 * 1024
                                    ? $"{ramBytes / (1024.0 * 1024 * 1024):F1} GB"
                                    : $"{ramBytes / (1024.0 * 1024):F0} MB";
                            }
                            else
                            {
                                AdapterRam = "Unknown";
                            }
                        }
                        else
                        {
                            AdapterRam = "Unknown";
                        }

                        // Identify GPU manufacturer
                        var upper = name.ToUpperInvariant();
                        // The vendor tests run in this order, so a name that matches keywords of
                        // two vendors gets the first one; the trailing space in "RX " requires a
                        // space after those letters.
                        if (upper.Contains("NVIDIA") || upper.Contains("GEFORCE") || upper.Contains("RTX") || upper.Contains("GTX"))
                        {
                            GpuManufacturer = "NVIDIA";
                            DownloadUrl = "https://www.nvidia.com/Download/index.aspx";
                        }
                        else if (upper.Contains("AMD") || upper.Contains("RADEON") || upper.Contains("RX "))
                        {
                            GpuManufacturer = "AMD";
                            DownloadUrl = "https://www.amd.com/en/support";
                        }
                        else if (upper.Contains("INTEL") || upper.Contains("UHD") || upper.Contains("IRIS"))
                        {
                            GpuManufacturer = "Intel";
                            DownloadUrl = "https://www.intel.com/content/www/us/en/download-center/home.html";
                        }
                        else
                        {
                            // A null URL makes the open command return without doing anything.
                            GpuManufacturer = "Unknown";
                            DownloadUrl = null;
                        }

                        break; // Only use the first (primary) video controller
                    }
                });

                // HasChecked becomes true even when no adapter was accepted; in that case the
                // status text is built from earlier or default values.
                HasChecked = true;
                DownloadStatus = $"Detected {GpuName} — Driver v{CurrentDriverVersion} ({DriverDate}). Visit the {GpuManufacturer} website to check for newer versions.";
            }
            catch (Exception ex)
            {
                // Exceptions from the worker, including WMI failures, land here because awaiting
                // Task.Run rethrows them.
                ErrorMessage = $"Failed to query GPU information: {ex.Message}";
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private void OpenDriverDownload()
        {
            // Nothing opens until a check has set a URL for a recognised vendor.
            if (string.IsNullOrEmpty(DownloadUrl))
                return;

            try
            {
                // UseShellExecute must be true for a URL to open in the default browser; with it
                // false, the runtime would try to start the URL as an executable file.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = DownloadUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Failed to open browser: {ex.Message}";
            }
        }
    }
}
