namespace LorneTor.Delivery;

using System.Security.Cryptography;

/// <summary>
/// ECDSA P-256 over every manifest and pointer. Chunks are not signed: each is named by its own
/// hash, and the signed manifest pins them.
/// </summary>
public static class Signing
{
    public static ECDsa LoadOrCreatePrivateKey(string path)
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // An existing key is reused. A new key is made only when the file is absent, and clients
        // holding the old public key would then reject everything it signs.
        if (File.Exists(path))
        {
            key.ImportFromPem(File.ReadAllText(path));
            return key;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, key.ExportPkcs8PrivateKeyPem());
        return key;
    }

    public static string PublicKeyPem(ECDsa key) => key.ExportSubjectPublicKeyInfoPem();

    public static byte[] Sign(ECDsa key, ReadOnlySpan<byte> data) => key.SignData(data, HashAlgorithmName.SHA256);

    public static bool Verify(string publicKeyPem, ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature)
    {
        // No curve is given here; importing the PEM sets it.
        using var key = ECDsa.Create();
        key.ImportFromPem(publicKeyPem);
        return key.VerifyData(data, signature, HashAlgorithmName.SHA256);
    }

    /// <summary>
    /// Read a signed document whole, or not at all. Publisher uploads the signature before the
    /// document and each is atomic, so the only observable divergence is a cached source answering
    /// one of the two, in which case a re-read converges.
    /// </summary>
    public static async Task<T> ReadSignedAsync<T>(IObjectSource source, string key, string publicKeyPem, TimeSpan retryDelay, CancellationToken cancel = default)
    {
        for (var attempt = 1; ; attempt++)
        {
            // A missing document fails at once without a retry; only a missing or invalid
            // signature is retried.
            var data = await source.GetAsync(key, cancel)
                ?? throw new InvalidDataException($"{key} is not published.");
            if (await source.GetAsync(Layout.SignatureKey(key), cancel) is { } signature
                && Verify(publicKeyPem, data, signature))
                return Layout.Deserialize<T>(data);
            // At most two reads are made, with one delay between them.
            if (attempt == 2) throw new InvalidDataException($"{key} does not carry a valid signature.");
            await Task.Delay(retryDelay, cancel);
        }
    }
}
