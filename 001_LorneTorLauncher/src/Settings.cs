using System.Text.Json;

namespace LorneTor.Launcher;

/// <summary>
/// The launcher's settings: where the game lives, and which channel to follow.
/// </summary>
public sealed class Settings
{
    public static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "LorneTor");

    static string FilePath => Path.Combine(Folder, "launcher.json");

    /// <summary>No folder chosen until the player picks one; "not installed" is the normal first state.</summary>
    public string? InstallFolder { get; set; }

    /// <summary>Which channel to follow; "live" by default.</summary>
    public string Channel { get; set; } = "live";

    public static Settings Load()
    {
        try
        {
            // A missing file or folder or malformed JSON falls back to defaults, and so does a
            // file holding just "null", which deserializes to null.
            return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings();
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return new Settings();
        }
    }

    public void Save()
    {
        // The first save happens before the folder exists, and WriteAllText does not create it.
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
    }
}
