/*
 * Builds WindowsDiagnosticsService on a copied stub script that answers from state files, then
 * checks how each answer becomes a French status text or a startup entry, and that a missing
 * executable gives Indisponible everywhere.
 */
using ZenbeZa.Core.Services;

namespace ZenbeZa.Core.Tests;

public class WindowsDiagnosticsTests
{
    [Fact]
    public async Task StandInAnswersGiveTheStatusesAndStartupEntries()
    {
        using var tmp = new TempFolder();
        // The arguments are the Defender, firewall, last hotfix and startup answers; the firewall
        // file holds one True or False per line, three lines here.
        var service = new WindowsDiagnosticsService(StandIn(tmp, "True\n", "True\nFalse\nFalse\n", "2026-11-12\n",
            "OneDrive|\"C:\\OneDrive.exe\" /background|HKCU Run\nOutil|cmd /c a|b|Startup\n"));

        var status = await service.GetSecurityStatusAsync();
        Assert.Equal("Protection en temps réel activée", status.DefenderStatus);
        // Only the first firewall line is True, so the other two, named Privé and Public, are
        // listed as disabled.
        Assert.Equal("Partiellement activé (désactivé : Privé, Public)", status.FirewallStatus);
        Assert.Equal("Dernière mise à jour installée : 2026-11-12", status.WindowsUpdateStatus);

        var apps = service.GetStartupApplications();
        Assert.Equal(2, apps.Count);
        Assert.Equal(("OneDrive", "\"C:\\OneDrive.exe\" /background", "HKCU Run"), (apps[0].Name, apps[0].Command, apps[0].Location));
        // Name is the first field and location the last, so a pipe inside the command survives.
        Assert.Equal(("Outil", "cmd /c a|b", "Startup"), (apps[1].Name, apps[1].Command, apps[1].Location));
    }

    [Fact]
    public async Task OtherAnswersAndAMissingCommandReadUnavailable()
    {
        using var tmp = new TempFolder();
        var service = new WindowsDiagnosticsService(StandIn(tmp, "False\n", "False\nFalse\nFalse\n", "hier\n", ""));
        var status = await service.GetSecurityStatusAsync();
        Assert.Equal("Protection en temps réel désactivée", status.DefenderStatus);
        Assert.Equal("Désactivé", status.FirewallStatus);
        // A hotfix answer that isn't a date reads as unavailable.
        Assert.Equal("Indisponible", status.WindowsUpdateStatus);

        var missing = new WindowsDiagnosticsService("zenbeza-no-such-powershell");
        var none = await missing.GetSecurityStatusAsync();
        // Distinct collapses the three statuses to one value, so all three must read Indisponible.
        Assert.Equal(new[] { "Indisponible" }, new[] { none.DefenderStatus, none.FirewallStatus, none.WindowsUpdateStatus }.Distinct());
        Assert.Empty(missing.GetStartupApplications());
    }

    /// <summary>A copy of stubs/windows/powershell beside state files of the test's own.</summary>
    private static string StandIn(TempFolder tmp, string defender, string firewall, string hotfix, string startup)
    {
        var script = tmp.Combine("powershell");
        File.Copy(Path.Combine(TestData.RepositoryRoot(), "stubs", "windows", "powershell"), script);
        File.WriteAllText(tmp.Combine("defender.txt"), defender);
        File.WriteAllText(tmp.Combine("firewall.txt"), firewall);
        File.WriteAllText(tmp.Combine("hotfix.txt"), hotfix);
        File.WriteAllText(tmp.Combine("startup.txt"), startup);
        return script;
    }
}
