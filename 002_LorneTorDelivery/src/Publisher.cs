namespace LorneTor.Delivery;

using System.Security.Cryptography;
using System.Text.Json;
using ZstdSharp;

/// <summary>
/// The publishing side. Chunks a build and writes version-pinned, immutable content.
/// Pointers are uploaded last, so an interrupted publish leaves the current build intact:
/// orphan chunks are harmless and the next publish reuses them.
/// </summary>
public sealed class Publisher(IObjectStore store, ECDsa signingKey)
{
    public const int CompressionLevel = 9;
    public const int ParallelUploads = 8;

    public sealed record Result(BuildManifest Manifest, string Minimum, int Chunks, int NewChunks, long NewBytes, long TotalStored);

    /// <summary>
    /// 31536000 seconds is 365 days, which suits chunks and version-named files because their
    /// content never changes under a key.
    /// </summary>
    private const string Immutable = "public, max-age=31536000, immutable";
    /// <summary>
    /// Pointers and signatures change in place, so caches must revalidate them on every fetch.
    /// </summary>
    private const string Revalidate = "no-cache";

    public async Task<Result> PublishAsync(string buildFolder, string version, string channel, bool required,
        IProgress<(long Bytes, long Total, long Uploaded)>? progress = null, CancellationToken cancel = default)
    {
        var manifestKey = Layout.ManifestKey(version);
        if (await store.GetAsync(manifestKey, cancel) is not null)
            // Versions are pinned: republishing one cannot be caught by a cached fetch downstream.
            throw new InvalidOperationException($"{version} is already published.");

        // Separators are normalized to '/' and paths sorted ordinally, so the manifest order is
        // the same on every machine and culture.
        var files = Directory.EnumerateFiles(buildFolder, "*", SearchOption.AllDirectories)
            .Select(f => (Full: f, Rel: Path.GetRelativePath(buildFolder, f).Replace('\\', '/')))
            .Where(f => Layout.Ships(f.Rel)).OrderBy(f => f.Rel, StringComparer.Ordinal)
            .ToList();
        // Progress is measured in bytes read off disk.
        var total = files.Sum(f => new FileInfo(f.Full).Length);
        long read = 0, uploaded = 0, stored = 0;

        // Every stored chunk key is listed once up front, so deduplication costs no request per
        // chunk.
        var have = await store.ListAsync("chunks/", cancel);
        var uploading = new List<Task>();
        var gate = new SemaphoreSlim(ParallelUploads);
        var chunker = new Chunker(Chunker.DefaultMin, Chunker.DefaultAverage, Chunker.DefaultMax);
        using var compressor = new Compressor(CompressionLevel);
        var entries = new List<FileEntry>();
        var chunkCount = 0;
        var newChunks = 0;

        // Chunking is synchronous; uploads are not. Each new chunk takes a gate slot before its
        // upload starts, so at most ParallelUploads chunks are in flight however large the build.
        void Send(string key, byte[] data)
        {
            // This blocks the chunking loop until a slot frees, which is what bounds memory held
            // by packed chunks waiting to upload.
            gate.Wait(cancel);
            newChunks++;
            uploading.Add(Task.Run(async () =>
            {
                try
                {
                    await store.PutAsync(key, data, "application/octet-stream", Immutable, cancel);
                    // Counted whether or not anyone watches; the report gives compressed bytes
                    // uploaded, while the first value counts raw bytes read.
                    var sent = Interlocked.Add(ref uploaded, data.LongLength);
                    progress?.Report((read, total, sent));
                }
                finally { gate.Release(); }
            }, cancel));
        }

        foreach (var (full, rel) in files)
        {
            var chunks = new List<ChunkRef>();
            using var fileHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var stream = File.OpenRead(full))
                chunker.Split(stream, chunk =>
                {
                    fileHash.AppendData(chunk.Span);
                    // Chunks are named by their content hash, so a key never holds two different payloads.
                    var hash = Layout.Sha256(chunk.Span);
                    var packed = compressor.Wrap(chunk.Span).ToArray();
                    chunks.Add(new ChunkRef(hash, chunk.Length, packed.Length));
                    // Stored counts the packed size of every chunk reference, reused or new, so it
                    // sums the build's compressed size rather than the upload size.
                    stored += packed.Length;
                    chunkCount++;
                    read += chunk.Length;
                    // Add returns false for a key already known, so a chunk repeated within this
                    // build, or stored earlier, is sent at most once.
                    if (have.Add(Layout.ChunkKey(hash))) Send(Layout.ChunkKey(hash), packed);
                });
            entries.Add(new FileEntry(rel, new FileInfo(full).Length, Layout.Hex(fileHash.GetHashAndReset()), chunks));
            progress?.Report((read, total, Interlocked.Read(ref uploaded)));
        }

        // Every chunk is durable before anything points at it.
        await Task.WhenAll(uploading);

        var manifest = new BuildManifest(BuildManifest.CurrentFormat, version, DateTime.UtcNow, entries);
        await PutSigned(manifestKey, Layout.Serialize(manifest), cancel);

        // Carry the channel's current minimum forward: publishing a build does not force testers
        // to update, and forcing an update is a deliberate act, never a side effect.
        var previous = await ReadChannel(channel, cancel);
        // The first publish to a channel has no previous minimum, so the new version becomes it.
        var minimum = required || previous is null ? version : previous.Minimum;
        await PutSigned(Layout.ChannelKey(channel),
            Layout.Serialize(new ChannelPointer(version, minimum, manifestKey, DateTime.UtcNow, channel)), cancel);

        return new Result(manifest, minimum, chunkCount, newChunks, Interlocked.Read(ref uploaded), stored);
    }

    /// <summary>The launcher payload and its pointer.</summary>
    public async Task<LauncherPointer> PublishLauncherAsync(string exePath, string version, CancellationToken cancel = default)
    {
        var bytes = await File.ReadAllBytesAsync(exePath, cancel);
        var pointer = await store.GetAsync(Layout.LauncherKey, cancel) is { } raw
            ? Layout.Deserialize<LauncherPointer>(raw) : null;

        // With no pointer yet, the version comparison fails, so the first launcher publish takes
        // this branch.
        if (pointer?.Version != version)
        {
            // Only a new version writes a new pointer: republishing the same version leaves it as is.
            pointer = new LauncherPointer(version, Layout.LauncherExeKey(version), bytes.Length, Layout.Sha256(bytes), DateTime.UtcNow);
            // The exe is stored before its signed pointer, so the pointer never names an absent
            // file.
            await store.PutAsync(pointer.File, bytes, "application/octet-stream", Immutable, cancel);
            await PutSigned(Layout.LauncherKey, Layout.Serialize(pointer), cancel);
        }
        else if (pointer.Sha256 != Layout.Sha256(bytes))
            // Rebuilding in place would serve different bytes under the version each old copy trusts.
            throw new InvalidOperationException($"Launcher {version} is already published with different bytes: bump <Version>.");

        // The fixed URL always serves the latest exe; a short max-age limits how long caches keep an old one.
        await store.PutAsync(Layout.LauncherLatestExeKey, bytes, "application/octet-stream", "public, max-age=300", cancel);
        return pointer;
    }

    /// <summary>
    /// A channel never published before yields null.
    /// </summary>
    private async Task<ChannelPointer?> ReadChannel(string channel, CancellationToken cancel) =>
        await store.GetAsync(Layout.ChannelKey(channel), cancel) is { } raw ? Layout.Deserialize<ChannelPointer>(raw) : null;

    private async Task PutSigned(string key, byte[] json, CancellationToken cancel)
    {
        // Signature first: a client that sees the pointer must already be able to verify it.
        await store.PutAsync(Layout.SignatureKey(key), Signing.Sign(signingKey, json), "application/octet-stream", Revalidate, cancel);
        await store.PutAsync(key, json, "application/json", Revalidate, cancel);
    }
}
