using System.Globalization;
using ZenbeZa.Core.Models;

namespace ZenbeZa.Core.Services;

/// <summary>
/// Reads Windows' security state and startup programs through Windows PowerShell, started as a
/// process. Any answer that can't be had reads "Indisponible"; nothing throws.
/// </summary>
public sealed class WindowsDiagnosticsService
{
    private const string Unavailable = "Indisponible";
    // Get-NetFirewallProfile lists its profiles in this order.
    private static readonly string[] FirewallProfiles = { "Domaine", "Privé", "Public" };

    private readonly string _powershellCommand;

    public WindowsDiagnosticsService(string? powershellCommand = null)
    {
        _powershellCommand = powershellCommand ?? "powershell";
    }

    public async Task<SecurityStatus> GetSecurityStatusAsync() => new SecurityStatus
    {
        DefenderStatus = await RunAsync("(Get-MpComputerStatus).RealTimeProtectionEnabled").ConfigureAwait(false) switch
        {
            ["True"] => "Protection en temps réel activée",
            ["False"] => "Protection en temps réel désactivée",
            _ => Unavailable
        },
        FirewallStatus = DescribeFirewall(await RunAsync("(Get-NetFirewallProfile).Enabled").ConfigureAwait(false)),
        WindowsUpdateStatus = await RunAsync("(Get-HotFix | Sort-Object InstalledOn | Select-Object -Last 1).InstalledOn.ToString('yyyy-MM-dd')").ConfigureAwait(false) is [var date]
            && DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
                ? "Dernière mise à jour installée : " + date
                : Unavailable
    };

    public List<StartupAppInfo> GetStartupApplications()
    {
        // Synchronous for its caller; the awaits below never return to a UI context.
        var lines = RunAsync("Get-CimInstance Win32_StartupCommand | ForEach-Object { \"$($_.Name)|$($_.Command)|$($_.Location)\" }").GetAwaiter().GetResult() ?? Array.Empty<string>();
        var apps = new List<StartupAppInfo>();
        foreach (var line in lines)
        {
            // The command itself may hold a '|', so the name ends at the first and the location
            // starts after the last.
            var first = line.IndexOf('|');
            var last = line.LastIndexOf('|');
            if (first < 0 || first == last) continue;
            apps.Add(new StartupAppInfo
            {
                Name = line[..first],
                Command = line[(first + 1)..last],
                Location = line[(last + 1)..]
            });
        }
        return apps;
    }

    private static string DescribeFirewall(string[]? lines)
    {
        if (lines is null || lines.Length != FirewallProfiles.Length || lines.Any(l => l is not ("True" or "False")))
            return Unavailable;
        var off = FirewallProfiles.Where((_, i) => lines[i] == "False").ToList();
        return off.Count == 0 ? "Activé (tous les profils)"
            : off.Count == lines.Length ? "Désactivé"
            : "Partiellement activé (désactivé : " + string.Join(", ", off) + ")";
    }

    /// <summary>
    /// The non-empty lines that the command printed, or null when it could not start or failed.
    /// </summary>
    private async Task<string[]?> RunAsync(string command)
    {
        try
        {
            var (exitCode, output, _) = await ProcessRunner.RunAsync(_powershellCommand, new[] { "-NoProfile", "-NonInteractive", "-Command", command }).ConfigureAwait(false);
            return exitCode == 0 ? ProcessRunner.Lines(output) : null;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }
}
