/*
 * Drives the main window of a ClamAV-based scanner. It builds the engine, history, quarantine,
 * scan, diagnostics, APK and folder-watcher services, exposes their state as bindable properties
 * and collections, and turns UI commands into service calls. Every manual scan goes through
 * ExecuteScanAsync, which picks the panel for the scan type, counts files on a background task,
 * runs an elapsed-time timer and maps progress reports onto that panel and the shared status line.
 * Only one manual scan runs at a time, and _scanCts and _activeScanDisplay hold it so CancelScan
 * can reach it. Quarantine commands call the service, then reload the list from history before
 * showing the service's message.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZenbeZa.Core.Models;
using ZenbeZa.Core.Services;

namespace ZenbeZa.UI.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Field initializers run before the constructor body, so _clamAv and _history already exist
    /// when the constructor hands them to the services that depend on them.
    /// </summary>
    private readonly ClamAvEngineService _clamAv = new();
    private readonly SqliteHistoryService _history = new();
    private readonly QuarantineService _quarantine;
    private readonly ScanOrchestratorService _orchestrator;
    private readonly WindowsDiagnosticsService _diagnostics = new();
    private readonly ApkAnalyzerService _apkAnalyzer;
    private readonly FileWatcherService _watcher = new();
    /// <summary>
    /// Set only while ExecuteScanAsync runs and reset to null in its finally block; CancelScan uses
    /// it to stop the running manual scan.
    /// </summary>
    private CancellationTokenSource? _scanCts;
    /// <summary>
    /// The panel of the running manual scan, so CancelScan can write its message there; null when
    /// no manual scan runs.
    /// </summary>
    private ScanDisplayState? _activeScanDisplay;

    /// <summary>
    /// [ObservableProperty] makes the toolkit generate a public property (here
    /// SelectedSectionIndex) that raises change notifications; the fields below follow the same
    /// pattern.
    /// </summary>
    [ObservableProperty]
    private int _selectedSectionIndex;

    [ObservableProperty]
    private string _selectedLanguage = "Français";

    [ObservableProperty]
    private bool _isDarkTheme = true;

    [ObservableProperty]
    private string _engineStatusText = "Vérification...";

    [ObservableProperty]
    private string _engineVersion = "-";

    [ObservableProperty]
    private string _signatureVersion = "-";

    [ObservableProperty]
    private string _signatureCountText = "0";

    [ObservableProperty]
    private string _signatureStateLabel = "Vérification...";

    [ObservableProperty]
    private string _watcherStatusLabel = "Surveillance inactive";

    [ObservableProperty]
    private int _watcherCheckedCount;

    [ObservableProperty]
    private int _watcherThreatCount;

    [ObservableProperty]
    private int _watcherPendingCount;

    public ObservableCollection<string> WatcherHistory { get; } = new();

    [ObservableProperty]
    private bool _isEngineAvailable;

    [ObservableProperty]
    private string _lastUpdateText = "Aucune";

    [ObservableProperty]
    private string _lastScanText = "Aucune";

    /// <summary>
    /// Running totals for this view model's lifetime, starting at zero; each finished manual scan
    /// adds its counts, while watcher scans add nothing.
    /// </summary>
    [ObservableProperty]
    private int _totalFilesScanned;

    [ObservableProperty]
    private int _totalThreatsDetected;

    [ObservableProperty]
    private int _quarantineCount;

    [ObservableProperty]
    private string _quarantineStatusMessage = "Aucun fichier en quarantaine.";

    [ObservableProperty]
    private string _defenderStatus = "Vérification...";

    [ObservableProperty]
    private string _firewallStatus = "Vérification...";

    [ObservableProperty]
    private string _windowsUpdateStatus = "Vérification...";

    [ObservableProperty]
    private bool _showEngineWarning;

    /// <summary>
    /// Cleared when each manual scan starts, so it holds only the findings of the latest one.
    /// </summary>
    public ObservableCollection<ThreatFinding> CurrentFindings { get; } = new();
    public ObservableCollection<ScanResult> ScanHistory { get; } = new();
    public ObservableCollection<QuarantineItem> QuarantineItems { get; } = new();
    public ObservableCollection<StartupAppInfo> StartupApps { get; } = new();

    [ObservableProperty]
    private bool _isScanning;

    [ObservableProperty]
    private string _scanStatusMessage = "Prêt pour l'analyse.";

    /// <summary>
    /// One panel per manual scan type, each keeping its own log and figures between scans; the
    /// string is the text shown before that type has run.
    /// </summary>
    public ScanDisplayState QuickScanDisplay { get; } = new("Aucune analyse rapide exécutée.");

    public ScanDisplayState FullScanDisplay { get; } = new("Aucune analyse complète exécutée.");

    public ScanDisplayState CustomScanDisplay { get; } = new("Aucune analyse personnalisée exécutée.");

    public ScanDisplayState UsbScanDisplay { get; } = new("Aucune analyse USB exécutée.");

    public ScanDisplayState DownloadsScanDisplay { get; } = new("Aucune analyse des téléchargements exécutée.");

    [ObservableProperty]
    private string _customTargetPath = string.Empty;

    [ObservableProperty]
    private bool _isWatcherActive;

    [ObservableProperty]
    private string _watcherStatusText = "Surveillance inactive";

    [ObservableProperty]
    private string _apkPath = string.Empty;

    [ObservableProperty]
    private string _apkSummary = "Sélectionnez un fichier .apk pour l'analyser sans l'installer.";

    [ObservableProperty]
    private string _updateOutput = "Prêt pour la mise à jour des signatures ClamAV (FreshClam).";

    public MainViewModel()
    {
        _quarantine = new QuarantineService(_history);
        _orchestrator = new ScanOrchestratorService(_clamAv, _history);
        _apkAnalyzer = new ApkAnalyzerService(_clamAv);

        // OnWatcherFileReady receives each file path the watcher raises.
        _watcher.FileReadyForScan += OnWatcherFileReady;

        // The task is discarded, so the constructor returns before any load finishes and the bound
        // values keep their defaults until then.
        _ = InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        // The loads run one after another; startup apps come last and are read synchronously.
        await RefreshDashboardAsync();
        await RefreshHistoryAsync();
        await RefreshQuarantineAsync();
        RefreshStartupApps();
    }

    [RelayCommand]
    public async Task RefreshDashboardAsync()
    {
        var status = await _clamAv.GetStatusAsync();
        // The engine counts as available only if the service reports it and the version text has
        // no "ERROR" in any letter case.
        IsEngineAvailable = status.IsClamAvAvailable && !status.ClamAvVersion.Contains("ERROR", StringComparison.OrdinalIgnoreCase);
        
        EngineStatusText = IsEngineAvailable ? "Moteur opérationnel" : "Moteur indisponible";
        EngineVersion = status.ClamAvVersion;
        SignatureVersion = status.SignatureVersion;
        // N0 adds culture-specific group separators, so 1234567 shows as "1,234,567" under an
        // English culture.
        SignatureCountText = status.SignatureCount > 0 ? status.SignatureCount.ToString("N0") : "0";
        SignatureStateLabel = status.HasValidSignatures ? "Signatures disponibles" : "Signatures absentes ou invalides";
        LastUpdateText = status.LastUpdateSuccess?.ToLocalTime().ToString("g") ?? "Aucune";
        // The warning shows when either the engine or the signatures are missing.
        ShowEngineWarning = !IsEngineAvailable || !status.HasValidSignatures;

        var diag = await _diagnostics.GetSecurityStatusAsync();
        DefenderStatus = diag.DefenderStatus;
        FirewallStatus = diag.FirewallStatus;
        WindowsUpdateStatus = diag.WindowsUpdateStatus;
    }

    [RelayCommand]
    public async Task RunQuickScanAsync()
    {
        await ExecuteScanAsync(ScanType.Quick, ScanOrchestratorService.GetQuickScanTargets());
    }

    [RelayCommand]
    public async Task RunFullScanAsync()
    {
        await ExecuteScanAsync(ScanType.Full, ScanOrchestratorService.GetFullScanTargets());
    }

    [RelayCommand]
    public async Task RunDownloadsScanAsync()
    {
        // The Downloads path is built under the user profile and passed on without checking that
        // it exists, unlike in ToggleWatcher.
        var downloadsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        await ExecuteScanAsync(ScanType.Downloads, new[] { downloadsPath });
    }

    [RelayCommand]
    public async Task RunUsbScanAsync()
    {
        var drives = ScanOrchestratorService.GetRemovableDrives().ToList();
        if (drives.Count == 0)
        {
            const string message = "Aucun périphérique USB amovible détecté.";
            UsbScanDisplay.Reset(message);
            // Resets the USB display so the message replaces any previous results, and no scan
            // starts. Reset turns the busy bar on, so it is turned off again.
            UsbScanDisplay.IsIndeterminateProgress = false;
            SetScanStatus(UsbScanDisplay, message);
            return;
        }
        await ExecuteScanAsync(ScanType.Usb, drives);
    }

    [RelayCommand]
    public async Task RunCustomScanAsync()
    {
        // A path of only spaces counts as empty; the path is not checked for existence here.
        if (string.IsNullOrWhiteSpace(CustomTargetPath))
        {
            const string message = "Veuillez saisir ou sélectionner un chemin cible.";
            CustomScanDisplay.Reset(message);
            CustomScanDisplay.IsIndeterminateProgress = false;
            SetScanStatus(CustomScanDisplay, message);
            return;
        }
        await ExecuteScanAsync(ScanType.Custom, new[] { CustomTargetPath });
    }

    [RelayCommand]
    public void CancelScan()
    {
        // With no scan running there is nothing to cancel, and only the shared status message
        // changes. During a scan this message shows until ExecuteScanAsync writes its final one.
        _scanCts?.Cancel();
        if (_activeScanDisplay is not null)
        {
            SetScanStatus(_activeScanDisplay, "Annulation de l'analyse en cours...");
        }
        else
        {
            ScanStatusMessage = "Annulation de l'analyse en cours...";
        }
    }

    private async Task ExecuteScanAsync(ScanType type, IEnumerable<string> targets)
    {
        // A second request while a scan runs returns at once and leaves every panel untouched.
        if (IsScanning) return;

        var display = GetScanDisplay(type);
        IsScanning = true;
        CurrentFindings.Clear();

        // Types without a label fall back to the enum name.
        var typeLabel = type switch
        {
            ScanType.Quick => "rapide",
            ScanType.Full => "complète",
            ScanType.Custom => "personnalisée",
            ScanType.Usb => "USB",
            ScanType.Downloads => "téléchargements",
            _ => type.ToString()
        };

        var startMessage = $"Initialisation du moteur antivirus (Analyse {typeLabel})...";
        display.Reset(startMessage);
        // Set after Reset so CancelScan always writes to an already cleared panel.
        _activeScanDisplay = display;
        SetScanStatus(display, startMessage);

        // One token is shared by the file counter, the timer and the orchestrator; the source
        // lives until the method ends.
        using var scanCts = new CancellationTokenSource();
        _scanCts = scanCts;
        var scanToken = scanCts.Token;

        // Estimate total files to show indeterminate until counted
        int totalFilesToScan = 0;
        // Materialized once so the counter and the orchestrator see the same list and the
        // enumerable is not run twice.
        var targetList = targets.ToList();
        _ = Task.Run(() =>
        {
            int fileCount = 0;
            foreach (var target in targetList)
            {
                // Cancellation is checked only between targets, so counting a large folder
                // finishes before the loop notices it.
                if (scanToken.IsCancellationRequested) break;
                // A target that throws while being enumerated adds nothing, and counting goes on
                // with the next one.
                try
                {
                    if (File.Exists(target)) fileCount++;
                    else if (Directory.Exists(target))
                        fileCount += Directory.EnumerateFiles(target, "*", new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = true }).Count();
                }
                catch { }
            }
            // With a count of zero, the total stays 0, the bar stays indeterminate and the status
            // line shows "?" as the total.
            if (fileCount > 0)
            {
                // Written from a pool thread and read by the progress callback on the UI thread,
                // so it goes through Volatile on both sides.
                Volatile.Write(ref totalFilesToScan, fileCount);
                display.IsIndeterminateProgress = false;
            }
        });

        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Linked to the scan token, so cancelling the scan also stops the timer; after a normal
        // finish it is cancelled explicitly.
        using var timerCts = CancellationTokenSource.CreateLinkedTokenSource(scanToken);

        _ = Task.Run(async () =>
        {
            while (!timerCts.IsCancellationRequested)
            {
                // Task.Delay throws once the token is cancelled, which ends this loop and its
                // discarded task.
                await Task.Delay(1000, timerCts.Token).ConfigureAwait(false);
                // Whole minutes, so a scan of 1 h 05 min displays "65:00".
                display.ElapsedText = FormatMinutes(sw.Elapsed);
            }
        }, timerCts.Token);

        // Progress<T> built on the UI thread posts each report back to it, which keeps the
        // collection and property updates below on that thread.
        var progress = new Progress<ScanProgress>(p =>
        {
            display.FilesScanned = p.FilesScanned;
            display.ThreatsDetected = p.ThreatsDetected;
            display.CurrentFile = p.CurrentFile;

            int knownTotal = Volatile.Read(in totalFilesToScan);
            
            if (knownTotal > 0)
            {
                // Example: 500 of 1000 files gives 50.0; a count that runs past the estimate is
                // capped at 100.
                display.Percentage = Math.Min(100, Math.Round((double)p.FilesScanned / knownTotal * 100, 1));
                // The offset falls linearly from 31.42 at 0% to 0 at 100%; at 50% it is 15.71.
                display.GaugeDashOffset = Math.Round(31.42 * (1 - display.Percentage / 100), 2);
                display.IsIndeterminateProgress = false;

                if (p.FilesScanned > 0)
                {
                    // Linear estimate from the average rate: 60 s elapsed with 200 of 1000 files
                    // done gives 60 × 800 / 200 = 240 s, shown as "04:00".
                    var remainingSec = sw.Elapsed.TotalSeconds * (knownTotal - p.FilesScanned) / p.FilesScanned;
                    // Skipped when more files are scanned than were counted, which would make the
                    // estimate negative.
                    if (remainingSec >= 0)
                        display.RemainingText = FormatMinutes(TimeSpan.FromSeconds(remainingSec));
                }
            }
            
            if (!string.IsNullOrWhiteSpace(p.CurrentFile))
            {
                // Newest entry first; once the log passes 200 entries, the last and oldest one is
                // removed.
                display.LogEntries.Insert(0, $"[{DateTime.Now:HH:mm:ss}] OK : {p.CurrentFile}");
                if (display.LogEntries.Count > 200) display.LogEntries.RemoveAt(display.LogEntries.Count - 1);
            }

            // The status is refreshed on every report, even when no file name is given.
            SetScanStatus(display, $"Analyse {typeLabel} en cours : {p.FilesScanned} / {(knownTotal > 0 ? knownTotal.ToString() : "?")} ({display.Percentage:0.#}%)");
        });

        try
        {
            var result = await _orchestrator.RunScanAsync(type, targetList, progress, scanToken);
            // Stops the timer so ElapsedText stays fixed at the duration used in the final
            // messages.
            timerCts.Cancel();
            
            foreach (var finding in result.Findings)
            {
                CurrentFindings.Add(finding);
            }

            TotalFilesScanned += result.FilesScanned;
            TotalThreatsDetected += result.ThreatsDetected;
            LastScanText = result.EndTime.ToLocalTime().ToString("g");

            // Assure l'affichage 100% et "Terminé" à la fin d'une analyse réussie
            if (!result.WasCancelled && result.Errors.Count == 0 && result.FilesScanned > 0)
            {
                display.Percentage = 100;
                display.GaugeDashOffset = 0;
                display.RemainingText = "00:00";
                display.LogEntries.Insert(0, $"[RAPPORT FINAL] Analyse {typeLabel} terminée : {result.FilesScanned} fichiers, {result.ThreatsDetected} menace(s), 0 erreur en {display.ElapsedText}.");
            }
            else if (result.Errors.Count > 0)
            {
                // On errors the percentage drops to 0; a cancelled scan without errors keeps its
                // last figures.
                display.Percentage = 0;
                display.RemainingText = "--:--";
            }

            // Cancellation takes priority over errors, and only the first error is quoted.
            var endMessage = result.WasCancelled
                ? $"Analyse annulée ({result.FilesScanned} fichiers en {display.ElapsedText})."
                : result.Errors.Count > 0
                    ? $"Analyse échouée ({result.Errors.Count} erreur(s)) : {result.Errors[0]}"
                    : $"Analyse terminée : {result.FilesScanned} fichiers, {result.ThreatsDetected} menace(s) en {display.ElapsedText}.";

            SetScanStatus(display, endMessage);
            // Reloads history so the scan just saved by the orchestrator appears in the list.
            await RefreshHistoryAsync();
        }
        catch (Exception ex)
        {
            // An exception from the scan skips the history refresh and leaves the totals and
            // findings unchanged.
            SetScanStatus(display, $"Erreur : {ex.Message}");
        }
        finally
        {
            // Runs on every path, so a later scan can start and CancelScan no longer targets this
            // panel.
            display.IsIndeterminateProgress = false;
            IsScanning = false;
            _activeScanDisplay = null;
            _scanCts = null;
        }
    }

    /// <summary>
    /// Seconds are the 0 to 59 part of the span, so 95 s becomes "01:35".
    /// </summary>
    private static string FormatMinutes(TimeSpan time) => $"{(int)time.TotalMinutes:00}:{time.Seconds:00}";

    /// <summary>
    /// ScanType.RealTime, which OnWatcherFileReady uses, has no panel and would throw here.
    /// </summary>
    private ScanDisplayState GetScanDisplay(ScanType type) => type switch
    {
        ScanType.Quick => QuickScanDisplay,
        ScanType.Full => FullScanDisplay,
        ScanType.Custom => CustomScanDisplay,
        ScanType.Usb => UsbScanDisplay,
        ScanType.Downloads => DownloadsScanDisplay,
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, "Ce type d'analyse n'a pas d'écran de résultat.")
    };

    /// <summary>
    /// Each scan message goes both to its own panel and to the shared status line.
    /// </summary>
    private void SetScanStatus(ScanDisplayState display, string message)
    {
        display.StatusMessage = message;
        ScanStatusMessage = message;
    }

    [RelayCommand]
    public void ToggleWatcher()
    {
        if (IsWatcherActive)
        {
            _watcher.StopWatching();
            IsWatcherActive = false;
            WatcherStatusText = "Surveillance inactive";
        }
        else
        {
            var downloadsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            // If the Downloads folder does not exist, the watcher stays off and nothing on screen
            // changes.
            if (Directory.Exists(downloadsPath))
            {
                _watcher.StartWatching(downloadsPath);
                IsWatcherActive = true;
                WatcherStatusText = $"Surveillance active sur : {downloadsPath}";
            }
        }
    }

    /// <summary>
    /// async void, as an event handler. It ignores IsScanning, so it can run alongside a manual
    /// scan, and CancelScan cannot stop it. It reports no progress to the UI, only an error.
    /// </summary>
    private async void OnWatcherFileReady(string filePath)
    {
        try
        {
            // The scan result is discarded, so the counts and the findings list stay as they are.
            await _orchestrator.RunScanAsync(ScanType.RealTime, new[] { filePath });
        }
        catch (Exception ex)
        {
            WatcherStatusText = $"Erreur : {ex.Message}";
        }
    }

    [RelayCommand]
    public async Task UpdateSignaturesAsync()
    {
        UpdateOutput = "Mise à jour FreshClam en cours...";
        var (success, output) = await _clamAv.UpdateSignaturesAsync();
        // The tool's own output is shown as is when it has any text; otherwise a fixed message
        // follows the success flag.
        UpdateOutput = string.IsNullOrWhiteSpace(output) ? (success ? "Mise à jour terminée." : "Échec de la mise à jour.") : output;
        // Reloads the dashboard so the new signature version, count and update time show.
        await RefreshDashboardAsync();
    }

    [RelayCommand]
    public async Task AnalyzeApkAsync()
    {
        // Checked first so the analyzer is called only with an existing file.
        if (string.IsNullOrWhiteSpace(ApkPath) || !File.Exists(ApkPath))
        {
            ApkSummary = "Fichier APK introuvable.";
            return;
        }

        var result = await _apkAnalyzer.AnalyzeApkAsync(ApkPath);
        // The summary uses line breaks, so it shows as five lines.
        ApkSummary = $"Package: {result.PackageName}\nVersion/Manifest: {result.VersionName}\nSHA-256: {result.Sha256}\nSignature: {result.SignatureInfo}\nMenaces ClamAV: {result.Findings.Count}";
    }

    [RelayCommand]
    public async Task RefreshHistoryAsync()
    {
        // Asks history for 100 entries and replaces the whole list rather than merging.
        var history = await _history.GetScanHistoryAsync(100);
        ScanHistory.Clear();
        foreach (var h in history) ScanHistory.Add(h);
    }

    [RelayCommand]
    public async Task RefreshQuarantineAsync()
    {
        var items = await _history.GetQuarantineItemsAsync();
        QuarantineItems.Clear();
        foreach (var item in items) QuarantineItems.Add(item);
        // The count is taken from the reloaded collection, not from a separate query.
        QuarantineCount = QuarantineItems.Count;
        QuarantineStatusMessage = QuarantineCount == 0
            ? "Aucun fichier en quarantaine."
            : $"{QuarantineCount} fichier(s) en quarantaine.";
    }

    [RelayCommand]
    public async Task RestoreQuarantineItemAsync(QuarantineItem item)
    {
        if (item is null) return;
        var (success, message) = await _quarantine.RestoreFileAsync(item);
        // The message is set after the refresh because the refresh overwrites
        // QuarantineStatusMessage with its count text; on failure the list is not reloaded.
        if (success) await RefreshQuarantineAsync();
        QuarantineStatusMessage = message;
    }

    [RelayCommand]
    public async Task QuarantineFindingAsync(ThreatFinding finding)
    {
        if (finding is null) return;
        var (success, message, _) = await _quarantine.QuarantineFileAsync(finding.FilePath, finding.ThreatName);
        // As in RestoreQuarantineItemAsync, the message is assigned after the refresh.
        if (success) await RefreshQuarantineAsync();
        QuarantineStatusMessage = message;
    }

    [RelayCommand]
    public async Task DeleteQuarantineItemAsync(QuarantineItem item)
    {
        if (item is null) return;

        // No is the default button, and any answer other than Yes cancels the deletion.
        var confirm = MessageBox.Show($"Supprimer définitivement « {item.ThreatName} » de la quarantaine ?", "Confirmation de suppression", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (confirm != MessageBoxResult.Yes)
        {
            QuarantineStatusMessage = "Suppression annulée.";
            return;
        }

        var (success, message) = await _quarantine.DeletePermanentlyAsync(item);
        if (success) await RefreshQuarantineAsync();
        QuarantineStatusMessage = message;
    }

    /// <summary>
    /// Synchronous, unlike the other refresh methods; it replaces the startup list with a fresh
    /// read from the diagnostics service.
    /// </summary>
    public void RefreshStartupApps()
    {
        StartupApps.Clear();
        foreach (var app in _diagnostics.GetStartupApplications())
        {
            StartupApps.Add(app);
        }
    }
}
