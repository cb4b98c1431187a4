using System.IO;
using System.Text.Json;

namespace AcbLauncher.Core;

/// <summary>
/// What the window remembers between runs, kept as JSON in the user's application-data folder.
/// </summary>
public sealed class LauncherSettings
{
    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AC Revival Launcher", "settings.json");

    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string ServerAddress { get; set; } = "";
    public string SelectedGame { get; set; } = GameProfile.Brotherhood.Key;
    public bool PlayStationAsXbox { get; set; }
    /// <summary>Each game's folder by its profile key.</summary>
    public Dictionary<string, string> GameDirs { get; set; } = [];

    // Where Load read the settings from, and so where Save writes them.
    private string _path = DefaultPath;

    public string DirFor(GameProfile game) => GameDirs.GetValueOrDefault(game.Key, "");

    public void SetDir(GameProfile game, string dir) => GameDirs[game.Key] = dir;

    /// <summary>The saved settings, or new ones when the file is missing or unreadable.</summary>
    public static LauncherSettings Load(string? path = null)
    {
        path ??= DefaultPath;
        LauncherSettings? settings = null;
        try { settings = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(path)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
        settings ??= new LauncherSettings();
        settings._path = path;
        return settings;
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
