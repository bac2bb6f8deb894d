namespace ZenbeZa.Core.Models;

/// <summary>
/// A program that Windows starts at logon.
/// </summary>
public sealed class StartupAppInfo
{
    public string Name { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
}
