// Publishing after a build, as a studio runs it:
//   KEY STORE BUILD VERSION [CHANNEL] [--required]
//   KEY STORE --launcher EXE VERSION
// KEY is made on first use; STORE is the folder the CDN serves.
using LorneTor.Delivery;

var rest = args.Where(a => a != "--required").ToArray();
if (rest.Length < 4 || rest[2] == "--launcher" && rest.Length < 5)
{
	Console.Error.WriteLine("Usage: KEY STORE BUILD VERSION [CHANNEL] [--required]  |  KEY STORE --launcher EXE VERSION");
	return 2;
}

var publisher = new Publisher(new FolderStore(rest[1]), Signing.LoadOrCreatePrivateKey(rest[0]));
try
{
	if (rest[2] == "--launcher")
	{
		Console.WriteLine(await publisher.PublishLauncherAsync(rest[3], rest[4]));
		return 0;
	}
	var result = await publisher.PublishAsync(rest[2], rest[3], rest.ElementAtOrDefault(4) ?? "live",
		args.Contains("--required"));
	Console.WriteLine($"Published {result.Manifest.Version} (minimum {result.Minimum}): {result.Chunks} chunks, " +
		$"{result.NewChunks} new, {result.NewBytes} new bytes, {result.TotalStored} bytes stored");
	return 0;
}
catch (Exception e) when (e is InvalidOperationException or IOException)
{
	Console.Error.WriteLine(e.Message);
	return 1;
}
