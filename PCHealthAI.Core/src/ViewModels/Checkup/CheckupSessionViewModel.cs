using PCHealthAI.Domain.Agent; 
 
namespace PCHealthAI.Core.ViewModels.Checkup; 
 
/// <summary>Args for the permission prompt overlay.</summary> 
public sealed record PermissionChoiceArgs(string RequestId, PermissionChoice Choice, string? Reason); 
 
/// <summary>Args for the question overlay.</summary> 
public sealed record QuestionAnswerArgs(string SessionId, string QuestionId, string Answer); 
