/*
 * Plain record describing one installed program and the registry key and hive it belongs to. Only
 * DisplayName, RegKeyPath and Hive must be set at creation.
 */
using Microsoft.Win32;
using System;

namespace WinFreshPro.Core;

public sealed class AppEntry
{
    public required string DisplayName { get; init; }
    public string Version { get; set; } = "";
    public string Publisher { get; set; } = "";
    public long EstimatedSize { get; set; } // KB
    public string InstallLocation { get; set; } = "";
    public string UninstallString { get; set; } = "";
    public required string RegKeyPath { get; init; }
    public required string Hive { get; init; } // 'HKLM' or 'HKCU'
    public bool SystemComponent { get; init; }
}
