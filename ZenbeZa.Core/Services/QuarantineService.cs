/*
 * Moves flagged files into a private quarantine folder and records each move in the SQLite
 * history, so a file can later be restored or removed. Quarantine runs checks, captures the file's
 * SHA-256 and size, moves it under a random name, marks it read-only and hidden, then saves the
 * record, undoing the move if saving fails. Restore re-hashes the stored copy and compares it with
 * the recorded hash before moving it back and deleting the record. Errors inside each operation's
 * try block come back as a false Success with a message rather than an exception.
 */
using ZenbeZa.Core.Models;

namespace ZenbeZa.Core.Services;

public sealed class QuarantineService
{
    private readonly string _quarantineDir;
    private readonly SqliteHistoryService _history;

    public QuarantineService(SqliteHistoryService history, string? quarantineDir = null)
    {
        _history = history;
        // With no folder given, the default is a fixed subfolder of the user's local application
        // data.
        _quarantineDir = quarantineDir ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZENBEZA_SECURITY",
            "quarantine");
        // CreateDirectory does nothing if the folder already exists; creating it here lets later
        // moves assume it is present.
        Directory.CreateDirectory(_quarantineDir);
    }

    public async Task<(bool Success, string Message, QuarantineItem? Item)> QuarantineFileAsync(string filePath, string threatName, CancellationToken ct = default)
    {
        // IsSafeToInspect rejects blank or missing paths and reparse points, so a symbolic link or
        // junction is never moved.
        if (!PathSecurityValidator.IsSafeToInspect(filePath, out var reason))
            return (false, "Fichier non éligible : " + reason, null);

        if (PathSecurityValidator.IsProtectedSystemFile(filePath))
            return (false, "Action refusée : les fichiers système essentiels ne peuvent pas être mis en quarantaine.", null);

        // IsSafeToInspect also accepts directories; this check keeps quarantine to single files.
        if (!File.Exists(filePath))
            return (false, "Fichier introuvable.", null);

        try
        {
            // Hash and size are read while the file is still at its original path; the hash is
            // what RestoreFileAsync later checks against.
            var hash = await Sha256Service.ComputeFileHashAsync(filePath, ct).ConfigureAwait(false);
            var fileSize = new FileInfo(filePath).Length;

            // The "N" format gives 32 hex digits with no hyphens, so files with the same name from
            // different folders get distinct quarantine names.
            var quarantineId = Guid.NewGuid().ToString("N");
            var quarantineFilePath = Path.Combine(_quarantineDir, quarantineId + ".solnezaq");

            // Déplace le fichier en quarantaine (jamais de suppression sans confirmation)
            File.Move(filePath, quarantineFilePath);

            // Masque le fichier en lecture seule
            File.SetAttributes(quarantineFilePath, FileAttributes.ReadOnly | FileAttributes.Hidden);

            // The record is built only after the move succeeds. If the move throws, nothing is
            // saved; if saving throws, the move is undone.
            var item = new QuarantineItem
            {
                Id = quarantineId,
                OriginalPath = Path.GetFullPath(filePath),
                QuarantinePath = quarantineFilePath,
                ThreatName = threatName,
                Sha256 = hash,
                QuarantinedAt = DateTime.UtcNow,
                FileSize = fileSize
            };

            try { await _history.SaveQuarantineItemAsync(item).ConfigureAwait(false); }
            catch
            {
                // Without a record the file could never be restored, so it goes back where it was.
                File.SetAttributes(quarantineFilePath, FileAttributes.Normal);
                // Moves the file back under the caller's original path before rethrowing, so the
                // outer catch reports the save error.
                File.Move(quarantineFilePath, filePath);
                throw;
            }

            return (true, "Fichier mis en quarantaine avec succès.", item);
        }
        catch (Exception ex)
        {
            return (false, "Erreur lors de la mise en quarantaine : " + ex.Message, null);
        }
    }

    public async Task<(bool Success, string Message)> RestoreFileAsync(QuarantineItem item, bool allowOverwrite = false, CancellationToken ct = default)
    {
        // The stored copy must still exist before anything else is checked.
        if (!File.Exists(item.QuarantinePath))
            return (false, "Le fichier en quarantaine est introuvable.");

        // With allowOverwrite false, an existing file at the original location stops the restore;
        // with true, the same flag lets File.Move replace it.
        if (File.Exists(item.OriginalPath) && !allowOverwrite)
            return (false, "Un fichier existe déjà à l'emplacement d'origine. Restauration annulée.");

        try
        {
            // Vérification d'intégrité SHA-256
            var currentHash = await Sha256Service.ComputeFileHashAsync(item.QuarantinePath, ct).ConfigureAwait(false);
            // Any change to the stored copy since quarantine gives a different hash, and the file
            // stays where it is.
            if (!string.Equals(currentHash, item.Sha256, StringComparison.OrdinalIgnoreCase))
                return (false, "Échec de vérification d'intégrité SHA-256. Restauration bloquée.");

            // The original folder may have been removed since; GetDirectoryName returns null or
            // empty for a root path, which skips the creation.
            var destDir = Path.GetDirectoryName(item.OriginalPath);
            if (!string.IsNullOrEmpty(destDir))
                Directory.CreateDirectory(destDir);

            // Supprime l'attribut ReadOnly avant de restaurer
            File.SetAttributes(item.QuarantinePath, FileAttributes.Normal);

            // The record is deleted only after the move succeeds, so a failed move leaves it
            // available for another attempt.
            File.Move(item.QuarantinePath, item.OriginalPath, allowOverwrite);
            await _history.DeleteQuarantineItemAsync(item.Id).ConfigureAwait(false);

            return (true, "Fichier restauré après vérification SHA-256.");
        }
        catch (Exception ex)
        {
            return (false, "Erreur lors de la restauration : " + ex.Message);
        }
    }

    public async Task<(bool Success, string Message)> DeletePermanentlyAsync(QuarantineItem item)
    {
        try
        {
            // A missing quarantine file is tolerated, so a stale record can still be cleared.
            if (File.Exists(item.QuarantinePath))
            {
                // File.Delete refuses read-only files, so the attributes set at quarantine time
                // are cleared first.
                File.SetAttributes(item.QuarantinePath, FileAttributes.Normal);
                File.Delete(item.QuarantinePath);
            }
            await _history.DeleteQuarantineItemAsync(item.Id).ConfigureAwait(false);
            return (true, "Fichier supprimé définitivement.");
        }
        catch (Exception ex)
        {
            return (false, "Erreur lors de la suppression : " + ex.Message);
        }
    }
}
