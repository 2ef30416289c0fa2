namespace LorneTor.Delivery;

/// <summary>
/// Anything that can hold delivery objects under their keys.
/// </summary>
public interface IObjectSource
{
    /// <summary>The object's bytes, or null when it never existed. Truncation is the caller's concern.</summary>
    Task<byte[]?> GetAsync(string key, CancellationToken cancel = default);
}

/// <summary>
/// Writing and listing live here, so code that only reads, like Updater, can take an IObjectSource.
/// </summary>
public interface IObjectStore : IObjectSource
{
    Task PutAsync(string key, ReadOnlyMemory<byte> data, string contentType, string cacheControl,
        CancellationToken cancel = default);

    Task<HashSet<string>> ListAsync(string prefix, CancellationToken cancel = default);
}
