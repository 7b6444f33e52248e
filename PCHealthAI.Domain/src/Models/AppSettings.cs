/*
 * Holds the app's settings as a mutable object that System.Text.Json reads and writes under the
 * fixed camelCase keys set by each JsonPropertyName attribute. The property initializers are the
 * defaults: a JSON document that leaves out a key keeps the initial value instead of zero or null.
 */
using System.Text.Json.Serialization;
using PCHealthAI.Domain.Constants;
namespace PCHealthAI.Domain.Models;
public class AppSettings
{
    /// <summary>
    /// Every server address the app uses (hub, registration, API, updates) is built from this.
    /// </summary>
    [JsonPropertyName("serverUrl")]
    public string ServerUrl { get; set; } = AppConstants.DefaultServerUrl;

    /// <summary>
    /// Nullable with no initializer, so it stays null until it is set or read from JSON, and
    /// readers must handle that case.
    /// </summary>
    [JsonPropertyName("authToken")]
    public string? AuthToken { get; set; }

    [JsonPropertyName("trustSelfSignedCerts")]
    public bool TrustSelfSignedCerts { get; set; }

    [JsonPropertyName("autoCleanRam")]
    public bool AutoCleanRam { get; set; }

    [JsonPropertyName("alwaysOnTop")]
    public bool AlwaysOnTop { get; set; }

    [JsonPropertyName("startWithWindows")]
    public bool StartWithWindows { get; set; }

    /// <summary>
    /// Theme and LogLevel are free strings, and nothing here limits them to known values.
    /// </summary>
    [JsonPropertyName("theme")]
    public string Theme { get; set; } = "Dark";

    [JsonPropertyName("logLevel")]
    public string LogLevel { get; set; } = "Information";

    [JsonPropertyName("dataRetentionDays")]
    public int DataRetentionDays { get; set; } = 30;

    [JsonPropertyName("minimizeToTray")]
    public bool MinimizeToTray { get; set; } = true;

    [JsonPropertyName("showNotifications")]
    public bool ShowNotifications { get; set; } = true;

    [JsonPropertyName("autoCleanRamIntervalMinutes")]
    public int AutoCleanRamIntervalMinutes { get; set; } = 30;

    [JsonPropertyName("allowRemoteCheckups")]
    public bool AllowRemoteCheckups { get; set; } = true;

    /// <summary>
    /// Starts as an empty list, so code can enumerate it without a null check when the key is
    /// missing. An explicit JSON null still replaces it with null.
    /// </summary>
    [JsonPropertyName("gamingProfiles")]
    public List<GamingProfile> GamingProfiles { get; set; } = [];
}
