using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using LorneTor.Delivery;

namespace LorneTor.Launcher;

/// <summary>
/// Where the game is installed, how it is updated from the CDN, and how it is started.
/// </summary>
public sealed class GameInstall
{
    /// <summary>The CDN the builds are fetched from.</summary>
    public const string CdnUrl = "https://cdn.game-studio.example/";

    /// <summary>The public half of the key published builds are signed with.</summary>
    public static readonly string PublicKey = ReadResource("publish-public-key.pem");

    public const string ExeName = "LorneTor.exe";

    /// <summary>
    /// One client for the whole process; relative keys resolve against CdnUrl, and each request
    /// gives up after 60 seconds.
    /// </summary>
    static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri(Environment.GetEnvironmentVariable("LORNETOR_CDN") ?? CdnUrl),
        Timeout = TimeSpan.FromSeconds(60),
    };

    public GameInstall(Settings settings) => Settings = settings;

    Settings Settings;

    public bool HasFolder => !string.IsNullOrEmpty(Settings.InstallFolder);

    /// <summary>
    /// Built anew on every access, so it always sees the current InstallFolder; reading it before a
    /// folder is chosen throws.
    /// </summary>
    public Updater Updater => new(new HttpSource(Http), PublicKey,
        Settings.InstallFolder ?? throw new InvalidOperationException("No install folder chosen."));

    /// <summary>
    /// With no folder this is just the bare exe name; InstalledVersion and Running check HasFolder
    /// before relying on it.
    /// </summary>
    public string Exe => Path.Combine(Settings.InstallFolder ?? "", ExeName);

    /// <summary>What the launcher reports on disk, before checking for a newer build; null if nothing is installed there.</summary>
    public string? InstalledVersion => HasFolder && File.Exists(Exe) ? Updater.Installed?.Version : null;

    /// <summary>The channel's current build, as signed on the CDN.</summary>
    public Task<ChannelPointer> ReadChannelAsync(CancellationToken cancel = default) =>
        Signing.ReadSignedAsync<ChannelPointer>(new HttpSource(Http), Layout.ChannelKey(Settings.Channel),
            PublicKey, TimeSpan.FromSeconds(2), cancel);

    /// <summary>The total size of the build the channel points at.</summary>
    public async Task<long> InstalledSizeAsync(ChannelPointer channel)
    {
        BuildManifest manifest = await Signing.ReadSignedAsync<BuildManifest>(
            new HttpSource(Http), channel.Manifest, PublicKey, TimeSpan.FromSeconds(2), default);
        return manifest.TotalSize;
    }

    /// <summary>Installs, updates or repairs the channel's build off the calling thread.</summary>
    public Task<UpdateResult> UpdateAsync(bool repair, IProgress<UpdateProgress> progress,
        CancellationToken cancel) =>
        Task.Run(() => Updater.UpdateAsync(Settings.Channel, repair, progress, cancel), cancel);

    public Process? Running()
    {
        if (!HasFolder) return null;
        string name = Path.GetFileNameWithoutExtension(ExeName);
        // Matched by full path, so a copy of the game running from another folder is not reported.
        // Reading MainModule of an elevated or foreign process throws Win32Exception, and such a
        // process counts as not ours.
        return Process.GetProcessesByName(name).FirstOrDefault(p =>
        {
            try { return StringComparer.OrdinalIgnoreCase.Equals(p.MainModule?.FileName, Exe); }
            catch (System.ComponentModel.Win32Exception) { return false; }
        });
    }

    public Process Play()
    {
        var start = new ProcessStartInfo(Exe, "-launcher")
        {
            WorkingDirectory = Settings.InstallFolder,
        };
        return Process.Start(start) ?? throw new InvalidOperationException("The game did not start.");
    }

    /// <summary>Dotted-number comparison.</summary>
    public static bool IsOlder(string version, string than) =>
        Version.Parse(version) < Version.Parse(than);

    internal static string ReadResource(string name)
    {
        // The ! assumes the resource is embedded under exactly this name; otherwise the
        // StreamReader gets null and throws.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
