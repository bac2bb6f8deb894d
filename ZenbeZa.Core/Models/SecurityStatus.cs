namespace ZenbeZa.Core.Models;

/// <summary>
/// Windows' own protections, as the dashboard shows them.
/// </summary>
public sealed class SecurityStatus
{
    public string DefenderStatus { get; set; } = string.Empty;
    public string FirewallStatus { get; set; } = string.Empty;
    public string WindowsUpdateStatus { get; set; } = string.Empty;
}
