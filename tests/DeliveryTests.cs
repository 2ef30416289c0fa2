/*
 * Tests publishing and updating end to end against a FolderStore in a temp folder. Workspace owns
 * the folder, a fresh signing key and helpers that write builds, publish them and read back
 * installed files and stored chunk sizes. DeliveryTests publish one or two builds and check chunk
 * reuse, removed files, version pinning, launcher pointers, refusals that leave the install
 * untouched, and repair. ChunkerTests check that chunk boundaries depend only on the bytes, not on
 * how they were read or where they start.
 */
using System.Security.Cryptography;
using LorneTor.Delivery;

namespace LorneTor.Tests;

/// <summary>A temp folder holding a FolderStore, a signing key and build and install folders.</summary>
public sealed class Workspace : IDisposable
{
	/// <summary>
	/// Initialised before the constructor body runs, so Path already works there.
	/// </summary>
	public readonly string Root = Directory.CreateTempSubdirectory("lornetor-").FullName;
	public readonly FolderStore Store;
	public readonly ECDsa Key;

	public Workspace()
	{
		Store = new FolderStore(Path("store"));
		// The key file is new in each temp root, so every workspace signs with its own key.
		Key = Signing.LoadOrCreatePrivateKey(Path("key.pem"));
	}

	public string Path(string name) => System.IO.Path.Combine(Root, name);

	/// <summary>Writes a build folder; the paths use '/'.</summary>
	public string Build(string name, params (string Path, byte[] Data)[] files)
	{
		foreach (var (rel, data) in files)
		{
			var full = Path(System.IO.Path.Combine(name, rel));
			Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
			File.WriteAllBytes(full, data);
		}
		return Path(name);
	}

	public Task<Publisher.Result> Publish(string build, string version, string channel = "live", bool required = false)
		=> new Publisher(Store, Key).PublishAsync(build, version, channel, required);

	public Updater Updater(string install = "install")
		=> new(Store, Signing.PublicKeyPem(Key), Path(install)) { SignatureRetryDelay = TimeSpan.Zero };

	/// <summary>Every file under a folder by its path, .lornetor left out.</summary>
	public Dictionary<string, byte[]> Files(string folder) => Directory.Exists(Path(folder))
		? Directory.EnumerateFiles(Path(folder), "*", SearchOption.AllDirectories)
			.Select(f => System.IO.Path.GetRelativePath(Path(folder), f).Replace('\\', '/'))
			.Where(f => !f.StartsWith(".lornetor/")).ToDictionary(f => f, f => File.ReadAllBytes(Path(System.IO.Path.Combine(folder, f))))
		: [];

	/// <summary>
	/// Total size of every stored chunk file, compared against what Publish reports as newly
	/// written.
	/// </summary>
	public long ChunkBytes() => Directory.Exists(Path("store/chunks"))
		? Directory.EnumerateFiles(Path("store/chunks"), "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length) : 0;

	/// <summary>
	/// A fixed seed gives the same bytes on every run, so chunk counts and reuse are repeatable.
	/// </summary>
	public static byte[] Random(int size, int seed)
	{
		var data = new byte[size];
		new Random(seed).NextBytes(data);
		return data;
	}

	public static byte[] Text(string text) => System.Text.Encoding.UTF8.GetBytes(text);

	public void Dispose() => Directory.Delete(Root, recursive: true);
}

public class DeliveryTests
{
	[Fact]
	public async Task PublishedBuildInstallsIntoAnEmptyFolder()
	{
		using var w = new Workspace();
		var build = w.Build("b1", ("LorneTor.exe", Workspace.Random(600_000, 1)), ("data/a.txt", Workspace.Text("a")),
			("Tools_DoNotShip/notes.txt", Workspace.Text("secret")));

		var published = await w.Publish(build, "1.0");
		var result = await w.Updater().UpdateAsync();

		// The Tools_DoNotShip file is expected to be left out of the manifest.
		Assert.Equal(["LorneTor.exe", "data/a.txt"], published.Manifest.Files.Select(f => f.Path));
		// The store starts empty, so every byte on disk under chunks was added by this publish.
		Assert.Equal(published.NewBytes, w.ChunkBytes());
		Assert.True(published.NewBytes > 0);
		Assert.Equal("1.0", result.Version);
		Assert.Equal("1.0", w.Updater().Installed?.Version);
		var installed = w.Files("install");
		Assert.Equal(2, installed.Count);
		Assert.Equal(File.ReadAllBytes(w.Path("b1/LorneTor.exe")), installed["LorneTor.exe"]);
		Assert.Equal("a"u8.ToArray(), installed["data/a.txt"]);
	}

	[Fact]
	public async Task SecondBuildReusesChunksOnDiskAndDropsRemovedFiles()
	{
		using var w = new Workspace();
		var big = Workspace.Random(4_000_000, 2);
		await w.Publish(w.Build("b1", ("big.bin", big), ("gone.txt", Workspace.Text("old"))), "1.0");
		await w.Updater().UpdateAsync();
		var before = w.ChunkBytes();

		// Appending 100 bytes keeps the 4,000,000 earlier bytes, so most chunks should already be
		// stored and on disk.
		var grown = big.Concat(Workspace.Random(100, 3)).ToArray();
		var second = await w.Publish(w.Build("b2", ("big.bin", grown)), "2.0");
		var result = await w.Updater().UpdateAsync();

		// Only the chunks new to the second build add to the store.
		Assert.Equal(w.ChunkBytes() - before, second.NewBytes);
		Assert.True(second.NewChunks < second.Chunks);
		Assert.True(result.Reused > 0);
		// gone.txt exists only in the first build, so the update deletes it.
		Assert.Equal(1, result.FilesRemoved);
		Assert.Equal(["big.bin"], w.Files("install").Keys);
		Assert.Equal(grown, w.Files("install")["big.bin"]);
		Assert.Equal("2.0", w.Updater().Installed?.Version);
	}

	[Fact]
	public async Task VersionsArePinnedAndMinimumMovesOnlyWhenRequired()
	{
		using var w = new Workspace();
		var build = w.Build("b", ("a.txt", Workspace.Text("a")));

		Assert.Equal("1.0", (await w.Publish(build, "1.0")).Minimum);
		// Without required the minimum stays at the first published version.
		Assert.Equal("1.0", (await w.Publish(build, "2.0")).Minimum);
		// A version already published cannot be published again.
		await Assert.ThrowsAsync<InvalidOperationException>(() => w.Publish(build, "2.0"));
		// A required build moves the minimum up to its own version.
		Assert.Equal("3.0", (await w.Publish(build, "3.0", required: true)).Minimum);
		var channel = await w.Updater().ReadChannelAsync();
		Assert.Equal(("3.0", "3.0"), (channel.Version, channel.Minimum));
	}

	[Fact]
	public async Task LauncherIsStoredWithItsPointerAndItsVersionIsPinned()
	{
		using var w = new Workspace();
		var exe = w.Build("l", ("LorneTorLauncher.exe", Workspace.Text("v1")));
		var pointer = await new Publisher(w.Store, w.Key).PublishLauncherAsync(Path.Combine(exe, "LorneTorLauncher.exe"), "1.0");

		Assert.Equal(Layout.LauncherExeKey("1.0"), pointer.File);
		Assert.Equal("v1"u8.ToArray(), await w.Store.GetAsync(pointer.File));
		Assert.Equal("v1"u8.ToArray(), await w.Store.GetAsync(Layout.LauncherLatestExeKey));
		var signed = await Signing.ReadSignedAsync<LauncherPointer>(w.Store, Layout.LauncherKey, Signing.PublicKeyPem(w.Key), TimeSpan.Zero);
		Assert.Equal(pointer, signed);

		// Same version with different bytes must be refused rather than overwrite the pinned exe.
		File.WriteAllText(Path.Combine(exe, "LorneTorLauncher.exe"), "other");
		await Assert.ThrowsAsync<InvalidOperationException>(
			() => new Publisher(w.Store, w.Key).PublishLauncherAsync(Path.Combine(exe, "LorneTorLauncher.exe"), "1.0"));
	}

	[Theory]
	[InlineData("tampered channel")]
	[InlineData("tampered manifest")]
	[InlineData("damaged chunk")]
	[InlineData("path outside")]
	[InlineData("older channel")]
	public async Task RefusedBeforeAnythingOnDiskChanges(string fault)
	{
		using var w = new Workspace();
		await w.Publish(w.Build("b1", ("a.txt", Workspace.Text("one")), ("b.txt", Workspace.Text("keep"))), "1.0");
		await w.Updater().UpdateAsync();
		var before = w.Files("install");
		var b2 = w.Build("b2", ("a.txt", Workspace.Text("two")), ("b.txt", Workspace.Text("keep")));
		var second = await w.Publish(b2, "2.0");
		var channel = "live";

		switch (fault)
		{
			case "tampered channel":
				// One extra space changes the bytes, so the stored signature no longer matches.
				File.AppendAllText(w.Path("store/channels/live.json"), " ");
				break;
			case "tampered manifest":
				File.AppendAllText(w.Path("store/builds/2.0.json"), " ");
				break;
			case "damaged chunk":
				var chunk = second.Manifest.Files.Single(f => f.Path == "a.txt").Chunks[0];
				// Zeros of the stored length keep the size right but not the content hash.
				await w.Store.PutAsync(Layout.ChunkKey(chunk.Hash), new byte[chunk.Stored], "", "");
				break;
			case "path outside":
				// Re-signed with the real key, so only the path check can refuse this manifest.
				var evil = second.Manifest with { Files = [second.Manifest.Files[0] with { Path = "../evil.txt" }] };
				var json = Layout.Serialize(evil);
				await w.Store.PutAsync(Layout.SignatureKey(Layout.ManifestKey("2.0")), Signing.Sign(w.Key, json), "", "");
				await w.Store.PutAsync(Layout.ManifestKey("2.0"), json, "", "");
				break;
			case "older channel":
				// Also points the update at the "old" channel, whose 0.9 is below the installed
				// 1.0.
				await w.Publish(b2, "0.9", channel = "old");
				break;
		}

		await Assert.ThrowsAsync<InvalidDataException>(() => w.Updater().UpdateAsync(channel));
		// Every refusal must come before any file is written, so the install equals its state
		// before.
		Assert.Equal(before, w.Files("install"));
		Assert.False(File.Exists(w.Path("evil.txt")));
		Assert.Equal("1.0", w.Updater().Installed?.Version);
	}

	[Fact]
	public async Task RepairRestoresAFileWhoseBytesChanged()
	{
		using var w = new Workspace();
		await w.Publish(w.Build("b1", ("a.txt", Workspace.Text("good")), ("b.txt", Workspace.Text("fine"))), "1.0");
		await w.Updater().UpdateAsync();
		File.WriteAllText(w.Path("install/a.txt"), "evil");

		// A plain update does not look at file bytes when the version matches; only repair finds
		// the change.
		Assert.Equal(0, (await w.Updater().UpdateAsync()).FilesChanged);
		var repaired = await w.Updater().UpdateAsync(repair: true);

		Assert.Equal(1, repaired.FilesChanged);
		Assert.Equal("good", File.ReadAllText(w.Path("install/a.txt")));
	}
}

public class ChunkerTests
{
	/// <summary>Hands out at most a few bytes a read.</summary>
	sealed class Trickle(byte[] data) : MemoryStream(data)
	{
		/// <summary>
		/// Caps each read at 777 bytes so chunks span many reads and the reader must carry bytes
		/// over.
		/// </summary>
		public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 777));
	}

	static readonly Chunker Small = new(1024, 4096, 16384);

	static List<string> Split(Stream input)
	{
		var hashes = new List<string>();
		Small.Split(input, chunk => hashes.Add(Layout.Sha256(chunk.Span)));
		return hashes;
	}

	[Fact]
	public void CutPointsDoNotDependOnHowTheStreamIsRead()
	{
		var data = Workspace.Random(300_000, 4);
		var whole = new List<string>();
		// Reference cuts taken straight from the whole array with Cut, one chunk after another.
		for (int at = 0; at < data.Length;)
		{
			int cut = Small.Cut(data.AsSpan(at));
			whole.Add(Layout.Sha256(data.AsSpan(at, cut)));
			at += cut;
		}

		Assert.True(whole.Count > 10);
		Assert.Equal(whole, Split(new Trickle(data)));
	}

	[Fact]
	public void BytesInsertedAtTheFrontLeaveLaterChunksTheSame()
	{
		var data = Workspace.Random(300_000, 5);
		var before = Split(new MemoryStream(data));
		var after = Split(new MemoryStream(Workspace.Random(100, 6).Concat(data).ToArray()));

		Assert.True(before.Count > 10);
		// After 100 bytes are inserted at the front, all but the first five chunks of the original
		// must reappear unchanged at the end.
		Assert.Equal(before.Skip(5), after.TakeLast(before.Count - 5));
	}
}
