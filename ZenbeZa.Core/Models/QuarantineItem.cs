namespace ZenbeZa.Core.Models;

/// <summary>
/// A file held in quarantine, with the SHA-256 that a restore must match.
/// </summary>
public sealed class QuarantineItem
{
    public string Id { get; set; } = string.Empty;
    public string OriginalPath { get; set; } = string.Empty;
    public string QuarantinePath { get; set; } = string.Empty;
    public string ThreatName { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    public DateTime QuarantinedAt { get; set; }
    public long FileSize { get; set; }
}
