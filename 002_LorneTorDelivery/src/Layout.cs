namespace LorneTor.Delivery;

using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// The object layout on the backend: chunks/ prefix-sharded, builds/ and channels/
/// and launcher/ flat.
/// </summary>
public static class Layout
{
	// launcher/ keeps version-tagged copies beside the latest exe; live.json names
	// the current launcher.
	public const string LauncherKey = "launcher/live.json";
	public const string LauncherLatestExeKey = "launcher/LorneTorLauncher.exe";

	/// <summary>
	/// For example, version "1.2" maps to launcher/LorneTorLauncher-1.2.exe.
	/// </summary>
	public static string LauncherExeKey(string version) => $"launcher/LorneTorLauncher-{version}.exe";

	/// <summary>Content key for a chunk.</summary>
	public static string ChunkKey(string hash) => $"chunks/{hash[..2]}/{hash}.bin";

	/// <summary>
	/// For example, version "1.2" maps to builds/1.2.json.
	/// </summary>
	public static string ManifestKey(string version) => $"builds/{version}.json";

	public static string ChannelKey(string channel) => $"channels/{channel}.json";

	/// <summary>Detached signature stored beside the object it signs.</summary>
	public static string SignatureKey(string key) => key + ".sig";

	/// <summary>
	/// Web defaults give camelCase names and case-insensitive reads. WhenWritingNull drops a null
	/// Channel from the output.
	/// </summary>
	public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
	{
		WriteIndented = false,
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
	};

	/// <summary>
	/// Lowercase hex. Chunk keys are built from it, and key matching is ordinal, so the case must
	/// stay the same.
	/// </summary>
	public static string Hex(ReadOnlySpan<byte> bytes) => Convert.ToHexStringLower(bytes);

	public static string Sha256(ReadOnlySpan<byte> bytes) => Hex(SHA256.HashData(bytes));

	/// <summary>Compact web-default JSON. Generic parameter
	/// decides the type at write time — pass the static type, never an object, or the
	/// shape silently changes.</summary>
	public static byte[] Serialize<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Json);

	/// <summary>
	/// A literal JSON null also lands here and throws InvalidDataException rather than returning
	/// null.
	/// </summary>
	public static T Deserialize<T>(ReadOnlySpan<byte> json)
		=> JsonSerializer.Deserialize<T>(json, Json) ?? throw new InvalidDataException($"Empty {typeof(T).Name}");

	/// <summary>
	/// Paths that SHIP in a build: any path segment ending in _DoNotShip or
	/// _ButDontShipItWithYourGame keeps it out.
	/// </summary>
	public static bool Ships(string relativePath)
		=> !relativePath.Split('/', '\\')
			.Any(part => part.EndsWith("_DoNotShip", StringComparison.Ordinal)
				|| part.EndsWith("_ButDontShipItWithYourGame", StringComparison.Ordinal));
}
