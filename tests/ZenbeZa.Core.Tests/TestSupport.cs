using System.Diagnostics;

namespace ZenbeZa.Core.Tests;

/// <summary>A folder of its own for each test, removed afterwards.</summary>
internal sealed class TempFolder : IDisposable
{
    public string FullPath { get; } = Directory.CreateTempSubdirectory("zenbeza-").FullName;

    public string Combine(params string[] parts) => Path.Combine([FullPath, .. parts]);

    public string CreateFolder(string name) => Directory.CreateDirectory(Combine(name)).FullName;

    public void Dispose()
    {
        try { Directory.Delete(FullPath, recursive: true); } catch (IOException) { }
    }
}

/// <summary>Reports on the caller's thread, unlike Progress&lt;T&gt;, so a test sees every report.</summary>
internal sealed class ImmediateProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}

internal static class TestData
{
    public const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

    /// <summary>An .hdb line for the file, made by ClamAV's sigtool.</summary>
    public static string Md5Signature(string file)
    {
        using var process = Process.Start(new ProcessStartInfo("sigtool", $"--md5 \"{file}\"") { RedirectStandardOutput = true })!;
        var line = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return line;
    }

    public static string RepositoryRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "ZenbeZa.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }
}
