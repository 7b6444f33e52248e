using PCHealthAI.Domain.Constants;

namespace PCHealthAI.Agent.Connection;

/// <summary>
/// The hub's addresses. BaseUrl is set by the app from its ServerUrl setting; device registration
/// uses the same base, so one setting points the device at one server.
/// </summary>
public static class HubUrl
{
    public static string BaseUrl { get; set; } = AppConstants.HubBaseUrl;

    public static string Hub => BaseUrl.TrimEnd('/') + AppConstants.HubPath;

    public static string DeviceRegister => BaseUrl.TrimEnd('/') + AppConstants.DeviceRegisterPath;

    /// <summary>The URL with the device token in access_token, the query parameter SignalR reads for WebSockets.</summary>
    public static string WithAccessToken(string url, string token) =>
        $"{url}{(url.Contains('?') ? '&' : '?')}access_token={Uri.EscapeDataString(token)}";
}
