/*
 * Computes and checks lowercase hex SHA-256 digests of files on disk, for downloaded packages and
 * for every extracted file.
 */
using System.Security.Cryptography;

namespace Zalvovik.Release.Core;

public static class HashService
{
    public static string ComputeSha256(string path)
    {
        using var stream = File.OpenRead(path);
        var hash = SHA256.HashData(stream);
        // The output is lowercase so it has one stable form, for example 64 hex characters such as
        // "ab12…".
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public static void EnsureSha256(string path, string expectedSha256)
    {
        var actual = ComputeSha256(path);
        // The comparison ignores case, so expected hashes written in uppercase hex still match; a
        // mismatch throws.
        if (!actual.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"SHA256 не совпал для {path}. Ожидалось {expectedSha256}, получено {actual}.");
    }
}
