namespace ZenbeZa.Core.Models;

/// <summary>
/// Reported after each file while a scan runs.
/// </summary>
public sealed class ScanProgress
{
    public int FilesScanned { get; set; }
    public int ThreatsDetected { get; set; }
    public string CurrentFile { get; set; } = string.Empty;
}
