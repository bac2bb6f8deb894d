/*
 * Computes the SHA-256 of a file as a 64-character lowercase hex string, or an empty string when
 * the path is blank or no file exists there.
 */
using System.Security.Cryptography;

namespace ZenbeZa.Core.Services;

/// <summary>
/// Service de calcul SHA-256.
/// </summary>
public static class Sha256Service
{
    public static async Task<string> ComputeFileHashAsync(string filePath, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            return string.Empty;

        // Sharing Read, Write and Delete lets the hash be read even while another process holds
        // the file open for writing or deletion.
        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 81920, useAsync: true);
        using var sha256 = SHA256.Create();
        var hashBytes = await sha256.ComputeHashAsync(stream, ct).ConfigureAwait(false);
        return Convert.ToHexString(hashBytes).ToLowerInvariant();
    }
}
