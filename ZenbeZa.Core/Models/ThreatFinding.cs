namespace ZenbeZa.Core.Models;

/// <summary>
/// One detection. Confidence is a percentage: lower for heuristic and PUA names than for a
/// signature match.
/// </summary>
public sealed class ThreatFinding
{
    public string FilePath { get; set; } = string.Empty;
    public string ThreatName { get; set; } = string.Empty;
    public string EngineSource { get; set; } = string.Empty;
    public int Confidence { get; set; }
}
