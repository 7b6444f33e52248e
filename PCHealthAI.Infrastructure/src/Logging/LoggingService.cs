using Serilog;
using PCHealthAI.Domain.Constants;

namespace PCHealthAI.Infrastructure.Logging;

public static class LoggingService
{
    private static ILogger? _logger;

    public static ILogger Logger => _logger ?? throw new InvalidOperationException("Logger not initialized. Call Initialize first.");

    public static void Initialize(string logLevel = "Information")
    {
        // Unrecognised or differently cased names, including "Verbose" and "Fatal", fall back to
        // Information.
        var level = logLevel switch
        {
            "Debug" => Serilog.Events.LogEventLevel.Debug,
            "Warning" => Serilog.Events.LogEventLevel.Warning,
            "Error" => Serilog.Events.LogEventLevel.Error,
            _ => Serilog.Events.LogEventLevel.Information
        };

        Directory.CreateDirectory(AppConstants.LogsPath);

        // Until this runs, Logger throws; calling again replaces the logger without disposing the
        // previous one.
        _logger = new LoggerConfiguration()
            .MinimumLevel.Is(level)
            .WriteTo.File(
                Path.Combine(AppConstants.LogsPath, AppConstants.LogFileName),
                rollingInterval: Serilog.RollingInterval.Day,
                retainedFileCountLimit: 30,
                fileSizeLimitBytes: 1073741824,
                outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();
    }
}
