using ZenbeZa.Core.Models;

namespace ZenbeZa.Core.Services;

/// <summary>
/// Orchestre les différents types de scan.
/// Centralise la logique de choix des cibles et du lancement.
/// </summary>
public sealed class ScanOrchestratorService
{
    private readonly ClamAvEngineService _clamAv;
    private readonly SqliteHistoryService _history;

    /// <summary>
    /// Scan targets are not chosen here. Callers pass the result of one of the static helpers to
    /// RunScanAsync.
    /// </summary>
    public ScanOrchestratorService(ClamAvEngineService clamAv, SqliteHistoryService history)
    {
        _clamAv = clamAv;
        _history = history;
    }

    /// <summary>
    /// Retourne les dossiers à scanner pour un Quick Scan.
    /// </summary>
    public static IEnumerable<string> GetQuickScanTargets()
    {
        // Folders that do not exist are left out, so the list can be empty.
        var targets = new List<string>();
        
        // Downloads is built by name under the user profile, because SpecialFolder has no entry
        // for it.
        var userDownloads = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Downloads");
        if (Directory.Exists(userDownloads)) targets.Add(userDownloads);

        var temp = Path.GetTempPath();
        if (Directory.Exists(temp)) targets.Add(temp);

        var startup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
        if (Directory.Exists(startup)) targets.Add(startup);

        // Order is Downloads, temp, then the current user's Startup folder.
        return targets;
    }

    /// <summary>
    /// Retourne tous les lecteurs fixes pour un Full Scan.
    /// </summary>
    public static IEnumerable<string> GetFullScanTargets()
        => DriveInfo.GetDrives()
            .Where(d => d.IsReady && d.DriveType == DriveType.Fixed)
            .Select(d => d.RootDirectory.FullName);

    /// <summary>
    /// Retourne tous les lecteurs amovibles pour le Scan USB.
    /// </summary>
    public static IEnumerable<string> GetRemovableDrives()
        => DriveInfo.GetDrives()
            .Where(d => d.IsReady && d.DriveType == DriveType.Removable)
            .Select(d => d.RootDirectory.FullName);

    /// <summary>
    /// Lance un scan selon le type et les cibles fournies.
    /// </summary>
    public async Task<ScanResult> RunScanAsync(
        ScanType scanType,
        IEnumerable<string> targets,
        IProgress<ScanProgress>? progress = null,
        CancellationToken ct = default)
    {
        // The result is saved whether the scan finished or was cancelled, as long as the engine
        // returns one. If the engine throws, nothing is saved.
        var result = await _clamAv.ScanPathsAsync(targets, scanType, progress, ct).ConfigureAwait(false);

        // Sauvegarde dans l'historique local
        await _history.SaveScanResultAsync(result).ConfigureAwait(false);

        return result;
    }
}
