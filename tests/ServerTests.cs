/*
 * Drives Setup's register and probe calls and its Inspect rows against the SandboxServer program.
 * The static fields start two servers once for the whole class: Open hosts only acb with
 * registration open, and Closed hosts both games but refuses registrations. Accounts stay in each
 * server's memory for the whole run, so each test registers names of its own.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using AcbLauncher.Core;
using Xunit;

namespace AcbLauncher.Tests;

// Setup against the sandbox server stand-in, run in this process on free loopback ports.
public class ServerTests
{
    private const string Ip = "127.0.0.1";
    private static readonly int Open = StartServer("--games", "acb");
    private static readonly int Closed = StartServer("--registration", "closed");
    private static readonly ControllerInfo NoPad = new(0, [], false, false, false);

    /// <summary>
    /// Port 0 lets the OS pick an unused port, which is read back and released; the tests also use
    /// such a port as one with no server behind it.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static int StartServer(params string[] options)
    {
        var port = FreePort();
        // Assembly.Load finds SandboxServer by name, and EntryPoint is its top-level program. The
        // args array is wrapped as the single argument, and app.Run blocks, hence the background
        // thread.
        var main = Assembly.Load("SandboxServer").EntryPoint!;
        string[] args = ["--urls", $"http://{Ip}:{port}", .. options];
        new Thread(() => main.Invoke(null, [args])) { IsBackground = true }.Start();
        // Polls every 100 ms until the port accepts a TCP connection. After 200 retries the filter
        // stops matching and the SocketException escapes from the static initializer.
        for (var tries = 0; ; tries++)
        {
            try { using var client = new TcpClient(Ip, port); return port; }
            catch (SocketException) when (tries < 200) { Thread.Sleep(100); }
        }
    }

    /// <summary>
    /// Firewall off keeps netsh out, and NoPad gives a keyboard-and-mouse row; ToDictionary relies
    /// on each row title being unique.
    /// </summary>
    private static Dictionary<string, CheckResult> Inspect(GameProfile game, string user, ServerProbe probe) =>
        Setup.Inspect(new LauncherSettings { Username = user, ServerAddress = Ip }, game, Ip, probe, false, NoPad)
            .ToDictionary(c => c.Title);

    [Fact]
    public async Task ARegisteredAccountReachesAHostedReadyGame()
    {
        Assert.True((await Setup.RegisterAsync(Ip, "ezio", "firenze", Open)).Ok);
        var probe = await Setup.ProbeServerAsync(Ip, GameProfile.Brotherhood, Open, null, "ezio", "firenze");

        Assert.True(probe.Reachable);
        Assert.Equal($"http://{Ip}:{Open}/", probe.SandboxUrl);
        Assert.Equal(new AccountStatus(true, true, true), probe.Account);
        var checks = Inspect(GameProfile.Brotherhood, "ezio", probe);
        Assert.Equal(CheckState.Ok, checks["Server"].State);
        Assert.Equal(CheckState.Ok, checks["Account"].State);
    }

    [Fact]
    public async Task AWrongPasswordAndAGameNotHostedAreProblems()
    {
        await Setup.RegisterAsync(Ip, "altair", "masyaf", Open);
        var probe = await Setup.ProbeServerAsync(Ip, GameProfile.Revelations, Open, null, "altair", "acre");

        // The server answered, but without the game: the window shows "Online, ACR not available".
        Assert.False(probe.Reachable);
        Assert.NotNull(probe.SandboxUrl);
        Assert.False(probe.GameHosted);
        Assert.Equal(new AccountStatus(true, false, true), probe.Account);
        var checks = Inspect(GameProfile.Revelations, "altair", probe);
        Assert.Equal(CheckState.Problem, checks["Server"].State);
        Assert.Equal(CheckState.Problem, checks["Account"].State);

        // An unknown name gets no password verdict, and because Open takes registrations the
        // Account row points to Register.
        var stranger = await Setup.ProbeServerAsync(Ip, GameProfile.Brotherhood, Open, null, "nobody", "x");
        Assert.Equal(new AccountStatus(false, null, true), stranger.Account);
        Assert.Contains("Register", Inspect(GameProfile.Brotherhood, "nobody", stranger)["Account"].Detail);
    }

    [Fact]
    public async Task NoAnswerIsNotReachableAndLeavesTheAccountUnchecked()
    {
        // A freshly freed port has no listener, so there is no answer within the two-second limit,
        // and SandboxUrl stays null.
        var probe = await Setup.ProbeServerAsync(Ip, GameProfile.Brotherhood, FreePort(), TimeSpan.FromSeconds(2), "ezio", "x");

        Assert.False(probe.Reachable);
        Assert.Null(probe.SandboxUrl);
        Assert.Contains("No answer", probe.Detail);
        Assert.Equal(CheckState.Warning, Inspect(GameProfile.Brotherhood, "ezio", probe)["Account"].State);
        Assert.False((await Setup.RegisterAsync(Ip, "ezio", "x", FreePort())).Ok);
    }

    [Fact]
    public async Task RegisterTakesANewNameOnlyOnceAndOnlyWhileOpen()
    {
        var first = await Setup.RegisterAsync(Ip, "connor", "boston", Open);
        // The name is taken whatever the password; Closed refuses before it looks at the name.
        var again = await Setup.RegisterAsync(Ip, "connor", "other", Open);
        var closed = await Setup.RegisterAsync(Ip, "haytham", "boston", Closed);

        Assert.True(first.Ok, first.Message);
        Assert.False(again.Ok);
        Assert.Contains("taken", again.Message);
        Assert.False(closed.Ok);
        Assert.Contains("no new registrations", closed.Message);
    }

    [Fact]
    public void LoginAndAddressRules()
    {
        Assert.NotNull(Setup.ValidateLogin(" ", "x"));
        Assert.NotNull(Setup.ValidateLogin("ezio auditore", "x"));
        Assert.Null(Setup.ValidateLogin("Ezio_1.a-b", ""));

        Assert.Equal("127.0.0.1", Setup.ResolveAddress("localhost"));
        Assert.Null(Setup.ResolveAddress(""));
        // The .invalid top-level domain is reserved and never resolves, so the lookup fails and
        // gives null.
        Assert.Null(Setup.ResolveAddress("no-such-host.invalid"));
    }
}
