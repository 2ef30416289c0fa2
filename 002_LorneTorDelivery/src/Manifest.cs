// Delivery — manifests and channel pointers. The JSON is the contract between the
// publisher writing and the clients reading; the field names and the
// null-omitting shape stay as-is.

namespace LorneTor.Delivery;

/// <summary>One continuous stretch of file content.</summary>
public sealed record ChunkRef(string Hash, int Size, int Stored);

/// <summary>
/// What a file is made of. Size and chunks are the per-file identity; Sha256 is the
/// whole-file hash, checked after reassembly.
/// </summary>
public sealed record FileEntry(string Path, long Size, string Sha256, List<ChunkRef> Chunks);

/// <summary>
/// Format identifies the JSON shape, and CurrentFormat is the value written now.
/// </summary>
public sealed record BuildManifest(int Format, string Version, DateTime Created, List<FileEntry> Files)
{
	public const int CurrentFormat = 1;
	/// <summary>
	/// An empty Files list sums to 0.
	/// </summary>
	public long TotalSize => Files.Sum(f => f.Size);
}

/// <summary>
/// The per-channel pointer. Version is where that channel sits now; Minimum is the
/// oldest build it may resume from.
/// </summary>
public sealed record ChannelPointer(string Version, string Minimum, string Manifest, DateTime Published, string? Channel = null);

/// <summary>
/// The launcher counterpart of ChannelPointer: one exe with its size and whole-file hash.
/// </summary>
public sealed record LauncherPointer(string Version, string File, long Size, string Sha256, DateTime Published);
