namespace LorneTor.Delivery;

using System.Net;
using System.Net.Http;

/// <summary>
/// Objects kept in a local folder, one file per key.
/// </summary>
public sealed class FolderStore : IObjectStore
{
	private string _root;

	public FolderStore(string root) => _root = root;

	/// <summary>
	/// Keys use '/', which is mapped to the platform separator under the root.
	/// </summary>
	private string PathOf(string key)
		=> Path.Combine(_root, key.Replace('/', Path.DirectorySeparatorChar));

	/// <summary>
	/// Walks every file under the root and filters afterwards, so the cost grows with everything
	/// stored, not just the prefix. A missing root gives an empty set.
	/// </summary>
	public Task<HashSet<string>> ListAsync(string prefix, CancellationToken cancel = default)
	{
		var keys = new HashSet<string>();
		if (Directory.Exists(_root))
		{
			foreach (var file in Directory.EnumerateFiles(_root, "*", SearchOption.AllDirectories))
			{
				// Separators are turned back into '/' so the keys compare equal to Layout's keys
				// on every platform.
				var key = Path.GetRelativePath(_root, file).Replace(Path.DirectorySeparatorChar, '/');
				if (key.StartsWith(prefix, StringComparison.Ordinal))
					keys.Add(key);
			}
		}
		return Task.FromResult(keys);
	}

	/// <summary>Null if the key is absent — a reader's 404.</summary>
	public async Task<byte[]?> GetAsync(string key, CancellationToken cancel = default)
		=> File.Exists(PathOf(key)) ? await File.ReadAllBytesAsync(PathOf(key), cancel) : null;

	/// <summary>
	/// contentType/cacheControl ride along; a folder store just takes the bytes.
	/// </summary>
	public async Task PutAsync(string key, ReadOnlyMemory<byte> data, string contentType, string cacheControl, CancellationToken cancel = default)
	{
		// Creates the shard folder, such as chunks/ab/, on first use.
		Directory.CreateDirectory(Path.GetDirectoryName(PathOf(key))!);
		// Overwrites any existing object under the same key.
		await File.WriteAllBytesAsync(PathOf(key), data.ToArray(), cancel);
	}
}

/// <summary>Reads objects over HTTP; a 404 reads as absent.</summary>
public sealed class HttpSource : IObjectSource
{
	private HttpClient _http;

	public HttpSource(HttpClient http) => _http = http;

	public async Task<byte[]?> GetAsync(string key, CancellationToken cancel = default)
	{
		// Headers-only completion lets the status be checked before the body is read.
		using var response = await _http.GetAsync(key, HttpCompletionOption.ResponseHeadersRead, cancel);
		if (response.StatusCode == HttpStatusCode.NotFound)
			return null;
		// Any failure other than 404 throws, so null means only absent.
		response.EnsureSuccessStatusCode();
		// A relative key resolves against the client's BaseAddress.
		return await response.Content.ReadAsByteArrayAsync(cancel);
	}
}
