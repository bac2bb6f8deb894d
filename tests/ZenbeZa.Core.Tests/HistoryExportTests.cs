/*
 * Exports one scan with one finding as JSON, CSV and text through the static SqliteHistoryService
 * methods, then checks fixed pieces of each file.
 */
using ZenbeZa.Core.Models;
using ZenbeZa.Core.Services;

namespace ZenbeZa.Core.Tests;

public class HistoryExportTests
{
    [Fact]
    public async Task ExportsWriteJsonCsvAndText()
    {
        using var tmp = new TempFolder();
        var start = new DateTime(2026, 12, 13, 10, 0, 0, DateTimeKind.Utc);
        var history = new[]
        {
            new ScanResult
            {
                ScanId = "scan-1", ScanType = ScanType.Usb, StartTime = start, EndTime = start.AddSeconds(12.5),
                FilesScanned = 40, ThreatsDetected = 1, SignatureVersion = "27123",
                Findings = { new ThreatFinding { FilePath = "/media/usb/a.exe", ThreatName = "Eicar-Test", EngineSource = "ClamAV", Confidence = 100 } }
            }
        };

        await SqliteHistoryService.ExportHistoryJsonAsync(history, tmp.Combine("h.json"));
        await SqliteHistoryService.ExportHistoryCsvAsync(history, tmp.Combine("h.csv"));
        await SqliteHistoryService.ExportHistoryTxtAsync(history, tmp.Combine("h.txt"));

        var json = File.ReadAllText(tmp.Combine("h.json"));
        Assert.Contains("\"ThreatName\": \"Eicar-Test\"", json);
        var csv = File.ReadAllLines(tmp.Combine("h.csv"));
        // A header line plus one row per scan.
        Assert.Equal(2, csv.Length);
        // The start time appears in round-trip form with seven fractional digits and a Z suffix.
        Assert.StartsWith("scan-1,Usb,2026-12-13T10:00:00.0000000Z,", csv[1]);
        // Files scanned and threats detected, then 0, 0 and False, then the quoted signature
        // version.
        Assert.EndsWith(",40,1,0,0,False,\"27123\"", csv[1]);
        var txt = File.ReadAllText(tmp.Combine("h.txt"));
        // EndTime is 12.5 seconds after StartTime; the replace accepts a comma decimal separator
        // from the current culture.
        Assert.Contains("Durée: 12.5s", txt.Replace(',', '.'));
        Assert.Contains("  - [100] Eicar-Test (ClamAV) -> /media/usb/a.exe", txt);
    }
}
