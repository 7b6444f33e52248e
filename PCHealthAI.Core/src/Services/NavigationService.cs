/*
 * Tracks the current page, starting at "Dashboard", and raises NavigationChanged only when the
 * name actually changes.
 */
namespace PCHealthAI.Core.Services;

public class NavigationService : INavigationService
{
    public event Action<string>? NavigationChanged;
    private string _currentPage = "Dashboard";

    public string CurrentPage => _currentPage;

    public void NavigateTo(string pageName)
    {
        if (_currentPage == pageName) return;
        _currentPage = pageName;
        NavigationChanged?.Invoke(pageName);
    }
}
