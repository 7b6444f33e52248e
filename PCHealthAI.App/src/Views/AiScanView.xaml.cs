/*
 * Drives a chat-style scan screen. The user control loads its XAML and resolves its view model
 * from the application's service provider, then lets background threads add messages, scrolls to
 * the end on each collection change and initializes the view model once loaded. The selector picks
 * a XAML template by each message's runtime type. The converters turn risk levels into badge
 * brushes and short labels, fix state into visibility and narrative style into text brushes. The
 * click handlers flip flags on the item bound to the clicked element, or ask the view model to
 * recount the selection.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using PCHealthAI.Core.ViewModels;
using PCHealthAI.Domain.Models;

namespace PCHealthAI.App.Views;

/// <summary>
/// Template selector for AI Scan messages.
/// </summary>
public class AiScanTemplateSelector : System.Windows.Controls.DataTemplateSelector
{
    /// <summary>
    /// Each property is assigned in XAML; a message type whose property is left unset gets null,
    /// the same result the fallback arm gives for unknown types.
    /// </summary>
    public DataTemplate? NarrativeTemplate { get; set; }
    public DataTemplate? ProgressTemplate { get; set; }
    public DataTemplate? FindingTemplate { get; set; }
    public DataTemplate? FixResultTemplate { get; set; }
    public DataTemplate? CategoryDividerTemplate { get; set; }
    public DataTemplate? ScanSummaryTemplate { get; set; }
    public DataTemplate? BatchFixPromptTemplate { get; set; }

    public override DataTemplate? SelectTemplate(object item, DependencyObject container)
    {
        // Matches on the item's runtime type, so each message class maps to one template; any
        // other item, including null, goes to the base selector, which returns null.
        return item switch
        {
            NarrativeMessage => NarrativeTemplate,
            ProgressMessage => ProgressTemplate,
            FindingMessage => FindingTemplate,
            FixResultMessage => FixResultTemplate,
            CategoryDividerMessage => CategoryDividerTemplate,
            ScanSummaryMessage => ScanSummaryTemplate,
            BatchFixPromptMessage => BatchFixPromptTemplate,
            _ => base.SelectTemplate(item, container)
        };
    }
}

/// <summary>
/// AI Scan chat interface.
/// </summary>
public partial class AiScanView : System.Windows.Controls.UserControl
{
    // Lock object used by BindingOperations.EnableCollectionSynchronization so that
    // background AddMessage() calls are marshalled safely onto the UI thread.
    private static readonly object _messagesLock = new();

    public AiScanView()
    {
        InitializeComponent();

        // GetRequiredService throws if the view model is not registered, so construction fails
        // instead of leaving the view without a DataContext.
        var viewModel = App.Services.GetRequiredService<AiScanViewModel>();
        DataContext = viewModel;

        // Allow AI scan threads to call AddMessage() without a cross-thread exception.
        System.Windows.Data.BindingOperations.EnableCollectionSynchronization(
            viewModel.Messages, _messagesLock);

        // Auto-scroll to bottom whenever a new message is appended.
        viewModel.Messages.CollectionChanged += Messages_CollectionChanged;

        // Wire InitializeAsync when the view is loaded.
        Loaded += AiScanView_Loaded;
    }

    /// <summary>
    /// Loaded fires each time the control enters the visual tree, and InitializeAsync is awaited on
    /// every such firing.
    /// </summary>
    private async void AiScanView_Loaded(object sender, RoutedEventArgs e)
    {
        // The type check skips initialization if DataContext has been replaced with something
        // other than an AiScanViewModel.
        if (DataContext is AiScanViewModel vm)
            await vm.InitializeAsync();
    }

    /// <summary>
    /// Background priority queues the scroll behind pending layout work, so the ScrollViewer's
    /// extent already includes the new message when ScrollToEnd runs.
    /// </summary>
    private void Messages_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Dispatcher.InvokeAsync because CollectionChanged may fire from a background thread.
        Dispatcher.InvokeAsync(() => MessageScroll.ScrollToEnd(),
            System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// The handler passes nothing to the view model; the selected count itself is computed there.
    /// </summary>
    private void FindingCheckbox_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is AiScanViewModel viewModel)
            viewModel.UpdateSelectedCount();
    }

    /// <summary>
    /// The clicked element inherits the finding as its DataContext, so the flag is flipped on that
    /// item directly with no lookup through the view model; elements bound to anything else do
    /// nothing.
    /// </summary>
    private void InfoToggle_Click(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.FrameworkElement fe && fe.DataContext is FindingMessage finding)
            finding.IsInfoExpanded = !finding.IsInfoExpanded;
    }

    private void FocusChip_Click(object sender, RoutedEventArgs e)
    {
        // Toggle the selection state of the focus area
        if (sender is System.Windows.FrameworkElement fe && fe.DataContext is ScanFocusArea focusArea)
        {
            focusArea.IsSelected = !focusArea.IsSelected;
        }
    }
}

/// <summary>
/// Converts RiskLevel enum to SolidColorBrush for severity badge — centralised here.
/// </summary>
public class SeverityToBrushConverter : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// Static brushes are shared by every badge in every converter instance rather than allocated
    /// per conversion.
    /// </summary>
    private static readonly SolidColorBrush InfoBrush = new(Color.FromRgb(0x25, 0x63, 0xEB));
    private static readonly SolidColorBrush LowBrush  = new(Color.FromRgb(0x08, 0x91, 0xB2));
    private static readonly SolidColorBrush MedBrush  = new(Color.FromRgb(0xD9, 0x77, 0x06));
    private static readonly SolidColorBrush HighBrush = new(Color.FromRgb(0xDC, 0x26, 0x26));
    private static readonly SolidColorBrush CritBrush = new(Color.FromRgb(0x9F, 0x12, 0x39));

    /// <summary>
    /// The static constructor runs before any Convert call can hand a brush out, and freezing makes
    /// the brushes read-only and usable from any thread.
    /// </summary>
    static SeverityToBrushConverter()
    {
        InfoBrush.Freeze();
        LowBrush.Freeze();
        MedBrush.Freeze();
        HighBrush.Freeze();
        CritBrush.Freeze();
    }

    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Each known level has its own brush; an undefined enum value falls back to the Low brush,
        // as does non-RiskLevel input including null, so a badge always gets a colour.
        if (value is PCHealthAI.Domain.Enums.RiskLevel risk)
        {
            return risk switch
            {
                PCHealthAI.Domain.Enums.RiskLevel.Info     => InfoBrush,
                PCHealthAI.Domain.Enums.RiskLevel.Low      => LowBrush,
                PCHealthAI.Domain.Enums.RiskLevel.Medium   => MedBrush,
                PCHealthAI.Domain.Enums.RiskLevel.High     => HighBrush,
                PCHealthAI.Domain.Enums.RiskLevel.Critical => CritBrush,
                _                                           => LowBrush
            };
        }

        return LowBrush;
    }

    /// <summary>
    /// Bindings using this converter must be one-way, because writing a value back throws.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Converts RiskLevel enum to short label string for severity tags.
/// </summary>
public class SeverityToLabelConverter : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// Example: RiskLevel.Medium becomes "MED"; null, other types and undefined enum values all
    /// become an empty string, leaving the tag blank.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is PCHealthAI.Domain.Enums.RiskLevel risk)
        {
            return risk switch
            {
                PCHealthAI.Domain.Enums.RiskLevel.Info     => "INFO",
                PCHealthAI.Domain.Enums.RiskLevel.Low      => "LOW",
                PCHealthAI.Domain.Enums.RiskLevel.Medium   => "MED",
                PCHealthAI.Domain.Enums.RiskLevel.High     => "HIGH",
                PCHealthAI.Domain.Enums.RiskLevel.Critical => "CRIT",
                _                                           => ""
            };
        }

        return "";
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Returns Visibility.Visible when the bound <see cref="FixState"/> matches the converter's
/// <see cref="TargetState"/> property; otherwise returns Visibility.Collapsed.
/// </summary>
public class FixStateToVisConverter : System.Windows.Data.IValueConverter
{
    /// <summary>The fix state this style should reveal.</summary>
    public FixState TargetState { get; set; }

    /// <summary>
    /// Each converter instance reveals only its own TargetState; a bound state that differs even
    /// slightly from it collapses the element.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is FixState fs)
            return fs == TargetState ? Visibility.Visible : Visibility.Collapsed;
        // Null or non-FixState input collapses the element instead of throwing.
        return Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Converts NarrativeStyle to foreground brush with proper color definitions.
/// </summary>
public class NarrativeStyleConverter : System.Windows.Data.IValueConverter
{
    // Shared immutable brush instances — eliminates per-render allocation
    private static readonly SolidColorBrush AccentBrush    = new(Color.FromRgb(0x08, 0x91, 0xB2));
    private static readonly SolidColorBrush PrimaryBrush   = new(Color.FromRgb(0x0F, 0x17, 0x2A));
    private static readonly SolidColorBrush SecondaryBrush = new(Color.FromRgb(0x64, 0x74, 0x8B));
    /// <summary>
    /// Freezing makes the shared brushes immutable, so the same instances can be returned from
    /// every Convert call on any thread.
    /// </summary>
    static NarrativeStyleConverter()
    { AccentBrush.Freeze(); PrimaryBrush.Freeze(); SecondaryBrush.Freeze(); }

    /// <summary>
    /// Opener, Closer and Filler each map to a brush; any other style, and any value that is not a
    /// NarrativeStyle, gets the primary brush.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is NarrativeStyle style)
        {
            return style switch
            {
                NarrativeStyle.Opener => AccentBrush,
                NarrativeStyle.Closer => PrimaryBrush,
                NarrativeStyle.Filler => SecondaryBrush,
                _ => PrimaryBrush,
            };
        }
        return PrimaryBrush;
    }

    /// <summary>
    /// Writing back through this converter throws, so its bindings must be one-way.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
