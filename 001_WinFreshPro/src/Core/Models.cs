/*
 * Holds the data types shared by the cleaning, disk and startup code: a cleaning rule with lazily
 * computed paths, an immutable found item, a per-rule scan result, and the enums naming sources
 * and message choices.
 */
using System;
using System.Collections.Generic;

namespace WinFreshPro.Core
{
    public enum RuleKind { FolderContents, FilesPattern, RecycleBin }

    /// <summary>
    /// Tek temizlik kuralı: PathProvider klasörleri verir, Patterns FilesPattern kurallarında
    /// aranan adlardır; EnumerateOverride verilirse listeleme onunla yapılır.
    /// </summary>
    public sealed class CleanRule
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public string Desc { get; set; } = "";
        public string Category { get; set; } = "";
        public RuleKind Kind { get; set; }
        public bool NeedsAdmin { get; set; }
        public bool DefaultChecked { get; set; }
        /// <summary>
        /// A delegate, so the folder list is computed each time it is invoked rather than when the
        /// rule is built.
        /// </summary>
        public Func<string[]>? PathProvider { get; set; }
        public string[] Patterns { get; set; } = Array.Empty<string>();
        public Func<List<JunkItem>>? EnumerateOverride { get; set; }
    }

    /// <summary>
    /// Set only through the constructor and read-only afterwards; AppEngine passes the folder path
    /// as both display and full path.
    /// </summary>
    public sealed class JunkItem
    {
        public JunkItem(string displayPath, string fullPath, long size, bool isDir)
        {
            DisplayPath = displayPath;
            FullPath = fullPath;
            Size = size;
            IsDir = isDir;
        }

        public string DisplayPath { get; }
        public string FullPath { get; }
        public long Size { get; }
        public bool IsDir { get; }
    }

    public sealed class RuleScanResult
    {
        public CleanRule Rule { get; set; } = new();
        public List<JunkItem> Items { get; set; } = new();
        public long TotalSize { get; set; }
        public bool AdminBlocked { get; set; }
        public string? Error { get; set; }
    }

    public enum IssueKind { StaleValue, StaleSubKey }

    /// <summary>
    /// StartupEngine maps each value to a registry hive and view or a startup folder, and to the
    /// StartupApproved subkey Run, Run32 or StartupFolder.
    /// </summary>
    public enum StartSrc { HkcuRun, HklmRun, HklmWowRun, StartupFolder, CommonStartupFolder }

    public enum ModernMessageIcon { Info, Warning, Error, Success, Question }

    public enum ModernMessageButtons { Ok, OkCancel, YesNo }
}
