/*
 * Tracks the current page by name and signals navigation changes.
 */
namespace PCHealthAI.Core.Services;

public interface INavigationService
{
    event Action<string>? NavigationChanged;
    string? CurrentPage { get; }
    void NavigateTo(string pageName);
}
