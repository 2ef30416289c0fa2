namespace LorneTor.Delivery;

using System.Security.Cryptography;
using System.Text.Json;
using ZstdSharp;

/// <summary>
/// Download and write progress are tracked as separate totals.
/// </summary>
public readonly record struct UpdateProgress(long Downloaded, long ToDownload, long Written, long ToWrite);
public sealed record UpdateResult(string Version, int FilesChanged, int FilesRemoved, long Downloaded, long Reused);
