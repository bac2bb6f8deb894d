/*
 * Runs the analyzer on the bundled demo APK and on a plain text file. Each test uses a one-hash
 * database built so that ClamAV reports exactly one hit.
 */
using ZenbeZa.Core.Services;

namespace ZenbeZa.Core.Tests;

public class ApkAnalyzerTests
{
    [Fact]
    public async Task SignedApkGivesItsManifestSignatureHashAndFinding()
    {
        using var tmp = new TempFolder();
        // Data/demo.apk holds assets/marker.txt with this text.
        var marker = tmp.Combine("marker.txt");
        File.WriteAllText(marker, "ZenbeZa APK test marker\n");
        var db = tmp.CreateFolder("db");
        // The hash is the marker's, so the hit can only come from clamscan hashing
        // assets/marker.txt inside the archive.
        File.WriteAllText(Path.Combine(db, "test.hdb"), TestData.Md5Signature(marker));
        var analyzer = new ApkAnalyzerService(new ClamAvEngineService(db));

        var result = await analyzer.AnalyzeApkAsync(Path.Combine(AppContext.BaseDirectory, "Data", "demo.apk"));

        Assert.Equal("fr.zenbeza.demo", result.PackageName);
        Assert.Equal("1.2.3", result.VersionName);
        Assert.Equal("Signé (schéma v1, META-INF/DEMO.RSA)", result.SignatureInfo);
        Assert.Equal("27d9b320222025da9d50ac2f408b43cd766aa1ee0e7804ab13e53ff954dded24", result.Sha256);
        Assert.Equal("marker.txt.UNOFFICIAL", Assert.Single(result.Findings).ThreatName);
    }

    [Fact]
    public async Task FileThatIsNotAZipIsUnreadableButHashedAndScanned()
    {
        using var tmp = new TempFolder();
        var fake = tmp.Combine("fake.apk");
        // This content is not a ZIP, so the manifest and signature reads fail. The hash and the
        // scan must still happen.
        File.WriteAllText(fake, TestData.Eicar);
        var db = tmp.CreateFolder("db");
        File.WriteAllText(Path.Combine(db, "test.hdb"), TestData.Md5Signature(fake));

        var result = await new ApkAnalyzerService(new ClamAvEngineService(db)).AnalyzeApkAsync(fake);

        Assert.Equal("Illisible (archive APK invalide)", result.PackageName);
        Assert.Equal(result.PackageName, result.VersionName);
        Assert.Equal("Non signé", result.SignatureInfo);
        Assert.Equal(64, result.Sha256.Length);
        Assert.Single(result.Findings);
    }
}
