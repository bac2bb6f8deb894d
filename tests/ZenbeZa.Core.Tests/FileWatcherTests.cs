/*
 * Writes a file into a subfolder of the watched root and expects FileReadyForScan to report that
 * full path within fifteen seconds.
 */
using ZenbeZa.Core.Services;

namespace ZenbeZa.Core.Tests;

public class FileWatcherTests
{
    [Fact]
    public async Task ReportsANewFileOnceItIsWritten()
    {
        using var tmp = new TempFolder();
        var sub = tmp.CreateFolder("sub");
        using var watcher = new FileWatcherService();
        var reported = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult ignores any further events for the file instead of throwing.
        watcher.FileReadyForScan += path => reported.TrySetResult(path);

        watcher.StartWatching(tmp.FullPath);
        var file = Path.Combine(sub, "telechargement.zip");
        File.WriteAllText(file, "données");

        Assert.Equal(file, await reported.Task.WaitAsync(TimeSpan.FromSeconds(15)));
        Assert.True(watcher.IsWatching);
    }
}
