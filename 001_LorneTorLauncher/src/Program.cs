/*
 * Runs the launcher from its command-line flags: it handles uninstall, hands a published exe over
 * to its installed copy, and applies --folder and --channel to the saved settings. It then needs
 * an install folder and stops if the game already runs. Next it reads the channel's signed
 * pointer, updates when nothing is installed, the install is older, or --repair is given, and
 * launches on --play. Known delivery and network errors print their message and return 1.
 */
using LorneTor.Delivery;
using LorneTor.Launcher;

// LorneTorLauncher [--folder PATH] [--channel NAME] [--repair] [--play]
// LorneTorLauncher --uninstall
try
{
    // Register writes this as the UninstallString.
    if (args.Contains("--uninstall"))
    {
        Installer.Uninstall(Settings.Load());
        return 0;
    }
    // The published exe copies itself under LocalAppData and hands over to that copy.
    if (Installer.IsPublishedExe && !Installer.IsInstalledCopy)
    {
        Installer.InstallAndStart();
        return 0;
    }
    // Only the installed copy registers itself, so a dev build run from elsewhere writes nothing.
    if (Installer.IsInstalledCopy) Installer.Register();

    Settings settings = Settings.Load();
    string? folder = Option("--folder"), channel = Option("--channel");
    if (folder is not null) settings.InstallFolder = Path.GetFullPath(folder);
    if (channel is not null) settings.Channel = channel;
    // Settings are saved only when a flag changed them, so a plain run never rewrites the file.
    if (folder is not null || channel is not null) settings.Save();

    var game = new GameInstall(settings);
    if (!game.HasFolder)
    {
        Console.Error.WriteLine("No install folder chosen: run with --folder PATH.");
        return 1;
    }
    if (game.Running() is not null)
    {
        Console.WriteLine("LorneTor is already running.");
        return 0;
    }

    string? installed = game.InstalledVersion;
    ChannelPointer pointer = await game.ReadChannelAsync();
    Console.WriteLine($"Installed: {installed ?? "nothing"}");
    Console.WriteLine($"Channel {settings.Channel}: {pointer.Version}, {await game.InstalledSizeAsync(pointer)} bytes");

    bool repair = args.Contains("--repair");
    // Any one of the three reasons starts an update; --repair runs it even when the versions
    // match.
    if (installed is null || GameInstall.IsOlder(installed, pointer.Version) || repair)
    {
        UpdateResult result = await game.UpdateAsync(repair, new ConsoleProgress(), default);
        Console.WriteLine();
        Console.WriteLine(result);
    }
    if (args.Contains("--play")) game.Play();
    return 0;
}
catch (Exception e) when (e is InvalidDataException or InvalidOperationException or HttpRequestException)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}

// Returns the argument after the flag, e.g. ["--folder", "/g"] gives "/g"; a flag given last or
// not at all gives null.
string? Option(string name) =>
    Array.IndexOf(args, name) is var i && i >= 0 && i + 1 < args.Length ? args[i + 1] : null;

/// <summary>Prints each report as it comes, on one line that keeps being rewritten.</summary>
sealed class ConsoleProgress : IProgress<UpdateProgress>
{
    /// <summary>
    /// The leading carriage return moves back to the start of the line, so each report overwrites
    /// the one before.
    /// </summary>
    public void Report(UpdateProgress p) =>
        Console.Write($"\rDownloaded {p.Downloaded} of {p.ToDownload} bytes, written {p.Written} of {p.ToWrite}");
}
