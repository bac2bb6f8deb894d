/*
 * Checks the path validator's refusal reasons and SHA-256 hashing of a known input and of a
 * missing file.
 */
using ZenbeZa.Core.Services;

namespace ZenbeZa.Core.Tests;

public class PathAndHashTests
{
    [Fact]
    public void ValidatorRefusesEmptyMissingAndLinkedPaths()
    {
        using var tmp = new TempFolder();
        var real = tmp.Combine("real.txt");
        File.WriteAllText(real, "x");
        var link = tmp.Combine("link.txt");
        // The link points at an existing file, so its refusal comes from being a link, not from a
        // missing target.
        File.CreateSymbolicLink(link, real);

        Assert.True(PathSecurityValidator.IsSafeToInspect(real, out _));
        // A path of only whitespace is refused as empty.
        Assert.False(PathSecurityValidator.IsSafeToInspect(" ", out var reason));
        Assert.Equal("Chemin vide.", reason);
        Assert.False(PathSecurityValidator.IsSafeToInspect(tmp.Combine("absent"), out reason));
        Assert.Equal("Chemin introuvable.", reason);
        Assert.False(PathSecurityValidator.IsSafeToInspect(link, out reason));
        Assert.Equal("Lien symbolique ou jonction ignoré par sécurité.", reason);
        // An empty path is treated as protected.
        Assert.True(PathSecurityValidator.IsProtectedSystemFile(""));
    }

    [Fact]
    public async Task Sha256OfAKnownValueAndOfAMissingFile()
    {
        using var tmp = new TempFolder();
        File.WriteAllText(tmp.Combine("abc.txt"), "abc");

        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", await Sha256Service.ComputeFileHashAsync(tmp.Combine("abc.txt")));
        // A missing file yields an empty string rather than an exception.
        Assert.Equal(string.Empty, await Sha256Service.ComputeFileHashAsync(tmp.Combine("absent")));
    }
}
