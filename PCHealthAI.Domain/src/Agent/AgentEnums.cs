/*
 * Enums naming agent finding severities, workup areas, permission handling, trigger codes,
 * principals and session states.
 */
namespace PCHealthAI.Domain.Agent;

/// <summary>
/// No explicit values, so Critical is 0 and Ok is 3; an ascending sort lists the most severe
/// findings first.
/// </summary>
public enum FindingSeverity { Critical, Warning, Info, Ok }
public enum WorkupArea { Crashes, Gpu, Devices, WindowsUpdate, Disk, Memory, StartupServices, Browsers, Security }
public enum ToolVerdict { ReadOnly, NeedsPermission }
public enum PermissionChoice { AllowOnce, AllowSession, Deny }
public enum PermissionKind { Command, Fix }
public enum TriggerCode { UnlistedCommand, ModeHazard, WritesFile, DynamicName,
    EncodedCommand, InvokesProgram, DotNet, StateChange, ToolPath, DynamicPath, UncPath,
    UnparsableTail, SecurityFeature }
public enum Principal { Device, Admin }
public enum SessionStatus { Running, Idle, Completed, Cancelled, Interrupted, Failed, Declined }
