/*
 * Exercises the engine with the real clamscan and freshclam found on PATH, each test using
 * throwaway database and target folders.
 */
using ZenbeZa.Core.Models;
using ZenbeZa.Core.Services;

namespace ZenbeZa.Core.Tests;

public class ClamAvEngineTests
{
    [Fact]
    public async Task ScanFindsTheEicarFileAndHistoryKeepsTheFinding()
    {
        using var tmp = new TempFolder();
        var target = tmp.CreateFolder("target");
        File.WriteAllText(Path.Combine(target, "clean.txt"), "bonjour");
        var eicar = Path.Combine(target, "eicar.com");
        File.WriteAllText(eicar, TestData.Eicar);
        var db = tmp.CreateFolder("db");
        // A single MD5 signature matches eicar.com only, so clean.txt reads OK.
        File.WriteAllText(Path.Combine(db, "test.hdb"), TestData.Md5Signature(eicar));
        var history = new SqliteHistoryService(tmp.Combine("history.db"));
        var orchestrator = new ScanOrchestratorService(new ClamAvEngineService(db), history);
        var reports = new List<ScanProgress>();

        var result = await orchestrator.RunScanAsync(ScanType.Custom, new[] { target }, new ImmediateProgress<ScanProgress>(reports.Add));

        Assert.Empty(result.Errors);
        // clean.txt (OK) and eicar.com (FOUND) each count as scanned.
        Assert.Equal(2, result.FilesScanned);
        Assert.Equal(1, result.ThreatsDetected);
        // One progress report for each per-file line.
        Assert.Equal(2, reports.Count);
        Assert.Equal(1, reports[^1].ThreatsDetected);
        var saved = Assert.Single(await history.GetScanHistoryAsync());
        Assert.Equal(ScanType.Custom, saved.ScanType);
        Assert.Equal(result.ScanId, saved.ScanId);
        var finding = Assert.Single(saved.Findings);
        Assert.Equal(eicar, finding.FilePath);
        Assert.Equal("eicar.com.UNOFFICIAL", finding.ThreatName);
        Assert.Equal("ClamAV", finding.EngineSource);
        // 100 because the threat name starts with neither "Heuristics." nor "PUA.".
        Assert.Equal(100, finding.Confidence);
    }

    [Fact]
    public async Task MissingPathAndEmptyDatabaseEndInErrors()
    {
        using var tmp = new TempFolder();
        var engine = new ClamAvEngineService(tmp.CreateFolder("db"));

        // The missing path is rejected before clamscan runs, so the validator's message is the
        // only error.
        var missing = await engine.ScanPathsAsync(new[] { tmp.Combine("absent") }, ScanType.Custom);
        Assert.Equal(new[] { "Chemin introuvable." }, missing.Errors);
        Assert.Equal(1, missing.ErrorCount);
        Assert.Equal(0, missing.FilesScanned);

        // Without any signature clamscan refuses to scan, and says so on its error output.
        var noSignatures = await engine.ScanPathsAsync(new[] { tmp.FullPath }, ScanType.Custom);
        // The db folder is still empty at this point.
        Assert.NotEmpty(noSignatures.Errors);
        Assert.All(noSignatures.Errors, e => Assert.StartsWith("ERROR", e));
        Assert.Equal(noSignatures.Errors.Count, noSignatures.ErrorCount);
    }

    [Fact]
    public async Task CancellingStopsClamScanAndKeepsWhatWasFound()
    {
        using var tmp = new TempFolder();
        var target = tmp.CreateFolder("target");
        // Enough files that the cancel from the first progress report lands well before clamscan
        // could finish.
        const int fileCount = 3000;
        for (var i = 0; i < fileCount; i++)
            File.WriteAllText(Path.Combine(target, $"file{i}.txt"), $"contenu {i}");
        var db = tmp.CreateFolder("db");
        File.WriteAllText(Path.Combine(db, "test.hdb"), TestData.Md5Signature(Path.Combine(target, "file0.txt")));
        var history = new SqliteHistoryService(tmp.Combine("history.db"));
        var orchestrator = new ScanOrchestratorService(new ClamAvEngineService(db), history);
        using var cts = new CancellationTokenSource();

        // The first report cancels the token, which kills clamscan and ends the reading loop.
        var result = await orchestrator.RunScanAsync(ScanType.Custom, new[] { target }, new ImmediateProgress<ScanProgress>(_ => cts.Cancel()), cts.Token);

        Assert.True(result.WasCancelled);
        // At least the file before the cancel was counted, and fewer than all of them.
        Assert.InRange(result.FilesScanned, 1, fileCount - 1);
        // A cancelled scan is still saved in the history.
        Assert.True(Assert.Single(await history.GetScanHistoryAsync()).WasCancelled);
    }

    [Fact]
    public async Task StatusReadsTheEngineAndTheSignatureFiles()
    {
        using var tmp = new TempFolder();
        var db = tmp.CreateFolder("db");
        var engine = new ClamAvEngineService(db);

        var before = await engine.GetStatusAsync();
        // Needs clamscan on PATH.
        Assert.True(before.IsClamAvAvailable);
        Assert.StartsWith("ClamAV ", before.ClamAvVersion);
        Assert.False(before.HasValidSignatures);
        Assert.Equal(0, before.SignatureCount);
        // A fresh, empty folder has no write time to report.
        Assert.Null(before.LastUpdateSuccess);

        File.WriteAllText(Path.Combine(db, "local.hdb"), "44d88612fea8a8f36de82e1278abb02f:68:Un\n0123456789abcdef0123456789abcdef:10:Deux\n");
        // Padded to 512 bytes, the size of a signed header.
        File.WriteAllText(Path.Combine(db, "main.cvd"), "ClamAV-VDB:01 Dec 2026 10-00 +0000:62:1000:90:x:y:builder:0".PadRight(512));
        File.WriteAllText(Path.Combine(db, "daily.cvd"), "ClamAV-VDB:13 Dec 2026 10-00 +0000:27123:500:90:x:y:builder:0".PadRight(512));
        // The .txt extension is in neither list, so this file is ignored.
        File.WriteAllText(Path.Combine(db, "notes.txt"), "pas une signature");

        var after = await engine.GetStatusAsync();
        Assert.True(after.HasValidSignatures);
        // 2 .hdb lines, plus 1000 from main, plus 500 from daily.
        Assert.Equal(1502, after.SignatureCount);
        // Daily's 27123 is preferred over main's 62.
        Assert.Equal("27123", after.SignatureVersion);
        Assert.NotNull(after.LastUpdateSuccess);
    }

    [Fact]
    public async Task UpdateFetchesSignaturesThroughFreshclam()
    {
        using var tmp = new TempFolder();
        var source = tmp.CreateFolder("source");
        File.WriteAllText(Path.Combine(source, "zenbeza.hdb"), "44d88612fea8a8f36de82e1278abb02f:68:Eicar-Test\n");
        var config = tmp.Combine("freshclam.conf");
        // Every official database is excluded, so only the local custom URL is fetched.
        File.WriteAllLines(config, new[]
        {
            "DatabaseOwner " + Environment.UserName,
            "DatabaseMirror localhost",
            "DatabaseCustomURL file://" + Path.Combine(source, "zenbeza.hdb"),
            "ExcludeDatabase daily",
            "ExcludeDatabase main",
            "ExcludeDatabase bytecode"
        });
        // Starts empty; freshclam is expected to write into it through --datadir.
        var db = tmp.CreateFolder("db");
        var engine = new ClamAvEngineService(db, config);

        var (success, output) = await engine.UpdateSignaturesAsync();

        Assert.True(success, output);
        Assert.Contains("zenbeza.hdb", output);
        Assert.True(File.Exists(Path.Combine(db, "zenbeza.hdb")));
        var status = await engine.GetStatusAsync();
        Assert.True(status.HasValidSignatures);
        // The fetched .hdb holds a single non-blank line.
        Assert.Equal(1, status.SignatureCount);
    }
}
