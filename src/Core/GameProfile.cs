namespace AcbLauncher.Core;

/// <summary>
/// One of the two games the launcher starts: its settings key, names, and the executables in its
/// folder.
/// </summary>
public sealed record GameProfile(string Key, string Name, string ShortName, string MpExe, string SpExe)
{
    public static readonly GameProfile Brotherhood =
        new("acb", "Assassin's Creed Brotherhood", "ACB", "ACBMP.exe", "ACBSP.exe");
    public static readonly GameProfile Revelations =
        new("acr", "Assassin's Creed Revelations", "ACR", "ACRMP.exe", "ACRSP.exe");

    /// <summary>The profile saved under this key; an unknown or missing key gives Brotherhood.</summary>
    public static GameProfile Find(string? key) => key == Revelations.Key ? Revelations : Brotherhood;
}
