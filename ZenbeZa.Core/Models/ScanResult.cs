namespace ZenbeZa.Core.Models;

/// <summary>
/// The outcome of one scan, as saved in the history. Times are UTC.
/// </summary>
public sealed class ScanResult
{
    public string ScanId { get; set; } = string.Empty;
    public ScanType ScanType { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public int FilesScanned { get; set; }
    public int ThreatsDetected { get; set; }
    public int FilesSkipped { get; set; }
    public int ErrorCount { get; set; }
    public bool WasCancelled { get; set; }
    public string SignatureVersion { get; set; } = string.Empty;
    public List<ThreatFinding> Findings { get; set; } = new();
    public List<string> Errors { get; set; } = new();

    public TimeSpan Duration => EndTime - StartTime;
}
