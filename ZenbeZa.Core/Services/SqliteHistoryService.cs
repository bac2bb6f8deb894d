/*
 * Stores scan results and quarantine records in a local SQLite file and exports scan history as
 * JSON, CSV or plain text. The constructor creates the folder and both tables, so an instance is
 * usable as soon as it is built. Each method opens and disposes its own connection; only the
 * connection string is shared. Dates are stored as round-trip "O" text, and a scan's findings are
 * kept as one JSON column.
 */
using Microsoft.Data.Sqlite;
using ZenbeZa.Core.Models;
using System.Text.Json;

namespace ZenbeZa.Core.Services;

public sealed class SqliteHistoryService
{
    private readonly string _connectionString;

    public SqliteHistoryService(string? dbPath = null)
    {
        var databasePath = dbPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZENBEZA_SECURITY", "history.db");

        // The folder is created first because opening the connection can create the database file
        // but not its missing parent folders.
        Directory.CreateDirectory(Path.GetDirectoryName(databasePath)!);
        // The default open mode creates the database file on first open if it does not exist.
        _connectionString = $"Data Source={databasePath}";
        InitializeDatabase();
    }

    /// <summary>
    /// IF NOT EXISTS makes this safe to run on every construction without touching existing rows.
    /// </summary>
    private void InitializeDatabase()
    {
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();

        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS ScanHistory (
    ScanId TEXT PRIMARY KEY,
    ScanType TEXT NOT NULL,
    StartTime TEXT NOT NULL,
    EndTime TEXT NOT NULL,
    FilesScanned INTEGER NOT NULL,
    ThreatsDetected INTEGER NOT NULL,
    FilesSkipped INTEGER NOT NULL,
    ErrorCount INTEGER NOT NULL,
    WasCancelled INTEGER NOT NULL,
    SignatureVersion TEXT NOT NULL,
    FindingsJson TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS QuarantineItems (
    Id TEXT PRIMARY KEY,
    OriginalPath TEXT NOT NULL,
    QuarantinePath TEXT NOT NULL,
    ThreatName TEXT NOT NULL,
    Sha256 TEXT NOT NULL,
    QuarantinedAt TEXT NOT NULL,
    FileSize INTEGER NOT NULL
);";
        // Both CREATE statements run from one command text, one after the other.
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// INSERT OR REPLACE keys on ScanId, so saving the same scan again overwrites its row instead
    /// of failing.
    /// </summary>
    public async Task SaveScanResultAsync(ScanResult result)
    {
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
INSERT OR REPLACE INTO ScanHistory
(ScanId, ScanType, StartTime, EndTime, FilesScanned, ThreatsDetected, FilesSkipped, ErrorCount, WasCancelled, SignatureVersion, FindingsJson)
VALUES ($id, $type, $start, $end, $files, $threats, $skipped, $errors, $cancelled, $sig, $findings);";

        cmd.Parameters.AddWithValue("$id", result.ScanId);
        cmd.Parameters.AddWithValue("$type", result.ScanType.ToString());
        // Round-trip text keeps the DateTime kind and full precision; ORDER BY StartTime in
        // GetScanHistoryAsync compares this text.
        cmd.Parameters.AddWithValue("$start", result.StartTime.ToString("O"));
        cmd.Parameters.AddWithValue("$end", result.EndTime.ToString("O"));
        cmd.Parameters.AddWithValue("$files", result.FilesScanned);
        cmd.Parameters.AddWithValue("$threats", result.ThreatsDetected);
        cmd.Parameters.AddWithValue("$skipped", result.FilesSkipped);
        cmd.Parameters.AddWithValue("$errors", result.ErrorCount);
        // Stored as 0 or 1; GetScanHistoryAsync reads back true only for 1.
        cmd.Parameters.AddWithValue("$cancelled", result.WasCancelled ? 1 : 0);
        cmd.Parameters.AddWithValue("$sig", result.SignatureVersion);
        // The whole findings list becomes one JSON array in FindingsJson, decoded again when
        // history is read.
        cmd.Parameters.AddWithValue("$findings", JsonSerializer.Serialize(result.Findings));

        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Returns at most limit scans, newest StartTime first.
    /// </summary>
    public async Task<List<ScanResult>> GetScanHistoryAsync(int limit = 100)
    {
        var list = new List<ScanResult>();
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);

        await using var cmd = conn.CreateCommand();
        // Columns are read by position, so the indices below must follow the column order of the
        // CREATE TABLE; a new column has to be added at the end.
        cmd.CommandText = "SELECT * FROM ScanHistory ORDER BY StartTime DESC LIMIT $limit;";
        cmd.Parameters.AddWithValue("$limit", limit);

        await using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            // Index 10 is FindingsJson; a stored JSON "null" becomes an empty list.
            var findings = JsonSerializer.Deserialize<List<ThreatFinding>>(reader.GetString(10)) ?? new List<ThreatFinding>();
            // An unknown type text falls back to Quick instead of throwing. Times written with
            // a "Z" or offset are parsed back as local time.
            list.Add(new ScanResult
            {
                ScanId = reader.GetString(0),
                ScanType = Enum.TryParse<ScanType>(reader.GetString(1), out var st) ? st : ScanType.Quick,
                StartTime = DateTime.Parse(reader.GetString(2)),
                EndTime = DateTime.Parse(reader.GetString(3)),
                FilesScanned = reader.GetInt32(4),
                ThreatsDetected = reader.GetInt32(5),
                FilesSkipped = reader.GetInt32(6),
                ErrorCount = reader.GetInt32(7),
                WasCancelled = reader.GetInt32(8) == 1,
                SignatureVersion = reader.GetString(9),
                Findings = findings
            });
        }
        return list;
    }

    /// <summary>
    /// INSERT OR REPLACE keys on Id, so a record saved twice keeps only the latest values.
    /// </summary>
    public async Task SaveQuarantineItemAsync(QuarantineItem item)
    {
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
INSERT OR REPLACE INTO QuarantineItems
(Id, OriginalPath, QuarantinePath, ThreatName, Sha256, QuarantinedAt, FileSize)
VALUES ($id, $orig, $qpath, $threat, $sha, $date, $size);";

        cmd.Parameters.AddWithValue("$id", item.Id);
        cmd.Parameters.AddWithValue("$orig", item.OriginalPath);
        cmd.Parameters.AddWithValue("$qpath", item.QuarantinePath);
        cmd.Parameters.AddWithValue("$threat", item.ThreatName);
        cmd.Parameters.AddWithValue("$sha", item.Sha256);
        cmd.Parameters.AddWithValue("$date", item.QuarantinedAt.ToString("O"));
        cmd.Parameters.AddWithValue("$size", item.FileSize);

        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Returns every quarantine record, newest first, with no limit.
    /// </summary>
    public async Task<List<QuarantineItem>> GetQuarantineItemsAsync()
    {
        var list = new List<QuarantineItem>();
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM QuarantineItems ORDER BY QuarantinedAt DESC;";
        await using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            // Read by position in the QuarantineItems column order, with FileSize as a 64-bit
            // integer.
            list.Add(new QuarantineItem
            {
                Id = reader.GetString(0),
                OriginalPath = reader.GetString(1),
                QuarantinePath = reader.GetString(2),
                ThreatName = reader.GetString(3),
                Sha256 = reader.GetString(4),
                QuarantinedAt = DateTime.Parse(reader.GetString(5)),
                FileSize = reader.GetInt64(6)
            });
        }
        return list;
    }

    /// <summary>
    /// An Id with no matching row deletes nothing and does not fail.
    /// </summary>
    public async Task DeleteQuarantineItemAsync(string id)
    {
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM QuarantineItems WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Works only on the list passed in, without reading the database; WriteAllTextAsync replaces
    /// any existing file, and Encoding.UTF8 writes a byte-order mark.
    /// </summary>
    public static async Task ExportHistoryJsonAsync(IEnumerable<ScanResult> history, string outputPath)
    {
        var json = JsonSerializer.Serialize(history, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(outputPath, json, System.Text.Encoding.UTF8).ConfigureAwait(false);
    }

    /// <summary>
    /// One header line, then one line per scan; findings are not included, WasCancelled prints as
    /// True or False, and only SignatureVersion is wrapped in quotes.
    /// </summary>
    public static async Task ExportHistoryCsvAsync(IEnumerable<ScanResult> history, string outputPath)
    {
        var csv = new System.Text.StringBuilder();
        csv.AppendLine("ScanId,ScanType,StartTime,EndTime,FilesScanned,ThreatsDetected,FilesSkipped,ErrorCount,WasCancelled,SignatureVersion");
        foreach (var item in history)
            csv.AppendLine($"{item.ScanId},{item.ScanType},{item.StartTime:O},{item.EndTime:O},{item.FilesScanned},{item.ThreatsDetected},{item.FilesSkipped},{item.ErrorCount},{item.WasCancelled},\"{item.SignatureVersion}\"");

        await File.WriteAllTextAsync(outputPath, csv.ToString(), System.Text.Encoding.UTF8).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes a fixed header, then one block per scan with its findings indented and a 60-character
    /// dash line after each scan.
    /// </summary>
    public static async Task ExportHistoryTxtAsync(IEnumerable<ScanResult> history, string outputPath)
    {
        var txt = new System.Text.StringBuilder();
        txt.AppendLine("ZENBEZA SECURITY V1.0.3 - RAPPORT D'ANALYSE");
        txt.AppendLine("© 2026 SOLNEZA & LANLELIA.M — Tous droits réservés.");
        txt.AppendLine(new string('=', 60));
        foreach (var item in history)
        {
            txt.AppendLine($"ID: {item.ScanId} | Type: {item.ScanType} | Date: {item.StartTime:yyyy-MM-dd HH:mm:ss}");
            // F1 rounds to one decimal using the current culture, so 12.34 seconds prints as 12.3
            // or 12,3 depending on that culture.
            txt.AppendLine($"Fichiers: {item.FilesScanned} | Menaces: {item.ThreatsDetected} | Ignorés: {item.FilesSkipped} | Durée: {item.Duration.TotalSeconds:F1}s");
            txt.AppendLine($"Signatures: {item.SignatureVersion}");
            // Each finding shows confidence, threat name, engine source and file path on its own
            // line.
            foreach (var finding in item.Findings)
                txt.AppendLine($"  - [{finding.Confidence}] {finding.ThreatName} ({finding.EngineSource}) -> {finding.FilePath}");
            txt.AppendLine(new string('-', 60));
        }
        await File.WriteAllTextAsync(outputPath, txt.ToString(), System.Text.Encoding.UTF8).ConfigureAwait(false);
    }
}
