/*
 * Reports this machine's state to a fleet server every minute and passes commands from the reply
 * to CommandReceived subscribers. Other code pushes the latest score, usage figures, scan time and
 * fixes into fields. The timer thread sends whatever values are current at that moment. Only the
 * fix list is locked, because it is the only field copied element by element. Nothing is sent
 * until Start is called.
 */
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using PCHealthAI.Domain.Models;
using PCHealthAI.Infrastructure.Settings;

namespace PCHealthAI.Core.Services;

public class HeartbeatService : IHeartbeatService
{
    private readonly HttpClient _httpClient;
    private readonly IScanDataService _scanDataService;
    private readonly ISettingsService _settings;
    /// <summary>
    /// Kept in a field so the timer stays reachable and keeps firing.
    /// </summary>
    private Timer? _timer;
    private int _healthScore;
    private double _cpuUsage;
    private double _ramUsage;
    private double _diskUsage;
    /// <summary>
    /// Sent as null until a scan time is given.
    /// </summary>
    private DateTime? _lastScanTime;
    private readonly List<string> _recentFixes = new();

    public event Action<RemoteCommand>? CommandReceived;

    public HeartbeatService(HttpClient httpClient, IScanDataService scanDataService, ISettingsService settings)
    {
        _httpClient = httpClient;
        _scanDataService = scanDataService;
        _settings = settings;
    }

    public void Start()
    {
        // The first heartbeat goes out after 10 seconds and then every 60, on thread-pool threads,
        // so CommandReceived handlers run off the UI thread.
        _timer = new Timer(
            async _ => await SendHeartbeatAsync(),
            null,
            TimeSpan.FromSeconds(10),
            TimeSpan.FromSeconds(60));
    }

    public void UpdateHealthScore(int score) => _healthScore = score;

    public void UpdateMetrics(double cpu, double ram, double disk)
    {
        _cpuUsage = cpu;
        _ramUsage = ram;
        _diskUsage = disk;
    }

    public void UpdateLastScanTime(DateTime scanTime) => _lastScanTime = scanTime;

    public void AddRecentFix(string fixName)
    {
        // The timer thread copies the list for each heartbeat, so changes and the copy share a lock.
        lock (_recentFixes)
        {
            _recentFixes.Add(fixName);
            // The oldest entry is dropped once a 21st arrives, so after 25 fixes only fixes 6
            // through 25 remain.
            if (_recentFixes.Count > 20)
                _recentFixes.RemoveAt(0);
        }
    }

    private async Task SendHeartbeatAsync()
    {
        try
        {
            List<string> recentFixes;
            lock (_recentFixes) recentFixes = new List<string>(_recentFixes);
            var heartbeat = new ClientInfo
            {
                Hostname = Environment.MachineName,
                Version = "2.3.0",
                HealthScore = _healthScore,
                Status = "running",
                CpuUsage = _cpuUsage,
                RamUsage = _ramUsage,
                DiskUsage = _diskUsage,
                LastScanTime = _lastScanTime,
                RecentFixes = recentFixes,
                IpAddress = GetLocalIp(),
                OsVersion = Environment.OSVersion.VersionString
            };

            var response = await _httpClient.PostAsJsonAsync(
                $"{_settings.Current.ServerUrl}/api/fleet/heartbeat", heartbeat);

            // Commands are read only from a successful reply. Failures are dropped silently and
            // the next tick tries again.
            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<HeartbeatResponse>();
                if (result?.PendingCommands is not null)
                {
                    // Commands are raised in server order on the timer thread, and a throwing
                    // handler ends the loop through the catch below.
                    foreach (var cmd in result.PendingCommands)
                        CommandReceived?.Invoke(cmd);
                }
            }
        }
        catch { }
    }

    private static string GetLocalIp()
    {
        try
        {
            // Takes the first IPv4 address for the local host name, and reports "unknown" if there
            // is only IPv6 or the lookup fails.
            return System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName())
                .AddressList
                .FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                ?.ToString() ?? "unknown";
        }
        catch
        {
            return "unknown";
        }
    }
}
