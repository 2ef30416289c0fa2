/*
 * Copies the running launcher into a per-user folder under local AppData, registers a Start menu
 * shortcut, a desktop shortcut and a per-user Add/Remove entry pointing at that copy, and undoes
 * all of it on uninstall. InstallAndStart copies only when the installed exe is missing or reports
 * an older product version than SelfUpdate.Version, then starts it. Uninstall reads the game's
 * installed manifest through GameInstall and Updater, deletes the listed files that resolve inside
 * the game folder, then removes the updater state folder, empty folders, shortcuts, the registry
 * key and the settings file. When the running process is the installed copy, removing the launcher
 * folder is left to a delayed cmd.exe process.
 */
using System.Diagnostics;
using LorneTor.Delivery;
using Microsoft.Win32;

namespace LorneTor.Launcher;

/// <summary>
/// First-run and uninstall: put the launcher itself under AppData and point the player
/// at it from the Start menu, the desktop and an Add/Remove entry.
/// </summary>
internal static class Installer
{
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\LorneTor";

    const string ExeName = "DraviDex.exe";

    public static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "LorneTor", "Launcher");

    public static string Exe => Path.Combine(Folder, ExeName);

    /// <summary>A Start menu entry and a desktop shortcut.</summary>
    static string[] Shortcuts => new[]
    {
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "LorneTor.lnk"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "LorneTor.lnk"),
    };

    /// <summary>
    /// Assembly.Location is empty for a single-file published app, so this is true when running as
    /// that published exe.
    /// </summary>
    public static bool IsPublishedExe => string.IsNullOrEmpty(typeof(Installer).Assembly.Location);

    public static bool IsInstalledCopy =>
        string.Equals(Environment.ProcessPath, Exe, StringComparison.OrdinalIgnoreCase);

    public static void InstallAndStart()
    {
        Directory.CreateDirectory(Folder);
        // VersionOf drops build metadata after '+', so "1.4.2+abc" becomes "1.4.2" for
        // Version.Parse; an exe with no product version yields "0.0.0" and is replaced.
        if (!File.Exists(Exe) || GameInstall.IsOlder(VersionOf(Exe), SelfUpdate.Version))
        {
            // An IOException, such as the existing copy being locked, is swallowed and the
            // existing copy is started anyway.
            try { File.Copy(Environment.ProcessPath!, Exe, overwrite: true); }
            catch (IOException) { }
        }
        Process.Start(new ProcessStartInfo(Exe) { WorkingDirectory = Folder });
    }

    public static void Register()
    {
        foreach (string shortcut in Shortcuts) CreateShortcut(shortcut);
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey);
        key.SetValue("DisplayName", "LorneTor");
        key.SetValue("DisplayVersion", SelfUpdate.Version);
        key.SetValue("Publisher", "LorneTor");
        key.SetValue("DisplayIcon", Exe + ",0");
        key.SetValue("InstallLocation", Folder);
        key.SetValue("URLInfoAbout", "https://www.game-studio.example/");
        // Quoted because the path under AppData may contain spaces.
        key.SetValue("UninstallString", "\"" + Exe + "\" --uninstall");
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    public static void Uninstall(Settings settings)
    {
        if (settings.InstallFolder is { } game)
        {
            // only what the manifest says we put there
            BuildManifest? installed = new GameInstall(settings).Updater.Installed;
            if (installed is not null)
            {
                foreach (FileEntry file in installed.Files)
                {
                    string path = Path.GetFullPath(Path.Combine(game, file.Path));
                    // GetFullPath resolves "..", so an entry like "../x" lands outside and is
                    // skipped; the trailing separator also rejects a sibling such as "GameX" when
                    // the folder is "Game".
                    if (path.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(game))
                            + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) File.Delete(path);
                }
                Directory.Delete(Path.Combine(game, Updater.StateFolder), recursive: true);
                // Can remove the game folder itself once nothing is left in it.
                DeleteEmptyFolders(game);
            }
        }

        foreach (string shortcut in Shortcuts) File.Delete(shortcut);
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
        File.Delete(Path.Combine(Settings.Folder, "launcher.json"));

        // Pinging loopback three times waits about two seconds before rmdir runs.
        if (IsInstalledCopy)
        {
            // the process that's running out of here can't delete itself -- let it exit first
            Process.Start(new ProcessStartInfo("cmd.exe",
                "/c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"" + Folder + "\"")
                { CreateNoWindow = true, UseShellExecute = false });
        }
    }

    static void DeleteEmptyFolders(string folder)
    {
        if (!Directory.Exists(folder)) return;
        foreach (string sub in Directory.GetDirectories(folder)) DeleteEmptyFolders(sub);
        // Children are visited first, so a folder whose subfolders were just removed is seen as
        // empty.
        if (!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
    }

    static string VersionOf(string exe) =>
        FileVersionInfo.GetVersionInfo(exe).ProductVersion?.Split('+')[0] ?? "0.0.0";

    /// <summary>Through the WScript.Shell COM object, late-bound.</summary>
    static void CreateShortcut(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
        dynamic link = shell.CreateShortcut(path);
        link.TargetPath = Exe;
        link.WorkingDirectory = Folder;
        link.IconLocation = Exe + ",0";
        link.Description = "LorneTor";
        link.Save();
    }
}
