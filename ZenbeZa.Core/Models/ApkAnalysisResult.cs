namespace ZenbeZa.Core.Models;

/// <summary>
/// What the analysis of an .apk found without installing it.
/// </summary>
public sealed class ApkAnalysisResult
{
    public string PackageName { get; set; } = string.Empty;
    public string VersionName { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    public string SignatureInfo { get; set; } = string.Empty;
    public List<ThreatFinding> Findings { get; set; } = new();
}
