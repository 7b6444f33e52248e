/*
 * Holds the app's fixed names, server endpoints, file names and byte and line limits for remote
 * tool output, plus computed folder paths. Every path property is built from AppDataPath, so all
 * of them sit under one per-user folder named after AppName. Each one is recomputed on every read
 * rather than cached.
 */
namespace PCHealthAI.Domain.Constants;

public static class AppConstants
{
    public const string AppName = "PCHealthAI";
    public const string AppVersion = "3.0.0-beta.1";
    public const string SettingsFileName = "settings.json";
    public const string LogFileName = "pchealthai.log";
    public const string ScanHistoryFileName = "scan_history.json";
    public const string DefaultServerUrl = "https://agent-hub.example:5443";

    // Code-signing certificate thumbprint (production).
    public const string CodeSigningThumbprint = "31685C3FB71653FB8D30F06960A37869B978FDE5";

    // SignalR hub (v3)
    public const string HubHost = "agent-hub.example";
    public const int HubPort = 5443;
    /// <summary>
    /// Repeats HubHost and HubPort as one string and has the same value as DefaultServerUrl, so a
    /// change to the host or port must be made in each of these constants.
    /// </summary>
    public const string HubBaseUrl = "https://agent-hub.example:5443";
    public const string HubPath = "/hubs/agent";
    public const string DeviceRegisterPath = "/api/devices/register";
    public const string DeviceTokenFileName = "device.token";
    public const string DeviceIdFileName = "device.id";

    // Streaming / chunking thresholds for remote tool execution output
    public const int ToolOutputFlushMs = 100;
    /// <summary>
    /// The three output limits rise in order, 16 KB, then 256 KB, then 4 MB, so a chunk is smaller
    /// than the stream cap, which is smaller than the kill cap.
    /// </summary>
    public const int ToolOutputChunkBytes = 16 * 1024;      // 16 KB
    public const int ToolOutputStreamMaxBytes = 256 * 1024; // 256 KB
    public const int ToolOutputKillBytes = 4 * 1024 * 1024; // 4 MB
    public const int ToolResultHeadBytes = 4 * 1024;
    public const int ToolResultTailBytes = 4 * 1024;
    public const int ReadFileResultMaxBytes = 24 * 1024;
    public const int ReadFileMaxReadBytes = 256 * 1024;
    public const int ReadFileDefaultMaxLines = 200;
    public const int ReadFileMaxLines = 2000;

    public static string AppDataPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppName);

    public static string LogsPath => Path.Combine(AppDataPath, "Logs");
    public static string BackupsPath => Path.Combine(AppDataPath, "Backups");
    public static string SettingsPath => Path.Combine(AppDataPath, SettingsFileName);
    public static string ScanHistoryPath => Path.Combine(AppDataPath, ScanHistoryFileName);
}
