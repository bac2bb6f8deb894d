/*
 * Runs one file through quarantine, restore, a refused restore after tampering and permanent
 * deletion, checking the file system and the history database at each step, then checks that a
 * failed database write leaves the file where it was.
 */
using Microsoft.Data.Sqlite;
using ZenbeZa.Core.Services;

namespace ZenbeZa.Core.Tests;

public class QuarantineTests
{
    [Fact]
    public async Task QuarantineRestoreRefusedRestoreAndDelete()
    {
        using var tmp = new TempFolder();
        var history = new SqliteHistoryService(tmp.Combine("history.db"));
        var quarantine = new QuarantineService(history, tmp.CreateFolder("quarantine"));
        var suspect = Path.Combine(tmp.CreateFolder("docs"), "suspect.exe");
        File.WriteAllText(suspect, "contenu suspect");

        var (quarantined, _, item) = await quarantine.QuarantineFileAsync(suspect, "Eicar-Test");
        Assert.True(quarantined);
        Assert.False(File.Exists(suspect));
        // Quarantining records exactly one item in the history database, carrying the returned
        // item's Id.
        Assert.Equal(item!.Id, Assert.Single(await history.GetQuarantineItemsAsync()).Id);

        var (restored, message) = await quarantine.RestoreFileAsync(item);
        Assert.True(restored, message);
        Assert.Equal("contenu suspect", File.ReadAllText(suspect));
        // A successful restore removes the record as well as bringing back the content.
        Assert.Empty(await history.GetQuarantineItemsAsync());

        // A quarantined file that changed no longer matches its hash and stays where it is.
        (_, _, item) = await quarantine.QuarantineFileAsync(suspect, "Eicar-Test");
        // Clears attributes on the quarantined copy so the append below can write to it.
        File.SetAttributes(item!.QuarantinePath, FileAttributes.Normal);
        File.AppendAllText(item.QuarantinePath, "modifié");
        (restored, message) = await quarantine.RestoreFileAsync(item);
        Assert.False(restored);
        Assert.Contains("SHA-256", message);
        Assert.False(File.Exists(suspect));
        Assert.Single(await history.GetQuarantineItemsAsync());

        var (deleted, _) = await quarantine.DeletePermanentlyAsync(item);
        Assert.True(deleted);
        Assert.False(File.Exists(item.QuarantinePath));
        Assert.Empty(await history.GetQuarantineItemsAsync());

        // When the record can't be written, the file goes back where it was.
        File.WriteAllText(suspect, "contenu suspect");
        // Drops the table through a separate connection, closed before the next quarantine, so
        // recording the item fails.
        using (var conn = new SqliteConnection($"Data Source={tmp.Combine("history.db")}"))
        {
            conn.Open();
            using var drop = conn.CreateCommand();
            drop.CommandText = "DROP TABLE QuarantineItems";
            drop.ExecuteNonQuery();
        }
        (quarantined, _, _) = await quarantine.QuarantineFileAsync(suspect, "Eicar-Test");
        Assert.False(quarantined);
        Assert.Equal("contenu suspect", File.ReadAllText(suspect));
        // Nothing is left behind in the quarantine folder after the failed record.
        Assert.Empty(Directory.GetFiles(tmp.Combine("quarantine")));
    }
}
