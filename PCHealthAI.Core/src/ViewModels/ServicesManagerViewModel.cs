/*
 * Lists the machine's Windows services for a view, labels each with a description, category and
 * trust level, and lets the user filter the list and start or stop a service. LoadServicesAsync
 * reads every service on a worker task, fills in labels from a fixed name table or a display-name
 * guess, then replaces Services, recomputes the counts and calls ApplyFilter. ApplyFilter builds
 * FilteredServices from Services using StatusFilter and SearchFilter, and runs again whenever
 * either filter property changes. ToggleServiceAsync hands one enable or disable recommendation to
 * the remediation service and then reloads the whole list, since item status is only refreshed by
 * a load. Nothing is loaded at construction, so the load command has to run before either list
 * holds items.
 */
using System.Collections.ObjectModel;
using System.ServiceProcess;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;
using PCHealthAI.Remediator;

namespace PCHealthAI.Core.ViewModels;

public partial class ServicesManagerViewModel : ViewModelBase
{
    /// <summary>
    /// Used only by ToggleServiceAsync to carry out the start or stop.
    /// </summary>
    private readonly IRemediationService _remediationService;

    // ── Properties ──────────────────────────────────────────────────

    [ObservableProperty] private ObservableCollection<ServiceItem> _services = [];
    /// <summary>
    /// The list the view shows; ApplyFilter replaces it with a new collection instead of editing
    /// it, so the generated setter raises a change notification each time.
    /// </summary>
    [ObservableProperty] private ObservableCollection<ServiceItem> _filteredServices = [];
    [ObservableProperty] private string _searchFilter = "";
    /// <summary>
    /// Only "Running", "Stopped" and "Review" narrow the list; "All" or any other value keeps every
    /// service.
    /// </summary>
    [ObservableProperty] private string _statusFilter = "All";
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private int _totalCount;
    /// <summary>
    /// These counts come from the full Services list, so searching or filtering does not change
    /// them.
    /// </summary>
    [ObservableProperty] private int _runningCount;
    [ObservableProperty] private int _stoppedCount;
    /// <summary>
    /// Counts only services whose trust label is exactly "Review"; the "Unknown" label given to
    /// unlisted services is not included.
    /// </summary>
    [ObservableProperty] private int _reviewCount;
    /// <summary>
    /// Stays true from the start of a toggle until its follow-up reload has finished.
    /// </summary>
    [ObservableProperty] private bool _isToggling;

    // ── Service Descriptions for well-known services ────────────────

    private static readonly Dictionary<string, (string Description, string Category, string TrustLevel)> KnownServices =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["wuauserv"] = ("Manages Windows Update downloads and installation", "Windows Core", "Trusted"),
            ["BITS"] = ("Background Intelligent Transfer Service for downloads", "Windows Core", "Trusted"),
            ["WinDefend"] = ("Microsoft Defender Antivirus real-time protection", "Security", "Trusted"),
            ["mpssvc"] = ("Windows Firewall - protects against unauthorized access", "Security", "Trusted"),
            ["SecurityHealthService"] = ("Windows Security Center health monitoring", "Security", "Trusted"),
            ["EventLog"] = ("Windows Event Log - records system events", "Windows Core", "Trusted"),
            ["Spooler"] = ("Print Spooler - manages print jobs", "Windows Core", "Trusted"),
            ["AudioSrv"] = ("Windows Audio service", "Windows Core", "Trusted"),
            ["Audiosrv"] = ("Windows Audio service", "Windows Core", "Trusted"),
            ["Dhcp"] = ("DHCP Client - obtains IP addresses automatically", "Networking", "Trusted"),
            ["Dnscache"] = ("DNS Client - caches DNS lookups for performance", "Networking", "Trusted"),
            ["LanmanWorkstation"] = ("SMB client for network file sharing", "Networking", "Trusted"),
            ["Themes"] = ("Windows Themes and visual styles", "Windows Core", "Trusted"),
            ["Schedule"] = ("Task Scheduler - runs scheduled tasks", "Windows Core", "Trusted"),
            ["SysMain"] = ("Superfetch/SysMain - preloads frequently used apps (can use high disk)", "Windows Core", "Safe"),
            ["DiagTrack"] = ("Connected User Experiences and Telemetry (sends data to Microsoft)", "Microsoft", "Review"),
            ["WSearch"] = ("Windows Search indexing service (can use high disk/CPU)", "Windows Core", "Safe"),
            ["XblAuthManager"] = ("Xbox Live Auth Manager - only needed for Xbox/gaming features", "Microsoft", "Safe"),
            ["XblGameSave"] = ("Xbox Live Game Save - syncs game saves to Xbox Live", "Microsoft", "Safe"),
            ["WpnService"] = ("Windows Push Notifications", "Microsoft", "Safe"),
            ["TabletInputService"] = ("Touch Keyboard and Handwriting Panel (not needed on desktops)", "Microsoft", "Safe"),
            ["Fax"] = ("Windows Fax service (rarely needed)", "Windows Core", "Safe"),
            ["MapsBroker"] = ("Downloaded Maps Manager for Windows Maps app", "Microsoft", "Safe"),
            ["lfsvc"] = ("Geolocation Service - tracks device location", "Microsoft", "Review"),
            ["RemoteRegistry"] = ("Allows remote registry editing (security risk if enabled)", "Networking", "Review"),
            ["TermService"] = ("Remote Desktop Services", "Networking", "Safe"),
            ["W32Time"] = ("Windows Time - synchronizes system clock", "Windows Core", "Trusted"),
            ["CryptSvc"] = ("Cryptographic Services - SSL, code signing", "Security", "Trusted"),
            ["BFE"] = ("Base Filtering Engine - network security foundation", "Security", "Trusted"),
            ["nsi"] = ("Network Store Interface Service", "Networking", "Trusted"),
            ["Winmgmt"] = ("Windows Management Instrumentation (WMI)", "Windows Core", "Trusted"),
            ["RpcSs"] = ("Remote Procedure Call - core Windows service", "Windows Core", "Trusted"),
            ["DcomLaunch"] = ("DCOM Server Process Launcher - core", "Windows Core", "Trusted"),
            ["PcaSvc"] = ("Program Compatibility Assistant", "Windows Core", "Safe"),
            ["WlanSvc"] = ("WLAN AutoConfig - manages WiFi connections and profiles", "Networking", "Trusted"),
            ["NlaSvc"] = ("Network Location Awareness - identifies connected networks", "Networking", "Trusted"),
            ["Netman"] = ("Network Connections - manages Network and Dial-Up Connections folder", "Networking", "Trusted"),
            ["PolicyAgent"] = ("IPsec Policy Agent - applies IPsec security policies", "Security", "Trusted"),
            ["SessionEnv"] = ("Remote Desktop Configuration - manages Remote Desktop sessions", "Networking", "Safe"),
            ["PlugPlay"] = ("Plug and Play - detects and configures new hardware devices", "Windows Core", "Trusted"),
            ["Power"] = ("Power - manages power policy and power event notifications", "Windows Core", "Trusted"),
            ["ProfSvc"] = ("User Profile Service - loads and unloads user profiles", "Windows Core", "Trusted"),
            ["FontCache"] = ("Windows Font Cache - caches font data for improved performance", "Windows Core", "Trusted"),
            ["StorSvc"] = ("Storage Service - provides enabling services for storage settings", "Windows Core", "Trusted"),
            ["DPS"] = ("Diagnostic Policy Service - detects and troubleshoots problems", "Windows Core", "Safe"),
            ["WdiServiceHost"] = ("Diagnostic Service Host - hosts diagnostics for system components", "Windows Core", "Safe"),
            ["WMPNetworkSvc"] = ("Windows Media Player Network Sharing Service", "Microsoft", "Safe"),
            ["OneSyncSvc"] = ("Sync Host - synchronizes mail, contacts, calendar, and more", "Microsoft", "Safe"),
            ["CDPSvc"] = ("Connected Devices Platform Service - enables device discovery", "Microsoft", "Safe"),
            ["CDPUserSvc"] = ("Connected Devices Platform User Service - per-user device connectivity", "Microsoft", "Safe"),
            ["UsoSvc"] = ("Update Orchestrator Service - manages Windows Update operations", "Windows Core", "Trusted"),
            ["wlidsvc"] = ("Microsoft Account Sign-in Assistant - enables user sign-in with Microsoft accounts", "Microsoft", "Safe"),
            ["AppXSvc"] = ("AppX Deployment Service - deploys Store applications", "Microsoft", "Trusted"),
            ["tiledatamodelsvc"] = ("Tile Data model server - manages Start menu tile data", "Microsoft", "Safe"),
            ["InstallService"] = ("Microsoft Store Install Service - supports Store infrastructure", "Microsoft", "Safe"),
            ["LicenseManager"] = ("Windows License Manager - provides infrastructure for Microsoft Store", "Microsoft", "Safe"),
            ["TokenBroker"] = ("Web Account Manager - handles web account tokens and SSO", "Microsoft", "Safe"),
            ["ClipSVC"] = ("Client License Service - provides infrastructure for Microsoft Store", "Microsoft", "Trusted"),
            ["gupdate"] = ("Google Update Service", "Third Party", "Safe"),
            ["gupdatem"] = ("Google Update Service (on-demand)", "Third Party", "Safe"),
            ["edgeupdate"] = ("Microsoft Edge Update Service", "Microsoft", "Safe"),
            ["edgeupdatem"] = ("Microsoft Edge Update (on-demand)", "Microsoft", "Safe"),
            ["NVDisplay.ContainerLocalSystem"] = ("NVIDIA Display Container - GPU driver service", "Third Party", "Trusted"),
            ["Steam Client Service"] = ("Steam gaming platform service", "Third Party", "Safe"),
        };

    // ── Constructor ─────────────────────────────────────────────────

    public ServicesManagerViewModel(IRemediationService remediationService)
    {
        // No services are read here; until LoadServicesAsync runs, Services is empty and
        // ToggleServiceAsync returns without doing anything.
        _remediationService = remediationService;
    }

    // ── Relay Commands ──────────────────────────────────────────────

    [RelayCommand]
    private void SetStatusFilter(string filter)
    {
        // The generated setter calls OnStatusFilterChanged only when the value actually differs,
        // so choosing the current filter again does not re-filter.
        StatusFilter = filter;
    }

    [RelayCommand]
    private void ApplyFilter()
    {
        // The conditions below are lazy and are only evaluated when the collection is built at the
        // end.
        var filtered = Services.AsEnumerable();

        // Status and trust checks are exact, case-sensitive string matches against the text stored
        // by LoadServicesAsync.
        if (StatusFilter == "Running")
            filtered = filtered.Where(s => s.Status == "Running");
        else if (StatusFilter == "Stopped")
            filtered = filtered.Where(s => s.Status == "Stopped");
        else if (StatusFilter == "Review")
            filtered = filtered.Where(s => s.TrustLevel == "Review");

        if (!string.IsNullOrWhiteSpace(SearchFilter))
        {
            // Surrounding spaces are dropped, so " dns " searches for "dns"; with StatusFilter
            // "Review" that still leaves out Dnscache, whose table entry is "Trusted".
            var search = SearchFilter.Trim();
            // A match in any of the three fields, ignoring case, keeps the service.
            filtered = filtered.Where(s =>
                s.DisplayName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                s.Name.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                s.Description.Contains(search, StringComparison.OrdinalIgnoreCase));
        }

        // Items keep the DisplayName order set by the load, because filtering never reorders them.
        FilteredServices = new ObservableCollection<ServiceItem>(filtered);
    }

    /// <summary>
    /// The generated SearchFilter setter calls this hook, so every change of the search text
    /// re-filters at once.
    /// </summary>
    partial void OnSearchFilterChanged(string value)
    {
        ApplyFilter();
    }

    partial void OnStatusFilterChanged(string value)
    {
        ApplyFilter();
    }

    /// <summary>
    /// The generated command drops the Async suffix; ToggleServiceAsync also awaits this method
    /// directly.
    /// </summary>
    [RelayCommand]
    private async Task LoadServicesAsync()
    {
        IsLoading = true;
        StatusMessage = "Loading services...";

        try
        {
            // Enumeration and the per-service reads run on a worker task; the collection and count
            // assignments below happen only after it completes.
            var services = await Task.Run(() =>
            {
                var result = new List<ServiceItem>();

                // A failure to enumerate at all is swallowed, so the list returned is empty and the
                // load then reports zero services instead of an error.
                try
                {
                    var allServices = ServiceController.GetServices();

                    // Sorting happens once here, and every later filtered view inherits this
                    // order.
                    foreach (var svc in allServices.OrderBy(s => s.DisplayName))
                    {
                        // Each controller holds a service handle, released once its values are read.
                        using var controller = svc;
                        // Reading Status or StartType can throw for a single service; that one is left
                        // out and the later ones are still listed.
                        ServiceItem item;
                        try
                        {
                            // Status and StartType are stored as the enum names, for example
                            // "Running" or "Stopped", and every later comparison uses those
                            // strings.
                            item = new ServiceItem
                            {
                                Name = svc.ServiceName,
                                DisplayName = svc.DisplayName,
                                Status = svc.Status.ToString(),
                                StartType = svc.StartType.ToString()
                            };
                        }
                        catch (Exception)
                        {
                            continue;
                        }

                        // The table uses a case-insensitive comparer and is keyed by service name,
                        // not display name, so "wuauserv" and "WUAUSERV" find the same entry; the
                        // two audio keys that differ only in case share one entry, with the later
                        // initializer value in place.
                        if (KnownServices.TryGetValue(svc.ServiceName, out var info))
                        {
                            item.Description = info.Description;
                            item.Category = info.Category;
                            item.TrustLevel = info.TrustLevel;
                        }
                        else
                        {
                            // Best-effort categorization based on display name patterns
                            if (svc.DisplayName.Contains("Windows", StringComparison.OrdinalIgnoreCase) ||
                                svc.DisplayName.Contains("Microsoft", StringComparison.OrdinalIgnoreCase))
                            {
                                item.Category = "Microsoft";
                                item.TrustLevel = "Safe";
                            }
                            else
                            {
                                // Every other unlisted service gets the "Unknown" trust label,
                                // which neither the "Review" filter nor ReviewCount picks up.
                                item.Category = "Third Party";
                                item.TrustLevel = "Unknown";
                            }
                        }

                        // Reached only when both Status and StartType could be read.
                        result.Add(item);
                    }
                }
                catch (Exception)
                {
                    // System may block service enumeration
                }

                return result;
            });

            // A new collection replaces the old one, and the counts and filtered view below are
            // all rebuilt from this list.
            Services = new ObservableCollection<ServiceItem>(services);
            TotalCount = services.Count;
            // Services in other states, such as paused or pending, count in neither total, so with
            // 250 services, 120 running and 125 stopped, the remaining 5 appear only in
            // TotalCount.
            RunningCount = services.Count(s => s.Status == "Running");
            StoppedCount = services.Count(s => s.Status == "Stopped");
            ReviewCount = services.Count(s => s.TrustLevel == "Review");
            // After a load, the view keeps the current SearchFilter and StatusFilter.
            ApplyFilter();
            // This message also appears when enumeration failed inside the worker and the list is
            // empty, as "Loaded 0 services".
            StatusMessage = $"Loaded {services.Count} services ({RunningCount} running, {StoppedCount} stopped).";
        }
        catch (Exception ex)
        {
            // The worker catches its own errors, so this catch only sees failures in the steps
            // after the await.
            StatusMessage = $"Failed to load services: {ex.Message}";
        }
        finally
        {
            // Cleared on success and on failure alike, so the loading state never stays on.
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ToggleServiceAsync(string serviceName)
    {
        // The match uses the exact, case-sensitive service name and searches the full list, so a
        // service hidden by the current filters can still be toggled.
        var serviceItem = Services.FirstOrDefault(s => s.Name == serviceName);
        // An unknown name returns silently, with no status message and no change to IsToggling.
        if (serviceItem == null) return;

        // Both the verb and the action come from one check: only "Running" leads to a stop, and
        // any other status, such as "Stopped" or "Paused", leads to a start.
        var action = serviceItem.Status == "Running" ? "Stopping" : "Starting";
        var actionId = serviceItem.Status == "Running" ? ActionId.DisableService : ActionId.EnableService;

        IsToggling = true;
        StatusMessage = $"{action} {serviceItem.DisplayName}...";

        try
        {
            // The service name travels to the remediation service only through the "serviceName"
            // parameter; the title, such as "Disable Print Spooler", is built from the same action
            // choice.
            var rec = new Recommendation
            {
                ActionId = actionId,
                Title = $"{(actionId == ActionId.DisableService ? "Disable" : "Enable")} {serviceItem.DisplayName}",
                Parameters = new Dictionary<string, string> { ["serviceName"] = serviceName }
            };

            // One recommendation goes in, and only the first result is read back.
            var results = await _remediationService.ApplyAsync(
                new[] { rec }.ToList());

            var result = results.FirstOrDefault();
            // An empty result list or any status other than Success is treated as a failure.
            if (result != null && result.Status == FixStatus.Success)
            {
                StatusMessage = $"{serviceItem.DisplayName} {(actionId == ActionId.DisableService ? "stopped" : "started")} successfully.";
            }
            else
            {
                // The verb is the lowercased action word, and a missing error text becomes
                // "Unknown error".
                StatusMessage = $"Failed to {action.ToLower()} {serviceItem.DisplayName}: {result?.Error ?? "Unknown error"}";
            }

            // The list is reloaded because Status is not updated in place. Without the reload, the
            // next toggle would pick its direction from stale text. The outcome is shown again
            // afterwards, since the reload writes its own messages.
            var outcome = StatusMessage;
            // The reload runs after failures too, and it catches its own errors, so the line below
            // always runs once the reload returns.
            await LoadServicesAsync();
            // Restores the toggle outcome over the load summary the reload wrote.
            StatusMessage = outcome;
        }
        catch (Exception ex)
        {
            // Reached when ApplyAsync throws; no reload happens then, so the list keeps the
            // statuses it had before.
            StatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            // Cleared only after both the change and the reload are done.
            IsToggling = false;
        }
    }
}
