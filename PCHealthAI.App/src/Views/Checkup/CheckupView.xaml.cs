using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using PCHealthAI.Core.ViewModels.Checkup;

namespace PCHealthAI.App.Views.Checkup;

public partial class CheckupView : UserControl
{
    private static readonly object TranscriptLock = new();
    private ScrollViewer? _scroll;

    public CheckupView()
    {
        InitializeComponent();
        var vm = App.Services.GetRequiredService<CheckupViewModel>();
        DataContext = vm;
        // The transcript may change off the UI thread, so binding updates are guarded by this
        // lock.
        BindingOperations.EnableCollectionSynchronization(vm.Transcript, TranscriptLock);
        // The reducer also removes from "Still to check" on the hub's thread.
        BindingOperations.EnableCollectionSynchronization(vm.Rail.StillToCheck, TranscriptLock);
        vm.Transcript.CollectionChanged += Transcript_CollectionChanged;
        Loaded += CheckupView_Loaded;
        // The view model outlives this view, so the handler is released while the view is off
        // screen; Loaded takes it up again.
        Unloaded += (_, _) => vm.Transcript.CollectionChanged -= Transcript_CollectionChanged;

        // Enter sends, Escape interrupts.
        Composer.PreviewKeyDown += Composer_PreviewKeyDown;
    }

    private void CheckupView_Loaded(object sender, RoutedEventArgs e)
    {
        // The template is applied first so the named ScrollViewer exists when looked up; until
        // then auto-scroll is skipped.
        TranscriptList.ApplyTemplate();
        _scroll = TranscriptList.Template
            .FindName("PART_Scroll", TranscriptList) as ScrollViewer;
        if (DataContext is CheckupViewModel vm)
        {
            vm.Transcript.CollectionChanged -= Transcript_CollectionChanged;
            vm.Transcript.CollectionChanged += Transcript_CollectionChanged;
        }
    }

    private void Transcript_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (_scroll is null) return;
        // A change made on another thread is handled again on the UI thread, which owns the
        // scroll viewer; at Normal priority that still runs before layout measures the new item.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.InvokeAsync(() => Transcript_CollectionChanged(sender, e));
            return;
        }
        // Auto-scroll only when the content doesn't scroll yet or the view is within 60 pixels of
        // the bottom, so reading earlier messages isn't interrupted.
        if (_scroll.ScrollableHeight <= 0 ||
            _scroll.VerticalOffset >= _scroll.ScrollableHeight - 60)
        {
            // Scrolling is queued at Background priority so it runs after layout has measured the
            // new item.
            Dispatcher.InvokeAsync(() => _scroll?.ScrollToEnd(), System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    private void Composer_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not CheckupViewModel vm) return;
        // Plain Enter sends; Enter with any modifier is left to the text box, for example to
        // insert a new line.
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
        {
            e.Handled = true;
            if (vm.StartOrSendCommand.CanExecute(null)) vm.StartOrSendCommand.Execute(null);
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            if (vm.InterruptCommand.CanExecute(null)) vm.InterruptCommand.Execute(null);
        }
    }
}
