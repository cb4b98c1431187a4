/*
 * Round-trips launcher settings through a JSON file in a new temporary folder: every field set
 * before Save, including a separate folder for each of two game profiles, must come back from a
 * fresh Load, and a corrupted file must load as blank settings instead of throwing.
 */
using AcbLauncher.Core;
using Xunit;

namespace AcbLauncher.Tests;

public class SettingsTests
{
    [Fact]
    public void SavedSettingsAndBothGameFoldersComeBack()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "launcher", "settings.json");
        var settings = LauncherSettings.Load(path);
        settings.Username = "ezio";
        settings.Password = "firenze";
        settings.ServerAddress = "sandbox.example";
        settings.SelectedGame = GameProfile.Revelations.Key;
        settings.PlayStationAsXbox = true;
        settings.SetDir(GameProfile.Brotherhood, @"C:\Games\ACB");
        settings.SetDir(GameProfile.Revelations, @"D:\ACR");
        settings.Save();

        var back = LauncherSettings.Load(path);
        Assert.Equal(("ezio", "firenze", "sandbox.example", true),
            (back.Username, back.Password, back.ServerAddress, back.PlayStationAsXbox));
        // SelectedGame holds only the profile key, and Assert.Same demands that Find return the
        // very same static profile object.
        Assert.Same(GameProfile.Revelations, GameProfile.Find(back.SelectedGame));
        Assert.Equal(@"C:\Games\ACB", back.DirFor(GameProfile.Brotherhood));
        Assert.Equal(@"D:\ACR", back.DirFor(GameProfile.Revelations));

        // An unreadable file gives new settings.
        File.WriteAllText(path, "{ not json");
        var fresh = LauncherSettings.Load(path);
        Assert.Equal(("", ""), (fresh.Username, fresh.DirFor(GameProfile.Brotherhood)));
    }
}
