using System.Net;
using System.Net.Sockets;
using LorneTor.Delivery;
using LorneTor.Launcher;

namespace LorneTor.Tests;

/// <summary>
/// The CDN as the launcher sees it: an HttpListener on 127.0.0.1 serving a FolderStore's folder,
/// LORNETOR_CDN and the config folder pointed into a temp folder before the launcher's types are
/// first touched.
/// </summary>
public sealed class LocalCdn : IDisposable
{
	public readonly Workspace Space = new();
	readonly HttpListener _listener = new();

	public LocalCdn()
	{
		// Port 0 lets the OS choose a free port; the probe stops at once so the HttpListener can
		// bind it.
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
		probe.Stop();
		Environment.SetEnvironmentVariable("LORNETOR_CDN", url);
		// The config folder must exist, or the platform reports no folder at all.
		Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Space.Path("config")).FullName);
		_listener.Prefixes.Add(url);
		_listener.Start();
		// The loop runs in the background until the listener is closed.
		_ = Serve();
	}

	async Task Serve()
	{
		while (_listener.IsListening)
		{
			var context = await _listener.GetContextAsync();
			var data = await Space.Store.GetAsync(context.Request.Url!.AbsolutePath.TrimStart('/'));
			// A missing entry answers 404.
			context.Response.StatusCode = data is null ? 404 : 200;
			if (data is not null) await context.Response.OutputStream.WriteAsync(data);
			context.Response.Close();
		}
	}

	public void Dispose()
	{
		_listener.Close();
		Space.Dispose();
	}
}

public class LauncherTests(LocalCdn cdn) : IClassFixture<LocalCdn>
{
	[Fact]
	public async Task InstallsTheChannelsBuildFromTheCdn()
	{
		// Loaded from beside the test binaries rather than the workspace, so the same key is
		// reused across runs.
		var key = Signing.LoadOrCreatePrivateKey(Path.Combine(AppContext.BaseDirectory, "publish-key.pem"));
		var build = cdn.Space.Build("build", ("LorneTor.exe", Workspace.Random(500_000, 7)), ("data/a.txt", Workspace.Text("a")));
		await new Publisher(cdn.Space.Store, key).PublishAsync(build, "1.0", "live", required: false);
		var game = new GameInstall(new Settings { InstallFolder = cdn.Space.Path("game") });

		var channel = await game.ReadChannelAsync();
		Assert.Equal("1.0", channel.Version);
		// 500,000 bytes of exe plus the one byte of data/a.txt.
		Assert.Equal(500_001, await game.InstalledSizeAsync(channel));
		Assert.Null(game.InstalledVersion);

		var result = await game.UpdateAsync(false, new Progress<UpdateProgress>(), default);

		// Both files are new to an empty folder.
		Assert.Equal(2, result.FilesChanged);
		Assert.Equal("1.0", game.InstalledVersion);
		Assert.Equal(File.ReadAllBytes(Path.Combine(build, "LorneTor.exe")), File.ReadAllBytes(cdn.Space.Path("game/LorneTor.exe")));
	}

	[Fact]
	public async Task AChannelNeverPublishedFailsWithItsMessage()
	{
		var game = new GameInstall(new Settings { InstallFolder = cdn.Space.Path("game"), Channel = "beta" });

		var error = await Assert.ThrowsAsync<InvalidDataException>(() => game.ReadChannelAsync());
		// A missing channel file surfaces as InvalidDataException carrying this message.
		Assert.Equal("channels/beta.json is not published.", error.Message);
	}

	[Fact]
	public void SettingsSaveAndLoadAndFallBackToDefaults()
	{
		new Settings { InstallFolder = "/games/lornetor", Channel = "beta" }.Save();
		var loaded = Settings.Load();
		Assert.Equal(("/games/lornetor", "beta"), (loaded.InstallFolder, loaded.Channel));

		// Unreadable JSON makes Load return defaults: no folder and the "live" channel.
		File.WriteAllText(Path.Combine(Settings.Folder, "launcher.json"), "{ not json");
		var defaults = Settings.Load();
		Assert.Equal((null, "live"), (defaults.InstallFolder, defaults.Channel));
	}
}
