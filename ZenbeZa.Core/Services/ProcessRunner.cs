/*
 * Builds windowless start info with both output streams redirected and each argument added
 * separately, and runs a program to completion, returning its exit code, stdout and stderr.
 * ClamAvEngineService uses CreateStartInfo to stream clamscan and RunAsync for short commands.
 */
using System.Diagnostics;
using System.Text;

namespace ZenbeZa.Core.Services;

/// <summary>
/// Starts an outside program by name, so PATH finds it, with its output read back. Throws
/// Win32Exception when the program can't start.
/// </summary>
internal static class ProcessRunner
{
    public static ProcessStartInfo CreateStartInfo(string fileName, IEnumerable<string> arguments)
    {
        var startInfo = new ProcessStartInfo(fileName)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        // ArgumentList quotes each entry as needed, so a path with spaces stays a single argument.
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        return startInfo;
    }

    public static async Task<(int ExitCode, string Output, string Error)> RunAsync(string fileName, IEnumerable<string> arguments)
    {
        using var process = Process.Start(CreateStartInfo(fileName, arguments))!;
        // Both reads start before the wait, so neither pipe can fill and stall the program.
        var outputTask = process.StandardOutput.ReadToEndAsync();
        var errorTask = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync().ConfigureAwait(false);
        return (process.ExitCode, await outputTask.ConfigureAwait(false), await errorTask.ConfigureAwait(false));
    }

    /// <summary>
    /// TrimEntries removes the '\r' of CRLF output, and blank lines are dropped.
    /// </summary>
    public static string[] Lines(string text) =>
        text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
