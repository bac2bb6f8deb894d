using System.IO.Compression;
using System.Text;
using ZenbeZa.Core.Models;

namespace ZenbeZa.Core.Services;

/// <summary>
/// Analyses an Android package without installing it: its manifest, its signature, its hash and a
/// ClamAV scan, which looks inside the archive.
/// </summary>
public sealed class ApkAnalyzerService
{
    private const string Unreadable = "Illisible (archive APK invalide)";
    private const string NoManifest = "Illisible (AndroidManifest.xml absent)";

    // Android binary XML chunk types.
    private const ushort StringPoolType = 0x0001;
    private const ushort StartElementType = 0x0102;
    private const uint NoString = 0xFFFFFFFF;
    private const byte StringValueType = 0x03;

    // v1 (JAR) signature block files, by the key's algorithm.
    private static readonly string[] SignatureFileExtensions = { ".RSA", ".DSA", ".EC" };
    private static readonly byte[] SigningBlockMagic = Encoding.ASCII.GetBytes("APK Sig Block 42");

    private readonly ClamAvEngineService _clamAv;

    public ApkAnalyzerService(ClamAvEngineService clamAv)
    {
        _clamAv = clamAv;
    }

    public async Task<ApkAnalysisResult> AnalyzeApkAsync(string apkPath)
    {
        var result = new ApkAnalysisResult
        {
            Sha256 = await Sha256Service.ComputeFileHashAsync(apkPath).ConfigureAwait(false),
            SignatureInfo = "Non signé"
        };

        try
        {
            using (var zip = ZipFile.OpenRead(apkPath))
            {
                var manifest = zip.GetEntry("AndroidManifest.xml");
                if (manifest is null)
                {
                    result.PackageName = result.VersionName = NoManifest;
                }
                else
                {
                    using var stream = manifest.Open();
                    using var buffer = new MemoryStream();
                    stream.CopyTo(buffer);
                    var attributes = ReadManifestAttributes(buffer.ToArray());
                    result.PackageName = attributes.GetValueOrDefault("package", "Inconnu");
                    result.VersionName = attributes.GetValueOrDefault("versionName", "Inconnue");
                }

                var v1 = zip.Entries.FirstOrDefault(e =>
                    e.FullName.StartsWith("META-INF/", StringComparison.OrdinalIgnoreCase) &&
                    SignatureFileExtensions.Contains(Path.GetExtension(e.FullName), StringComparer.OrdinalIgnoreCase));
                if (v1 is not null)
                    result.SignatureInfo = $"Signé (schéma v1, {v1.FullName})";
            }

            if (result.SignatureInfo == "Non signé" && HasSigningBlock(apkPath))
                result.SignatureInfo = "Signé (schéma v2 ou supérieur, bloc de signature APK)";
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or ArgumentException or IndexOutOfRangeException)
        {
            // Not a ZIP, or a manifest that is not Android binary XML.
            result.PackageName = result.VersionName = Unreadable;
        }

        var scan = await _clamAv.ScanPathsAsync(new[] { apkPath }, ScanType.Custom).ConfigureAwait(false);
        result.Findings = scan.Findings;
        return result;
    }

    /// <summary>
    /// Decodes the string pool of Android's binary XML, then returns the attributes of the first
    /// "manifest" element by name, without namespace.
    /// </summary>
    private static Dictionary<string, string> ReadManifestAttributes(byte[] xml)
    {
        var strings = Array.Empty<string>();
        // The file header is 8 bytes; chunks follow, each with its type, header size and size.
        int offset = BitConverter.ToUInt16(xml, 2);
        while (offset + 8 <= xml.Length)
        {
            var type = BitConverter.ToUInt16(xml, offset);
            var headerSize = BitConverter.ToUInt16(xml, offset + 2);
            var size = (int)BitConverter.ToUInt32(xml, offset + 4);
            if (size <= 0) break;

            if (type == StringPoolType)
            {
                strings = ReadStringPool(xml, offset);
            }
            else if (type == StartElementType && Lookup(strings, BitConverter.ToUInt32(xml, offset + 20)) == "manifest")
            {
                var attributes = new Dictionary<string, string>();
                var attributeStart = offset + headerSize + BitConverter.ToUInt16(xml, offset + 24);
                var attributeSize = BitConverter.ToUInt16(xml, offset + 26);
                var attributeCount = BitConverter.ToUInt16(xml, offset + 28);
                for (var i = 0; i < attributeCount; i++)
                {
                    var at = attributeStart + i * attributeSize;
                    var name = Lookup(strings, BitConverter.ToUInt32(xml, at + 4));
                    var raw = BitConverter.ToUInt32(xml, at + 8);
                    var dataType = xml[at + 15];
                    var data = BitConverter.ToUInt32(xml, at + 16);
                    attributes[name] = raw != NoString ? Lookup(strings, raw)
                        : dataType == StringValueType ? Lookup(strings, data)
                        : ((int)data).ToString();
                }
                return attributes;
            }
            offset += size;
        }
        return new Dictionary<string, string>();
    }

    private static string[] ReadStringPool(byte[] xml, int chunk)
    {
        var count = (int)BitConverter.ToUInt32(xml, chunk + 8);
        var isUtf8 = (BitConverter.ToUInt32(xml, chunk + 16) & 0x100) != 0;
        var stringsStart = chunk + (int)BitConverter.ToUInt32(xml, chunk + 20);
        var offsetsStart = chunk + BitConverter.ToUInt16(xml, chunk + 2);
        var strings = new string[count];
        for (var i = 0; i < count; i++)
        {
            var at = stringsStart + (int)BitConverter.ToUInt32(xml, offsetsStart + i * 4);
            if (isUtf8)
            {
                // The UTF-16 length, then the byte length, each on one or two bytes.
                at += xml[at] >= 0x80 ? 2 : 1;
                var length = xml[at] >= 0x80 ? ((xml[at] & 0x7F) << 8) | xml[at + 1] : xml[at];
                at += xml[at] >= 0x80 ? 2 : 1;
                strings[i] = Encoding.UTF8.GetString(xml, at, length);
            }
            else
            {
                // The length in UTF-16 units, on one or two 16-bit words.
                int length = BitConverter.ToUInt16(xml, at);
                if ((length & 0x8000) != 0)
                {
                    length = ((length & 0x7FFF) << 16) | BitConverter.ToUInt16(xml, at + 2);
                    at += 2;
                }
                strings[i] = Encoding.Unicode.GetString(xml, at + 2, length * 2);
            }
        }
        return strings;
    }

    private static string Lookup(string[] strings, uint index) => index < strings.Length ? strings[index] : string.Empty;

    /// <summary>
    /// The v2+ signing block ends with its magic just before the ZIP central directory, whose
    /// offset the end-of-central-directory record gives.
    /// </summary>
    private static bool HasSigningBlock(string apkPath)
    {
        using var stream = File.OpenRead(apkPath);
        // The end record is 22 bytes plus a comment of at most 65535 bytes.
        var tailLength = (int)Math.Min(stream.Length, 22 + 65535);
        var tail = new byte[tailLength];
        stream.Seek(-tailLength, SeekOrigin.End);
        stream.ReadExactly(tail);
        for (var i = tailLength - 22; i >= 0; i--)
        {
            if (BitConverter.ToUInt32(tail, i) != 0x06054B50) continue;
            var centralDirectory = BitConverter.ToUInt32(tail, i + 16);
            if (centralDirectory < SigningBlockMagic.Length) return false;
            var magic = new byte[SigningBlockMagic.Length];
            stream.Seek(centralDirectory - SigningBlockMagic.Length, SeekOrigin.Begin);
            stream.ReadExactly(magic);
            return magic.AsSpan().SequenceEqual(SigningBlockMagic);
        }
        return false;
    }
}
