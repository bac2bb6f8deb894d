/*
 * Runs ClamAV's clamscan and freshclam against a single database folder, and reads that folder
 * directly to report how many signatures it holds, their version and when they were last written.
 * ScanPathsAsync first filters the targets through PathSecurityValidator, then streams clamscan's
 * output line by line, turning each "path: verdict" line into counts, findings and a progress
 * report, and finally keeps the error lines. GetStatusAsync combines the folder reading with the
 * first line of `clamscan --version`. UpdateSignaturesAsync points freshclam at the same folder,
 * so later scans and status reads use what it downloaded.
 */
using System.Diagnostics;
using System.Text;
using ZenbeZa.Core.Models;

namespace ZenbeZa.Core.Services;

/// <summary>
/// Drives ClamAV's own command-line programs (clamscan, freshclam), started by name so PATH finds
/// them. All signatures live in one database folder.
/// </summary>
public sealed class ClamAvEngineService
{
    // Signed databases carry a 512-byte "ClamAV-VDB:..." header; the text formats hold one
    // signature per line.
    private static readonly string[] SignedDatabaseExtensions = { ".cvd", ".cld" };
    /// <summary>
    /// Text formats are counted by their non-blank lines; signed formats are counted from the count
    /// field in their header.
    /// </summary>
    private static readonly string[] TextDatabaseExtensions =
        { ".hdb", ".hsb", ".mdb", ".msb", ".ndb", ".ldb", ".cdb", ".idb", ".pdb", ".wdb", ".fp", ".sfp" };

    /// <summary>
    /// Shared by all three programs' uses: clamscan's --database, freshclam's --datadir and the
    /// enumeration in ReadSignatureStatus.
    /// </summary>
    private readonly string _databaseDir;
    /// <summary>
    /// When null or empty, no --config-file is passed, so freshclam falls back to its own default
    /// configuration.
    /// </summary>
    private readonly string? _freshclamConfigPath;

    public ClamAvEngineService(string? databaseDir = null, string? freshclamConfigPath = null)
    {
        // Per-user default, under the local application data folder.
        _databaseDir = databaseDir ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZENBEZA_SECURITY",
            "database");
        _freshclamConfigPath = freshclamConfigPath;
        // Created at construction, so clamscan and freshclam always find their folder.
        Directory.CreateDirectory(_databaseDir);
    }

    public async Task<EngineStatus> GetStatusAsync()
    {
        // Read before clamscan is started, so the counts and version are filled even when clamscan
        // is missing.
        var status = ReadSignatureStatus();
        try
        {
            // Only exit code 0 counts as available.
            var (exitCode, output, _) = await ProcessRunner.RunAsync("clamscan", new[] { "--version" }).ConfigureAwait(false);
            status.IsClamAvAvailable = exitCode == 0;
            // The first line, whatever it says, so an "ERROR" printed here reaches the caller.
            status.ClamAvVersion = ProcessRunner.Lines(output).FirstOrDefault() ?? string.Empty;
        }
        catch (Exception ex)
        {
            // Any exception, including the Win32Exception thrown when clamscan is not on PATH,
            // leaves the engine unavailable, with the reason kept as its version text.
            status.IsClamAvAvailable = false;
            status.ClamAvVersion = "ClamAV introuvable : " + ex.Message;
        }
        return status;
    }

    public async Task<ScanResult> ScanPathsAsync(
        IEnumerable<string> targets,
        ScanType scanType,
        IProgress<ScanProgress>? progress = null,
        CancellationToken ct = default)
    {
        // SignatureVersion is taken when the scan starts, from whatever the folder holds at that
        // moment.
        var result = new ScanResult
        {
            ScanId = Guid.NewGuid().ToString(),
            ScanType = scanType,
            StartTime = DateTime.UtcNow,
            SignatureVersion = ReadSignatureStatus().SignatureVersion
        };

        var validTargets = new List<string>();
        foreach (var target in targets)
        {
            // A rejected target is never passed to clamscan; its reason becomes an error. Accepted
            // targets are made absolute, so they do not depend on the working directory.
            if (PathSecurityValidator.IsSafeToInspect(target, out var reason))
                validTargets.Add(Path.GetFullPath(target));
            else
                result.Errors.Add(reason);
        }

        // With no valid target clamscan never runs, and the result holds only the validator's
        // errors.
        if (validTargets.Count > 0)
        {
            try
            {
                // Only a failure to start clamscan is turned into an error here; any other
                // exception reaches the caller.
                await RunClamScanAsync(validTargets, result, progress, ct).ConfigureAwait(false);
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                result.Errors.Add("Impossible de lancer clamscan : " + ex.Message);
            }
        }

        // Taken from the token at the end, so a cancel that arrives after clamscan finished still
        // marks the scan as cancelled.
        result.WasCancelled = ct.IsCancellationRequested;
        // Set after every error has been added, so it always equals Errors.Count.
        result.ErrorCount = result.Errors.Count;
        result.EndTime = DateTime.UtcNow;
        return result;
    }

    /// <summary>
    /// Success means exit code 0; Output is stdout followed by stderr, trimmed.
    /// </summary>
    public async Task<(bool Success, string Output)> UpdateSignaturesAsync()
    {
        var args = new List<string> { "--datadir=" + _databaseDir };
        if (!string.IsNullOrEmpty(_freshclamConfigPath))
            args.Add("--config-file=" + _freshclamConfigPath);
        try
        {
            // Any exception, such as freshclam missing from PATH, is returned as a failure rather
            // than thrown.
            var (exitCode, output, error) = await ProcessRunner.RunAsync("freshclam", args).ConfigureAwait(false);
            return (exitCode == 0, (output + error).Trim());
        }
        catch (Exception ex)
        {
            return (false, "FreshClam introuvable : " + ex.Message);
        }
    }

    private async Task RunClamScanAsync(List<string> targets, ScanResult result, IProgress<ScanProgress>? progress, CancellationToken ct)
    {
        // -r makes the scan recursive, and --database limits clamscan to this folder's signatures.
        // The targets follow as separate arguments.
        using var process = new Process { StartInfo = ProcessRunner.CreateStartInfo("clamscan", new[] { "--database=" + _databaseDir, "-r" }.Concat(targets)) };
        process.Start();

        // Stderr is read concurrently before stdout is consumed, so a full stderr pipe cannot
        // block clamscan while this loop waits on stdout.
        var errorTask = process.StandardError.ReadToEndAsync();
        // Cancelling kills clamscan, which closes its output and ends the reading loop below.
        using var registration = ct.Register(() =>
        {
            // Kill throws InvalidOperationException when the process has already exited, which is
            // harmless here.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        });

        var inSummary = false;
        string? line;
        // Ends when stdout closes, either at a normal exit or after the kill.
        while ((line = await process.StandardOutput.ReadLineAsync().ConfigureAwait(false)) is not null)
        {
            // After the per-file lines, clamscan prints a summary whose lines are not files.
            if (line.StartsWith("----------- SCAN SUMMARY", StringComparison.Ordinal)) inSummary = true;
            // The last ": " is used, so a path that itself holds ": " still splits at the verdict.
            var separator = line.LastIndexOf(": ", StringComparison.Ordinal);
            // Lines with no separator, or one at the very start, are not file lines and are
            // skipped.
            if (inSummary || separator <= 0) continue;

            var path = line[..separator];
            var verdict = line[(separator + 2)..];
            if (verdict == "OK")
            {
                result.FilesScanned++;
            }
            else if (verdict.EndsWith(" FOUND", StringComparison.Ordinal))
            {
                // Drops the " FOUND" suffix; for example, "eicar.com.UNOFFICIAL FOUND" gives
                // "eicar.com.UNOFFICIAL".
                var threatName = verdict[..^" FOUND".Length];
                result.FilesScanned++;
                result.ThreatsDetected++;
                // A detected file also counts as scanned, so FilesScanned includes the threats.
                result.Findings.Add(new ThreatFinding
                {
                    FilePath = path,
                    ThreatName = threatName,
                    EngineSource = "ClamAV",
                    Confidence = threatName.StartsWith("Heuristics.", StringComparison.Ordinal) || threatName.StartsWith("PUA.", StringComparison.Ordinal) ? 60 : 100
                });
            }
            else
            {
                // Empty files, links, excluded or unreadable paths.
                result.FilesSkipped++;
            }

            // Sent after every per-file line, skipped ones included, with running totals rather
            // than per-file counts.
            progress?.Report(new ScanProgress
            {
                FilesScanned = result.FilesScanned,
                ThreatsDetected = result.ThreatsDetected,
                CurrentFile = path
            });
        }

        // Awaited only after stdout has ended, so both streams are fully drained.
        var errors = await errorTask.ConfigureAwait(false);
        // Not cancellable, so even after a kill the process is waited on before it is disposed.
        await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
        // Only lines beginning with "ERROR" are kept; other stderr text, such as warnings, is
        // dropped.
        result.Errors.AddRange(ProcessRunner.Lines(errors).Where(l => l.StartsWith("ERROR", StringComparison.Ordinal)));
    }

    /// <summary>
    /// Reads the signature files of the database folder. Daily's version is preferred, as it
    /// changes with each update.
    /// </summary>
    private EngineStatus ReadSignatureStatus()
    {
        var status = new EngineStatus();
        string? dailyVersion = null, otherVersion = null;
        // Only the top level of the folder is read; subfolders are ignored.
        foreach (var file in Directory.EnumerateFiles(_databaseDir))
        {
            var extension = Path.GetExtension(file).ToLowerInvariant();
            // The extension is lowercased first, so ".CVD" matches as well.
            var isSigned = SignedDatabaseExtensions.Contains(extension);
            if (!isSigned && !TextDatabaseExtensions.Contains(extension)) continue;
            // An unreadable or locked file is skipped on its own, while the rest are still
            // counted.
            try
            {
                var info = new FileInfo(file);
                // An empty file neither counts as a valid signature nor moves the last update
                // time.
                if (info.Length == 0) continue;
                status.HasValidSignatures = true;
                // Keeps the newest write time of any non-empty signature file.
                if (status.LastUpdateSuccess is null || info.LastWriteTimeUtc > status.LastUpdateSuccess)
                    status.LastUpdateSuccess = info.LastWriteTimeUtc;

                if (isSigned)
                {
                    // ClamAV-VDB:build time:version:signature count:...
                    var header = ReadHeader(file).Split(':');
                    // A signed file with a malformed header still counts toward HasValidSignatures
                    // and the update time, but adds nothing to the count.
                    if (header.Length < 4 || header[0] != "ClamAV-VDB") continue;
                    // Example: main.cvd with 1000, daily.cvd with 500 and a two-line .hdb give
                    // 1502.
                    if (long.TryParse(header[3], out var count)) status.SignatureCount += count;
                    // The daily version always wins; otherwise the first other signed file found
                    // is used, in enumeration order.
                    if (Path.GetFileNameWithoutExtension(file).Equals("daily", StringComparison.OrdinalIgnoreCase))
                        dailyVersion = header[2];
                    else
                        otherVersion ??= header[2];
                }
                else
                {
                    // Each non-blank line is one signature.
                    status.SignatureCount += File.ReadLines(file).Count(l => !string.IsNullOrWhiteSpace(l));
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        // "-" when no signed file had a readable header.
        status.SignatureVersion = dailyVersion ?? otherVersion ?? "-";
        return status;
    }

    private static string ReadHeader(string file)
    {
        // The header fills at most the first 512 bytes.
        var buffer = new byte[512];
        using var stream = File.OpenRead(file);
        // For a file shorter than 512 bytes, the read returns the bytes that exist instead of
        // throwing.
        var read = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
        // Trailing NULs and spaces are trimmed, so the last split field carries no padding.
        return Encoding.ASCII.GetString(buffer, 0, read).TrimEnd('\0', ' ');
    }
}
