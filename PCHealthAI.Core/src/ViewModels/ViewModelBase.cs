/*
 * Base for the viewmodels, giving shared loading and error properties and an InitializeAsync hook
 * that does nothing unless overridden.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PCHealthAI.Core.ViewModels
{
    public abstract partial class ViewModelBase : ObservableObject
    {
        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private string? _errorMessage;

        public virtual Task InitializeAsync() => Task.CompletedTask;
    }
}
