/*
 * Content checks for release files. The quick fingerprint reads only the first and last MiB of a
 * large file: SHA-256 over "path\nsize\n", then the whole file when it is at most 2 MiB, else its
 * first MiB followed by its last MiB. The same bytes can be hashed with head, tail and sha256sum
 * on a headset.
 */
using System.Security.Cryptography;
using System.Text;

namespace Selriza.Provisioner.Core.Manifest;

public static class QuickFingerprint
{
    public const int SampleBytes = 1024 * 1024;

    public static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken = default)
    {
        await using var input = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(input, cancellationToken)).ToLowerInvariant();
    }

    public static async Task<string> ComputeAsync(
        string path,
        string verificationPath,
        CancellationToken cancellationToken = default)
    {
        await using var input = File.OpenRead(path);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(Encoding.UTF8.GetBytes($"{verificationPath}\n{input.Length}\n"));
        if (input.Length <= 2L * SampleBytes)
        {
            await AppendAsync(hash, input, input.Length, cancellationToken);
        }
        else
        {
            await AppendAsync(hash, input, SampleBytes, cancellationToken);
            input.Seek(-SampleBytes, SeekOrigin.End);
            await AppendAsync(hash, input, SampleBytes, cancellationToken);
        }

        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    private static async Task AppendAsync(
        IncrementalHash hash,
        Stream input,
        long count,
        CancellationToken cancellationToken)
    {
        var buffer = new byte[(int)count];
        await input.ReadExactlyAsync(buffer, cancellationToken);
        hash.AppendData(buffer);
    }
}
