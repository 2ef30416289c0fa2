namespace LorneTor.Delivery;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZstdSharp;

/// <summary>
/// Download and write progress are tracked as separate totals.
/// </summary>
public readonly record struct UpdateProgress(long Downloaded, long ToDownload, long Written, long ToWrite);
public sealed record UpdateResult(string Version, int FilesChanged, int FilesRemoved, long Downloaded, long Reused);

/// <summary>Brings an install folder up to date with a signed channel, downloading only the chunks not already on disk.</summary>
public sealed class Updater(IObjectSource source, string publicKeyPem, string installFolder)
{
    public const string StateFolder = ".lornetor";
    /// <summary>
    /// 16 chunks of at most Chunker.DefaultMax bytes each gives the 64 MB figure.
    /// </summary>
    public const int Lookahead = 16;                // chunks ahead of the writer, ~64 MB in flight

    public TimeSpan SignatureRetryDelay { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Made absolute once so that the prefix checks in FullPath compare like with like.
    /// </summary>
    private readonly string _root = Path.GetFullPath(installFolder);
    private string State => Path.Combine(_root, StateFolder);
    private string InstalledPath => Path.Combine(State, "installed.json");
    private string Staging => Path.Combine(State, "staging");

    /// <summary>The build currently on disk, or null before the first install or when its record is unreadable.</summary>
    public BuildManifest? Installed
    {
        get
        {
            if (!File.Exists(InstalledPath))
                return null;
            try
            {
                return Layout.Deserialize<BuildManifest>(File.ReadAllBytes(InstalledPath));
            }
            catch (Exception e) when (e is JsonException or InvalidDataException)
            {
                // Only a parse failure counts as no record; I/O errors still propagate.
                return null;
            }
        }
    }

    public Task<ChannelPointer> ReadChannelAsync(string channel = "live", CancellationToken cancel = default) =>
        GetSignedAsync<ChannelPointer>(Layout.ChannelKey(channel), cancel);

    /// <summary>Brings the folder up to date with a channel, rebuilding each file from chunks that are already here where it can and downloading only what is missing.</summary>
    public async Task<UpdateResult> UpdateAsync(string channel = "live", bool repair = false,
        IProgress<UpdateProgress>? progress = null, CancellationToken cancel = default)
    {
        // The pointer and the manifest it points at are both signed, and both checked.
        var pointer = await ReadChannelAsync(channel, cancel);
        var manifest = await GetSignedAsync<BuildManifest>(pointer.Manifest, cancel);
        if (manifest.Version != pointer.Version)
            throw new InvalidDataException($"Channel '{channel}' points to {pointer.Manifest}, which is {manifest.Version}, not {pointer.Version}.");
        // A pointer with no channel name is accepted for any channel.
        if (pointer.Channel != null && pointer.Channel != channel)
            throw new InvalidDataException($"Channel '{channel}' holds the pointer of channel '{pointer.Channel}'.");
        var installed = Installed;
        // Equal versions pass, so the same build can be reinstalled or repaired; an unparsable
        // version string throws.
        if (installed != null && Version.Parse(installed.Version) > Version.Parse(pointer.Version))
            throw new InvalidDataException($"Channel '{channel}' offers {pointer.Version}, older than the installed {installed.Version}.");
        // Called only for its check, so a bad path fails before anything on disk changes.
        foreach (var manifestFile in manifest.Files)
            FullPath(manifestFile.Path);

        // With no record, every file counts as needed unless repair proves its bytes or a staged
        // copy exists.
        var known = installed?.Files.ToDictionary(f => f.Path, StringComparer.Ordinal) ?? [];
        var missing = manifest.Files.Where(Needs).ToList();
        // Disjoint from missing, because Needs never returns true for a file that has a staged
        // copy.
        var borrow = manifest.Files.Where(f => File.Exists(StagedPath(f))).ToList();

        Directory.CreateDirectory(Staging);
        // A previous run may have died while writing a file; its unfinished parts are set aside,
        // so their chunks can still be reused.
        foreach (var orphaned in Directory.EnumerateFiles(Staging, "*.part"))
            File.Move(orphaned, Path.ChangeExtension(orphaned, $"{Guid.NewGuid().ToString("N")[..8]}.old"));

        // The new build is rebuilt from the old one wherever their chunks agree: the files to replace
        // and whatever the staging folder holds are cut into chunks and indexed by hash.
        var local = new Dictionary<string, (string Path, long Offset)>();
        foreach (var file in missing)
            Index(FullPath(file.Path), local);
        foreach (var part in Directory.EnumerateFiles(Staging))
            Index(part, local);

        var chunks = missing.SelectMany(f => f.Chunks).ToList();
        // Lazy, and enumerated once by the Sum below; a chunk repeated across files is counted at
        // each occurrence.
        var toFetch = chunks.Where(c => !local.ContainsKey(c.Hash));
        long download = toFetch.Sum(c => c.Stored);
        long target = missing.Sum(f => f.Size), written = 0;
        long downloaded = 0, reused = 0;
        // Linked so that a failure can stop this run's fetches without cancelling the caller's
        // token.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancel);

        async Task<byte[]> FetchChunk(ChunkRef chunk, CancellationToken token)
        {
            // The disk first: a chunk identical in both builds is taken from the files already here.
            if (local.TryGetValue(chunk.Hash, out var copy))
            {
                var from = ReadLocal(copy.Path, copy.Offset, chunk);
                if (from != null)
                {
                    Interlocked.Add(ref reused, from.Length);
                    return from;
                }
            }

            // A download that dies partway leaves a short or damaged frame; retry it up to three
            // times, without ever using bytes that failed.
            for (int attempt = 1; ; attempt++)
            {
                // A missing object fails at once; only damaged frames are retried.
                var frame = await source.GetAsync(Layout.ChunkKey(chunk.Hash), token)
                    ?? throw new InvalidDataException($"Chunk {chunk.Hash} is missing from the store.");
                byte[]? data = null;
                // Only frames of exactly the stored length are unpacked.
                if (frame.Length == chunk.Stored)
                {
                    try
                    {
                        using var unpack = new Decompressor();
                        // The chunk size caps the output, so an oversized frame throws rather than
                        // growing.
                        data = unpack.Unwrap(frame, chunk.Size).ToArray();
                    }
                    catch (ZstdException) { }
                }
                if (data != null && data.Length == chunk.Size && Layout.Sha256(data) == chunk.Hash)
                {
                    // Counts compressed bytes, the same unit as the download total.
                    Interlocked.Add(ref downloaded, frame.Length);
                    return data;
                }
                if (attempt == 3) throw new InvalidDataException($"Chunk {chunk.Hash} is damaged in the store.");
            }
        }

        // Fetches run ahead of the writes in manifest order, in parallel, at most Lookahead chunks ahead.
        var window = new Queue<Task<byte[]>>();
        // Index into the flattened chunk list, which follows the order of the writes, so each
        // dequeue yields the next chunk of the current file.
        int first = 0;

        try
        {
            foreach (var file in missing)
            {
                var temp = StagedPath(file) + ".part";
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                // Whole chunks are appended in order, so the hash of the stream is the hash of the file.
                await using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write,
                    FileShare.None, 1 << 20, useAsync: true))
                {
                    foreach (var _ in file.Chunks)
                    {
                        while (first < chunks.Count && window.Count < Lookahead)
                            window.Enqueue(FetchChunk(chunks[first++], cts.Token));

                        // A failed fetch surfaces here, in write order, and reaches the catch
                        // below.
                        var data = await window.Dequeue();
                        hash.AppendData(data);
                        await output.WriteAsync(data, cts.Token);
                        // Only this loop touches written, so no interlocked add is needed.
                        written += data.Length;
                        progress?.Report(new UpdateProgress(Interlocked.Read(ref downloaded), download, written, target));
                    }
                }

                if (Layout.Hex(hash.GetHashAndReset()) != file.Sha256)
                    throw new InvalidDataException($"{file.Path} does not match the manifest after rebuilding.");
                // Only a verified file gets its staged name, which Needs treats as finished.
                File.Move(temp, StagedPath(file));
            }
        }
        catch
        {
            cts.Cancel();       // stop the fetches still running
            throw;
        }

        // Staging finished: nothing reads the staged files anymore, and the current ones stay
        // untouched until the whole new build has landed.
        foreach (var file in missing.Concat(borrow))
        {
            var destination = FullPath(file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Move(StagedPath(file), destination, overwrite: true);
        }

        var keep = manifest.Files.Select(f => f.Path).ToHashSet(StringComparer.Ordinal);
        int removed = 0;
        // Only files listed in the old record are deleted; anything else in the folder is kept.
        foreach (var stale in installed?.Files ?? [])
            if (!keep.Contains(stale.Path) && File.Exists(FullPath(stale.Path)))
            {
                File.Delete(FullPath(stale.Path));
                removed++;
            }

        // Written to a temporary file and renamed, after the files are in place, so the record
        // never names a build that is only half moved in.
        File.WriteAllBytes(InstalledPath + ".tmp", Layout.Serialize(manifest));
        File.Move(InstalledPath + ".tmp", InstalledPath, overwrite: true);
        // Also removes the .old parts kept for reuse.
        Directory.Delete(Staging, recursive: true);
        return new UpdateResult(manifest.Version, missing.Count + borrow.Count, removed, downloaded, reused);

        // A file already on disk at its recorded size and hash is left alone; a repair checks the
        // bytes themselves.
        bool Needs(FileEntry file)
        {
            var onDisk = new FileInfo(FullPath(file.Path));
            if (onDisk.Exists && onDisk.Length == file.Size &&
                (repair ? HashFile(onDisk.FullName) == file.Sha256 : known.TryGetValue(file.Path, out var before) && before.Sha256 == file.Sha256))
                return false;
            // A finished staging file is taken as is, without hashing it again.
            return !File.Exists(StagedPath(file));
        }
    }

    // Cuts a file into chunks and maps each chunk hash to the file and offset it was first found at.
    static void Index(string path, Dictionary<string, (string Path, long Offset)> local)
    {
        if (!File.Exists(path)) return;
        long offset = 0;
        using var stream = File.OpenRead(path);
        // These sizes must match the ones the builds were cut with; otherwise no chunk boundaries
        // agree and everything is downloaded.
        new Chunker(Chunker.DefaultMin, Chunker.DefaultAverage, Chunker.DefaultMax).Split(stream, chunk =>
        {
            // The first location of a hash wins.
            local.TryAdd(Layout.Sha256(chunk.Span), (path, offset));
            // Chunks arrive in stream order, so the running sum is each chunk's offset.
            offset += chunk.Length;
        });
    }

    // A chunk from disk counts only if its bytes hash to what the manifest names; a part that was
    // since overwritten mid-run simply comes from the store instead.
    static byte[]? ReadLocal(string path, long offset, ChunkRef chunk)
    {
        try
        {
            // A file shorter than offset plus size makes ReadExactly throw EndOfStreamException,
            // an IOException, so the result is null.
            var data = new byte[chunk.Size];
            using var source = File.OpenRead(path);
            source.Position = offset;
            source.ReadExactly(data);
            return Layout.Sha256(data) == chunk.Hash ? data : null;
        }
        catch (IOException) { return null; }
    }

    private Task<T> GetSignedAsync<T>(string key, CancellationToken cancel) =>
        Signing.ReadSignedAsync<T>(source, key, publicKeyPem, SignatureRetryDelay, cancel);

    private string FullPath(string relative)
    {
        var path = Path.GetFullPath(Path.Combine(_root, relative));
        // Delivery state is not a place the manifest is allowed to write to.
        if (!path.StartsWith(Path.TrimEndingDirectorySeparator(_root) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith(State + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Manifest path '{relative}' is outside the install folder.");
        return path;
    }

    private string StagedPath(FileEntry file) =>
        Path.Combine(Staging, Layout.Sha256(Encoding.UTF8.GetBytes(file.Path + "\n" + file.Sha256))[..32]);

    private static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Layout.Hex(SHA256.HashData(stream));
    }
}
