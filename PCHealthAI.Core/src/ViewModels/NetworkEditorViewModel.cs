/*
 * Lists the machine's network adapters and lets the user edit one adapter's IP, DHCP, DNS and
 * enabled state. Choosing an adapter copies its current settings into the editable fields. Each
 * apply command packs those fields into a single Recommendation for the remediation service, logs
 * the returned results and then re-reads the adapters. Log is the shared output: enumeration, the
 * service's progress events and every command append timestamped lines to it.
 */
using System.Collections.ObjectModel;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PCHealthAI.Core.Services;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;
using PCHealthAI.Remediator;

namespace PCHealthAI.Core.ViewModels;

public partial class NetworkEditorViewModel : ViewModelBase
{
    private readonly IRemediationService  _remediationService;
    private readonly INotificationService _notificationService;
    /// <summary>
    /// Captured once, when the view model is constructed. If that happens on the UI thread,
    /// progress events raised on other threads are posted back to it before touching Log.
    /// </summary>
    private readonly System.Threading.SynchronizationContext? _syncContext = System.Threading.SynchronizationContext.Current;

    public ObservableCollection<NetworkAdapter> Adapters { get; } = new();
    public ObservableCollection<string>         Log      { get; } = new();

    [ObservableProperty] private NetworkAdapter? _selectedAdapter;
    [ObservableProperty] private bool _isApplying;
    [ObservableProperty] private bool _isEditMode;

    // ── Edit mode fields ─────────────────────────────────────────────────────
    [ObservableProperty] private bool   _editDhcp;
    [ObservableProperty] private string _editIp            = string.Empty;
    [ObservableProperty] private string _editSubnet        = "255.255.255.0";
    [ObservableProperty] private string _editGateway       = string.Empty;
    [ObservableProperty] private string _editDnsPrimary    = string.Empty;
    [ObservableProperty] private string _editDnsSecondary  = string.Empty;
    [ObservableProperty] private string _selectedDnsPreset = string.Empty;

    public NetworkEditorViewModel(IRemediationService remediationService, INotificationService notificationService)
    {
        _remediationService  = remediationService;
        _notificationService = notificationService;
        // Post is asynchronous, so a progress line can appear after lines that the command itself
        // writes once the await resumes. Without a context, Log is changed on whatever thread
        // raised the event.
        _remediationService.ProgressChanged += msg =>
        {
            if (_syncContext is not null)
                _syncContext.Post(_ => Log.Add($"[{DateTime.Now:HH:mm:ss}] {msg}"), null);
            else
                Log.Add($"[{DateTime.Now:HH:mm:ss}] {msg}");
        };
        // Fills Adapters at construction so the list is populated before any command runs.
        RefreshAdapters();
    }

    /// <summary>
    /// Hook called by the generated SelectedAdapter setter. Clearing the selection leaves the edit
    /// fields holding their old values and only turns edit mode off.
    /// </summary>
    partial void OnSelectedAdapterChanged(NetworkAdapter? value)
    {
        if (value is null) { IsEditMode = false; return; }
        EditDhcp        = value.IsDhcp;
        EditIp          = value.IpAddress;
        // An adapter with no IPv4 mask, for example a disconnected one, gets the /24 default so
        // the static-IP form still has a mask.
        EditSubnet      = string.IsNullOrEmpty(value.SubnetMask) ? "255.255.255.0" : value.SubnetMask;
        EditGateway     = value.Gateway;
        // Only the first two IPv4 DNS servers fit the form. With one server the secondary field
        // becomes empty, and any third server is dropped.
        EditDnsPrimary  = value.DnsServers.Count > 0 ? value.DnsServers[0] : "";
        EditDnsSecondary = value.DnsServers.Count > 1 ? value.DnsServers[1] : "";
        IsEditMode      = true;
    }

    [RelayCommand]
    private void RefreshAdapters()
    {
        // The list is emptied before enumeration, so a failure part-way leaves only the adapters
        // read so far.
        Adapters.Clear();
        try
        {
            // Loopback and tunnel interfaces are left out. Every other type is listed, including
            // adapters that are down.
            var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                         && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel);

            foreach (var iface in interfaces)
            {
                var props  = iface.GetIPProperties();
                // Only the first IPv4 address and the first IPv4 gateway are kept. IPv6 entries
                // are ignored throughout.
                var ipv4   = props.UnicastAddresses
                    .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                var gw     = props.GatewayAddresses
                    .FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork);
                var dns    = props.DnsAddresses
                    .Where(d => d.AddressFamily == AddressFamily.InterNetwork)
                    .ToList();

                // Speed is in bits per second and is divided down by integer division, so
                // 1_000_000_000 gives 1000 and anything below one million gives 0.
                var adapter = new NetworkAdapter
                {
                    Name        = iface.Name,
                    Description = iface.Description,
                    MacAddress  = iface.GetPhysicalAddress().ToString(),
                    LinkSpeedMbps = iface.Speed / 1_000_000,
                    IsEnabled = iface.OperationalStatus == OperationalStatus.Up,
                    IpAddress   = ipv4?.Address.ToString() ?? "",
                    SubnetMask  = ipv4?.IPv4Mask?.ToString() ?? "",
                    AdapterType = iface.NetworkInterfaceType.ToString(),
                    Status      = iface.OperationalStatus.ToString(),
                    Gateway     = gw?.Address.ToString() ?? "",
                };

                foreach (var d in dns) adapter.DnsServers.Add(d.ToString());

                // DHCP via NetworkInformation extended props
                try { adapter.IsDhcp = props.GetIPv4Properties()?.IsDhcpEnabled ?? false; }
                catch { /* not available on all adapters */ }

                Adapters.Add(adapter);
            }
        }
        catch (Exception ex)
        {
            Log.Add($"[{DateTime.Now:HH:mm:ss}] [ERROR] Failed to enumerate adapters: {ex.Message}");
        }
        // Written even after a failure, so the count shows how many adapters were added before the
        // exception.
        Log.Add($"[{DateTime.Now:HH:mm:ss}] Found {Adapters.Count} adapter(s).");
    }

    [RelayCommand]
    private void ApplyDnsPreset(string preset)
    {
        // Unknown preset names fall through to the current values. The fields stay unchanged, but
        // SelectedDnsPreset and the log still record the name.
        var (p, s) = preset switch
        {
            "Google"     => ("8.8.8.8",  "8.8.4.4"),
            "Cloudflare" => ("1.1.1.1",  "1.0.0.1"),
            "Quad9"      => ("9.9.9.9",  "149.112.112.112"),
            _            => (EditDnsPrimary, EditDnsSecondary),
        };
        // Only the edit fields change here. Nothing reaches the adapter until ApplyDnsAsync runs.
        EditDnsPrimary    = p;
        EditDnsSecondary  = s;
        SelectedDnsPreset = preset;
        Log.Add($"[{DateTime.Now:HH:mm:ss}] DNS preset loaded: {preset} ({p} / {s}). Click Apply DNS to save.");
    }

    [RelayCommand]
    private async Task ApplyStaticIpAsync()
    {
        if (SelectedAdapter is null) return;
        // Stays true until the finally block, even on failure or exception.
        IsApplying = true;
        Log.Add($"[{DateTime.Now:HH:mm:ss}] Setting static IP on {SelectedAdapter.Name}...");
        try
        {
            // The field values are passed exactly as typed. This method does no address
            // validation, and the keys must match what the handler for SetStaticIp reads.
            var rec = new Recommendation
            {
                ActionId = ActionId.SetStaticIp,
                Title = $"Set static IP on {SelectedAdapter.Name}",
                Parameters = new Dictionary<string, string>
                {
                    ["adapterName"] = SelectedAdapter.Name,
                    ["ip"]          = EditIp,
                    ["subnet"]      = EditSubnet,
                    ["gateway"]     = EditGateway,
                },
            };
            // Task.Run moves the service call off the calling thread. The await then resumes on
            // the captured context, so LogResults and RefreshAdapters update the bound collections
            // there.
            LogResults(await Task.Run(() => _remediationService.ApplyAsync([rec])));
            // Re-reading shows the state the operating system now reports. The selected object is
            // not replaced by this refresh.
            RefreshAdapters();
        }
        catch (Exception ex)
        {
            Log.Add($"[{DateTime.Now:HH:mm:ss}] [ERROR] {ex.Message}");
            _notificationService.Show($"Operation failed: {ex.Message}", NotificationType.Error);
        }
        finally { IsApplying = false; }
    }

    [RelayCommand]
    private async Task ApplyDhcpAsync()
    {
        if (SelectedAdapter is null) return;
        IsApplying = true;
        Log.Add($"[{DateTime.Now:HH:mm:ss}] Enabling DHCP on {SelectedAdapter.Name}...");
        try
        {
            // Only the adapter name is sent. The IP and DNS edit fields play no part in this
            // action.
            var rec = new Recommendation
            {
                ActionId = ActionId.SetDhcp,
                Title = $"Enable DHCP on {SelectedAdapter.Name}",
                Parameters = new Dictionary<string, string> { ["adapterName"] = SelectedAdapter.Name },
            };
            LogResults(await Task.Run(() => _remediationService.ApplyAsync([rec])));
            RefreshAdapters();
        }
        catch (Exception ex)
        {
            Log.Add($"[{DateTime.Now:HH:mm:ss}] [ERROR] {ex.Message}");
            _notificationService.Show($"Operation failed: {ex.Message}", NotificationType.Error);
        }
        finally { IsApplying = false; }
    }

    [RelayCommand]
    private async Task ApplyDnsAsync()
    {
        if (SelectedAdapter is null) return;
        IsApplying = true;
        Log.Add($"[{DateTime.Now:HH:mm:ss}] Setting DNS on {SelectedAdapter.Name}...");
        try
        {
            // An empty secondary field is still sent as an empty string under the "secondary" key.
            var rec = new Recommendation
            {
                ActionId = ActionId.SetDnsServers,
                Title = $"Set DNS on {SelectedAdapter.Name}",
                Parameters = new Dictionary<string, string>
                {
                    ["adapterName"] = SelectedAdapter.Name,
                    ["primary"]     = EditDnsPrimary,
                    ["secondary"]   = EditDnsSecondary,
                },
            };
            LogResults(await Task.Run(() => _remediationService.ApplyAsync([rec])));
            RefreshAdapters();
        }
        catch (Exception ex)
        {
            Log.Add($"[{DateTime.Now:HH:mm:ss}] [ERROR] {ex.Message}");
            _notificationService.Show($"Operation failed: {ex.Message}", NotificationType.Error);
        }
        finally { IsApplying = false; }
    }

    [RelayCommand]
    private async Task ToggleAdapterAsync()
    {
        if (SelectedAdapter is null) return;
        // The action is chosen from the last enumerated state, so a stale IsEnabled sends the
        // opposite command; RefreshAdapters afterwards resyncs it.
        bool currentlyUp = SelectedAdapter.IsEnabled;
        // For example, an adapter enumerated as Up produces DisableAdapter with the verb
        // "Disabling".
        var actionId = currentlyUp ? ActionId.DisableAdapter : ActionId.EnableAdapter;
        var verb = currentlyUp ? "Disabling" : "Enabling";
        IsApplying = true;
        Log.Add($"[{DateTime.Now:HH:mm:ss}] {verb} {SelectedAdapter.Name}...");
        try
        {
            var rec = new Recommendation
            {
                ActionId = actionId,
                Title = $"{verb} {SelectedAdapter.Name}",
                Parameters = new Dictionary<string, string> { ["adapterName"] = SelectedAdapter.Name },
            };
            LogResults(await Task.Run(() => _remediationService.ApplyAsync([rec])));
            // Waits 1.5 seconds before re-reading, giving the adapter time to change its
            // operational status so that IsEnabled and Status reflect the toggle.
            await Task.Delay(1500);
            RefreshAdapters();
        }
        catch (Exception ex)
        {
            Log.Add($"[{DateTime.Now:HH:mm:ss}] [ERROR] {ex.Message}");
            _notificationService.Show($"Operation failed: {ex.Message}", NotificationType.Error);
        }
        finally { IsApplying = false; }
    }

    /// <summary>
    /// Writes one log line per result and then a summary. A result counts as successful only if its
    /// status is Success, and an empty list counts as all OK.
    /// </summary>
    private void LogResults(List<FixResult> results)
    {
        foreach (var r in results)
        {
            // Any status other than Success is shown under its enum name as the tag.
            var tag = r.Status == FixStatus.Success ? "OK" : r.Status.ToString();
            Log.Add($"[{DateTime.Now:HH:mm:ss}] [{tag}] {r.Message}");
        }
        bool allOk = results.All(r => r.Status == FixStatus.Success);
        Log.Add($"[{DateTime.Now:HH:mm:ss}] {(allOk ? "Done — changes applied successfully." : "Done — some operations had issues. Check log above.")}");
        // One notification is shown per batch, whatever the number of results.
        if (allOk)
            _notificationService.Show("Network changes applied successfully.", NotificationType.Success);
        else
            _notificationService.Show("Some network operations had issues. Check the log.", NotificationType.Warning);
    }
}
