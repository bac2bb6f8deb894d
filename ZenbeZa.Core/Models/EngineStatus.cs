namespace ZenbeZa.Core.Models;

/// <summary>
/// What the dashboard shows of ClamAV and its signatures. LastUpdateSuccess is UTC.
/// </summary>
public sealed class EngineStatus
{
    public bool IsClamAvAvailable { get; set; }
    public string ClamAvVersion { get; set; } = string.Empty;
    public string SignatureVersion { get; set; } = "-";
    public long SignatureCount { get; set; }
    public bool HasValidSignatures { get; set; }
    public DateTime? LastUpdateSuccess { get; set; }
}
