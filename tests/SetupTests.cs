/*
 * Each test gets its own temporary game folder, because xUnit builds a new class instance per
 * test, and the constructor registers that folder for Brotherhood and points the static hosts path
 * inside it. Setup.Inspect rows are looked up by title and checked for state and fix kind. They
 * are checked again after the matching Setup fixes and the set-hosts task have run, and a final
 * test launches a shell script saved under the executable's name.
 */
using AcbLauncher.Core;
using Xunit;

namespace AcbLauncher.Tests;

// The CHECKS rows of a temporary game folder, their fixes, the hosts task and the game start.
public class SetupTests
{
    private const string Ip = "192.168.1.20";
    private static readonly GameProfile Game = GameProfile.Brotherhood;
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private readonly LauncherSettings _settings = new() { Username = "ezio", Password = "firenze", ServerAddress = Ip };

    public SetupTests()
    {
        _settings.SetDir(Game, _dir);
        // HostsPath is static, so it is set again for every test and always points at that test's
        // own folder.
        SystemTasks.HostsPath = Path.Combine(_dir, "hosts");
    }

    private string Injector => Path.Combine(_dir, "AnimusInjector.ini");
    private string Orbit => Path.Combine(_dir, "orbit.ini");

    /// <summary>
    /// ToDictionary throws on a repeated key, so this also requires every row title to be unique.
    /// </summary>
    private Dictionary<string, CheckResult> Inspect(ControllerInfo pad) =>
        Setup.Inspect(_settings, Game, Ip, null, false, pad).ToDictionary(c => c.Title);

    [Fact]
    public void FixesTurnTheirRowsOkAndKeepOtherLines()
    {
        // An empty file bearing the multiplayer executable's name is enough for the Game folder
        // row to pass.
        File.WriteAllText(Path.Combine(_dir, Game.MpExe), "");
        File.WriteAllLines(Injector, ["; mod settings", "RedirectHost=10.0.0.9", "LogLevel=2"]);
        File.WriteAllLines(Orbit, ["Username=other", "Password=firenze", "Language=en"]);
        // ConfigHost starts mapped to the old address with a trailing remark; after set-hosts that
        // line holds only the new mapping, while the localhost line stays.
        File.WriteAllLines(SystemTasks.HostsPath, ["127.0.0.1 localhost", $"10.0.0.9 {Setup.ConfigHost} # old"]);
        var xboxPad = new ControllerInfo(1, [], false, false, false);

        var before = Inspect(xboxPad);
        Assert.Equal(CheckState.Ok, before["Game folder"].State);
        Assert.Equal((CheckState.Problem, FixKind.Injector), (before["AnimusInjector"].State, before["AnimusInjector"].Fix));
        Assert.Equal((CheckState.Problem, FixKind.Hosts), (before["Hosts file"].State, before["Hosts file"].Fix));
        Assert.Equal((CheckState.Problem, FixKind.OrbitLogin), (before["Orbit login"].State, before["Orbit login"].Fix));
        Assert.Equal((CheckState.Warning, FixKind.InjectorXInput), (before["Controller"].State, before["Controller"].Fix));

        Setup.FixInjector(_dir, Ip, Game);
        Setup.FixOrbitLogin(_dir, "ezio", "firenze");
        Setup.FixInjectorXInput(_dir);
        // Exit code 0 is the success result the hosts task must report.
        Assert.Equal(0, SystemTasks.Run(["set-hosts", Ip]));

        var after = Inspect(xboxPad);
        Assert.All(new[] { "AnimusInjector", "Hosts file", "Orbit login", "Controller" },
            row => Assert.Equal(CheckState.Ok, after[row].State));
        // RedirectHost is rewritten in place, the XInput flag is appended last, and the comment
        // and LogLevel lines survive.
        Assert.Equal(["; mod settings", $"RedirectHost={Ip}", "LogLevel=2", "FixXInputDetection=true"], File.ReadAllLines(Injector));
        Assert.Equal(["Username=ezio", "Password=firenze", "Language=en"], File.ReadAllLines(Orbit));
        Assert.Equal(["127.0.0.1 localhost", $"{Ip} {Setup.ConfigHost}"], File.ReadAllLines(SystemTasks.HostsPath));
        // The second edit of AnimusInjector.ini kept the backup of the first.
        Assert.Equal(["; mod settings", "RedirectHost=10.0.0.9", "LogLevel=2"], File.ReadAllLines(Injector + ".animus-backup"));
    }

    [Fact]
    public void AFolderWithoutTheGameIsAProblemAndNotEdited()
    {
        var checks = Inspect(new ControllerInfo(0, [], false, false, false));

        Assert.Equal((CheckState.Problem, FixKind.BrowseGame), (checks["Game folder"].State, checks["Game folder"].Fix));
        Assert.Equal(CheckState.Problem, checks["AnimusInjector"].State);
        Assert.Equal(CheckState.Problem, checks["Hosts file"].State);
        Assert.Equal(CheckState.Ok, checks["Controller"].State);
        // Without the game, the injector fix throws and must leave no ini behind.
        Assert.Throws<InvalidOperationException>(() => Setup.FixInjector(_dir, Ip, Game));
        Assert.False(File.Exists(Injector));
    }

    [Fact]
    public void TheControllerRowNamesTheNextStep()
    {
        string[] sony = ["PS5 DualSense (USB)"];
        CheckResult Row(ControllerInfo pad) => Inspect(pad)["Controller"];

        // The device name stays the same and only the flags change, so the suggested fix moves
        // from none, to installing a driver, to starting the bridge, to the injector XInput
        // option.
        Assert.Equal(FixKind.None, Row(new(0, sony, true, false, false)).Fix);
        Assert.Equal(CheckState.Warning, Row(new(0, sony, true, false, false)).State);
        Assert.Equal(FixKind.ControllerDriver, Row(new(0, sony, false, true, false)).Fix);
        Assert.Equal(FixKind.StartBridge, Row(new(0, sony, true, true, false)).Fix);
        Assert.Equal(FixKind.InjectorXInput, Row(new(1, sony, true, true, true)).Fix);
        Setup.FixInjectorXInput(_dir);
        Assert.Equal(CheckState.Ok, Row(new(1, sony, true, true, true)).State);
    }

    [Fact]
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]   // the game here is a shell script
    public void StartGameRunsTheGameInItsFolder()
    {
        var exe = Path.Combine(_dir, Game.MpExe);
        // The script records its working directory and exits with 7, so the exit code proves this
        // script ran and the file shows where.
        File.WriteAllText(exe, "#!/bin/sh\npwd > started-in\nexit 7\n");
        // Without the execute bit, the process start would fail.
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        using var game = Setup.StartGame(_settings, Game);
        game.WaitForExit();

        Assert.Equal(7, game.ExitCode);
        Assert.Equal(_dir, File.ReadAllText(Path.Combine(_dir, "started-in")).Trim());
    }
}
