using System.Windows;
using System.Windows.Controls;
using PCHealthAI.Core.ViewModels.Checkup;

namespace PCHealthAI.App.Views.Checkup;

/// <summary>
/// Picks a DataTemplate for each TranscriptItem from the resources on the
/// host element.
/// </summary>
public sealed class CheckupTemplateSelector : DataTemplateSelector
{
    public override DataTemplate? SelectTemplate(object item, DependencyObject container)
    {
        if (item is TranscriptItem t)
        {
            // Items with no key, no matching resource, or a host that is not a FrameworkElement
            // fall back to the base selector.
            var key = CheckupTemplateKeys.KeyFor(t);
            if (key is not null && container is FrameworkElement host)
            {
                // TryFindResource searches up from the host, so templates can live in any
                // ancestor's resources.
                if (host.TryFindResource(key) is DataTemplate byKey) return byKey;
            }
        }
        return base.SelectTemplate(item, container);
    }
}
