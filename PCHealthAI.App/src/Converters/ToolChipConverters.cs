using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using PCHealthAI.Core.ViewModels.Checkup;

namespace PCHealthAI.App.Converters;

/// <summary>ToolChip → short state word shown inside a work-log row.</summary>
public sealed class ToolChipToTextConverter : IValueConverter
{
    /// <summary>
    /// Unknown chip values and non-chip input both yield an empty label rather than throwing.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is ToolChip chip ? chip switch
        {
            ToolChip.Running => "running",
            ToolChip.ReadOnlyRan => "read-only · ran",
            ToolChip.Failed => "failed",
            ToolChip.Asked => "asked",
            ToolChip.Denied => "denied",
            ToolChip.ChangedRan => "changed · ran",
            ToolChip.AllowedRan => "allowed · ran",
            ToolChip.LookedUp => "looked up",
            _ => ""
        } : "";

    /// <summary>
    /// One-way only: labels cannot be mapped back to a chip.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>ToolChip → tinted background brush for the work-log row pill.
/// Frozen singletons, never recreated per call.</summary>
public sealed class ToolChipToBrushConverter : IValueConverter
{
    /// <summary>
    /// Created once per type and shared by every converter instance and call.
    /// </summary>
    private static readonly Brush Neutral = Freeze("#64748B");
    private static readonly Brush Success = Freeze("#16A34A");
    private static readonly Brush Danger = Freeze("#DC2626");
    private static readonly Brush Warning = Freeze("#D97706");
    private static readonly Brush Indigo = Freeze("#4F46E5");

    private static Brush Freeze(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // Freezing makes the shared brush immutable, so one instance can be used from any thread
        // and by every row.
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Running and Asked share the warning tint; Failed and Denied share danger; Changed and
    /// Allowed share success. Anything unmatched falls back to Neutral.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is ToolChip chip ? chip switch
        {
            ToolChip.Running => Warning,
            ToolChip.ReadOnlyRan => Neutral,
            ToolChip.Failed => Danger,
            ToolChip.Asked => Warning,
            ToolChip.Denied => Danger,
            ToolChip.ChangedRan => Success,
            ToolChip.AllowedRan => Success,
            ToolChip.LookedUp => Indigo,
            _ => Neutral
        } : Neutral;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
