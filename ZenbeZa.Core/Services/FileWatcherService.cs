using System.Collections.Concurrent;

namespace ZenbeZa.Core.Services;

/// <summary>
/// Protection en temps réel.
/// Surveille un dossier et ses sous-dossiers.
/// Signale chaque nouveau fichier créé ou modifié une fois qu'il est prêt à être analysé.
/// </summary>
public sealed class FileWatcherService : IDisposable
{
    private FileSystemWatcher? _watcher;
    /// <summary>
    /// Maps each path to its last event time in UTC. A new event for the same path overwrites that
    /// time, so a file still being written keeps pushing back its scan.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _pendingFiles = new();
    private CancellationTokenSource? _cts;

    /// <summary>Événement déclenché quand un nouveau fichier est détecté.</summary>
    public event Action<string>? FileReadyForScan;

    /// <summary>Événement déclenché en cas d'erreur du watcher.</summary>
    public event Action<string>? WatcherError;

    public bool IsWatching { get; private set; }
    public string WatchedDirectory { get; private set; } = string.Empty;

    /// <summary>
    /// Démarre la surveillance d'un dossier.
    /// </summary>
    public void StartWatching(string directoryPath)
    {
        // Restarting on another folder first tears down the previous watcher and loop, and drops
        // the pending entries.
        StopWatching();

        if (!Directory.Exists(directoryPath))
            throw new DirectoryNotFoundException(directoryPath);

        WatchedDirectory = directoryPath;
        _cts = new CancellationTokenSource();

        _watcher = new FileSystemWatcher(directoryPath)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
            InternalBufferSize = 65536 // 64 Ko — capture plus d'événements simultanés
        };

        _watcher.Created += OnFileEvent;
        _watcher.Changed += OnFileEvent;
        // Watcher errors reach subscribers only as a message text.
        _watcher.Error   += (_, e) => WatcherError?.Invoke(e.GetException().Message);

        // Events start only once all handlers are attached.
        _watcher.EnableRaisingEvents = true;
        IsWatching = true;

        // Boucle de traitement : attend que les fichiers soient complets avant scan
        _ = ProcessQueueAsync(_cts.Token);
    }

    private void OnFileEvent(object sender, FileSystemEventArgs e)
    {
        // Creating a folder also raises Created. Only files are queued.
        if (Directory.Exists(e.FullPath)) return;
        _pendingFiles[e.FullPath] = DateTime.UtcNow;
    }

    private async Task ProcessQueueAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Attend 1,5 s pour que les fichiers soient complètement écrits
                await Task.Delay(1500, ct).ConfigureAwait(false);

                var now = DateTime.UtcNow;
                foreach (var kvp in _pendingFiles)
                {
                    var age = now - kvp.Value;
                    // A file waits until 2 s pass with no new event. With the 1.5 s tick, a last
                    // write at t=0 is skipped at t=1.5 and reported at t=3.0.
                    if (age.TotalSeconds < 2) continue;

                    // The entry is removed before the lock check. A locked file is dropped and
                    // comes back only when a new event re-adds it.
                    if (_pendingFiles.TryRemove(kvp.Key, out _))
                    {
                        if (IsFileUnlocked(kvp.Key))
                            FileReadyForScan?.Invoke(kvp.Key);
                    }
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { WatcherError?.Invoke(ex.Message); }
        }
    }

    private static bool IsFileUnlocked(string path)
    {
        if (!File.Exists(path)) return false;
        try
        {
            // Opening with FileShare.Read fails while another process holds write access, which is
            // taken as "still being written".
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            return true;
        }
        catch { return false; }
    }

    public void StopWatching()
    {
        IsWatching = false;
        // The loop exits at its next delay.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;

        if (_watcher is not null)
        {
            _watcher.EnableRaisingEvents = false;
            _watcher.Dispose();
            _watcher = null;
        }
        // Files not yet reported are discarded.
        _pendingFiles.Clear();
    }

    public void Dispose() => StopWatching();
}
