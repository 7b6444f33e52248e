namespace PCHealthAI.Core.ViewModels.Checkup;

/// <summary>
/// Maps a transcript item type to the <c>DataTemplate</c> key used to render it.
/// </summary>
public static class CheckupTemplateKeys
{
    /// <summary>
    /// Lookup is by exact runtime type, so a subclass of a listed item type finds no key and
    /// renders with no template unless it gets its own entry here. Keys must match the DataTemplate
    /// resource names.
    /// </summary>
    public static readonly IReadOnlyDictionary<Type, string> Map = new Dictionary<Type, string>
    {
        [typeof(UserMessageItem)] = "UserMessageTemplate",
        [typeof(NarrationItem)] = "NarrationTemplate",
        [typeof(ThinkingItem)] = "ThinkingTemplate",
        [typeof(ToolCardItem)] = "ToolCardTemplate",
        [typeof(PermissionCardItem)] = "PermissionCardTemplate",
        [typeof(QuestionCardItem)] = "QuestionCardTemplate",
        [typeof(ConsentCardItem)] = "ConsentCardTemplate",
        [typeof(ErrorLineItem)] = "ErrorLineTemplate",
        [typeof(SummaryCardItem)] = "SummaryCardTemplate",
    };

    /// <summary>Returns the template key for <paramref name="item"/>, or <c>null</c> if unmapped.</summary>
    public static string? KeyFor(TranscriptItem item) =>
        Map.TryGetValue(item.GetType(), out var key) ? key : null;
}
