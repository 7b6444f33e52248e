using CommunityToolkit.Mvvm.ComponentModel;

namespace PCHealthAI.Core.ViewModels
{
    public partial class ScheduledScansViewModel : ViewModelBase
    {
        /// <summary>
        /// The toolkit generates IsScheduleEnabled, raising change notifications, from this field;
        /// scheduling starts off.
        /// </summary>
        [ObservableProperty]
        private bool _isScheduleEnabled = false;
        
        [ObservableProperty]
        private string _scheduleFrequency = "Daily";
        
        /// <summary>
        /// Kept as plain text; nothing here parses or checks the time.
        /// </summary>
        [ObservableProperty]
        private string _scheduleTime = "03:00";
        
        [ObservableProperty]
        private bool _notifyOnIssues = true;
    }
}
