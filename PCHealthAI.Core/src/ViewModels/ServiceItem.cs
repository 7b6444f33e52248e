namespace PCHealthAI.Core.ViewModels;

/// <summary>One Windows service as the Services page lists it; the page reloads the list after a change.</summary>
public class ServiceItem
{
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Status { get; set; } = "";
    public string StartType { get; set; } = "";
    public string Description { get; set; } = "";
    public string Category { get; set; } = "";
    public string TrustLevel { get; set; } = "";
}
