namespace PCHealthAI.Core.ViewModels.Checkup; 
 
/// <summary> 
/// Display state of a tool-call chip in the checkup timeline. 
/// </summary> 
public enum ToolChip 
{ 
    /// <summary>
    /// First member, so default(ToolChip) and unset fields read as Running.
    /// </summary>
    Running, 
    ReadOnlyRan, 
    Failed, 
    Asked, 
    Denied, 
    ChangedRan, 
    AllowedRan, 
    LookedUp, 
} 
