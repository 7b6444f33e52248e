namespace PCHealthAI.Domain.Models;

/// <summary>Categories of registry issues that can be scanned for.</summary>
public enum RegistryIssueType
{
    /// <summary>HKLM\...\Uninstall entries pointing to non-existent paths.</summary>
    OrphanedUninstall,
    /// <summary>File association pointing to missing application.</summary>
    BrokenFileAssociation,
    /// <summary>COM/ActiveX DLL registered but missing.</summary>
    InvalidCom,
    /// <summary>MUI cache entries for deleted files.</summary>
    StaleMuiCache,
    /// <summary>Application registered in App Paths but missing.</summary>
    ObsoleteAppPath
}
