/*
 * What the launcher checks and mends before a game can reach the sandbox server. Inspect builds the
 * CHECKS list from the settings, the game folder's ini files, the hosts file, the firewall and the
 * controllers; the Fix methods edit the ini files (keeping one backup of each); the server is asked
 * over its launcher API (POST /launcher/status and /launcher/register, JSON both ways).
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;

namespace AcbLauncher.Core;

/// <summary>The server's answer to a registration, or why there was none.</summary>
public sealed record RegisterResult(bool Ok, string Message);

public static class Setup
{
    /// <summary>The name the games look up for their online configuration.</summary>
    public const string ConfigHost = "onlineconfigservice.ubi.com";
    /// <summary>
    /// File names are joined to the game folder. A backup sits beside its file, so orbit.ini is
    /// kept as orbit.ini.animus-backup.
    /// </summary>
    private const string InjectorIni = "AnimusInjector.ini";
    private const string OrbitIni = "orbit.ini";
    private const string BackupSuffix = ".animus-backup";

    /// <summary>
    /// The client's own limit, 100 seconds by default, is turned off so that only the token made in
    /// PostAsync bounds a call.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// Read with the web JSON defaults of ReadFromJsonAsync, so sandboxUrl, games and account match
    /// regardless of case. Every member is nullable, so a reply lacking one still reads. Games maps
    /// a profile key to whether that game is ready.
    /// </summary>
    private sealed record StatusAnswer(string? SandboxUrl, Dictionary<string, bool>? Games, AccountStatus? Account);

    /// <summary>The IPv4 address of an IP or a host name; null for a blank or unknown name.</summary>
    public static string? ResolveAddress(string? address)
    {
        if (string.IsNullOrWhiteSpace(address)) return null;
        try
        {
            return Dns.GetHostAddresses(address.Trim())
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString();
        }
        catch (Exception e) when (e is SocketException or ArgumentException) { return null; }
    }

    /// <summary>Null when the login can be used, else the message to show.</summary>
    public static string? ValidateLogin(string user, string password)
    {
        // The password is not looked at, so an empty one passes. "Ezio_1.a-b" is accepted, and
        // "ezio auditore" fails on its space.
        if (string.IsNullOrWhiteSpace(user)) return "Enter a username.";
        // orbit.ini and the server keep the name as it is typed, so only these characters are safe.
        if (!user.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_' or '-'))
            return "The username may only hold letters, digits, '.', '_' and '-'.";
        return null;
    }

    /// <summary>
    /// Asks the status call about one game and one login and never throws. Reachable is true only
    /// when the reply lists the game and marks it ready. A null timeout means the five seconds of
    /// PostAsync.
    /// </summary>
    public static async Task<ServerProbe> ProbeServerAsync(string ip, GameProfile game, int port, TimeSpan? timeout,
        string user, string password)
    {
        StatusAnswer answer;
        try
        {
            answer = await PostAsync<StatusAnswer>(ip, port, "status",
                new { game = game.Key, username = user, password }, timeout);
        }
        catch (Exception e)
        {
            // Refused connections, timeouts, non-success statuses and unreadable or empty JSON all
            // land here, as an unreachable probe whose detail gives the reason.
            return new ServerProbe(false, $"No answer from {ip}:{port} ({Reason(e)}).");
        }
        // The null-forgiving read below holds because hosted is only true when Games is present.
        // With Games {acb: true} and Revelations, hosted and ready are both false, and the detail
        // says the server does not host ACR.
        var hosted = answer.Games?.ContainsKey(game.Key) == true;
        var ready = hosted && answer.Games![game.Key];
        var detail = ready ? $"{game.ShortName} sandbox at {answer.SandboxUrl}"
            : hosted ? $"The server hosts {game.ShortName}, but it is not ready yet."
            : $"The server does not host {game.ShortName}.";
        return new ServerProbe(ready, detail, answer.SandboxUrl ?? "", hosted, ready, answer.Account);
    }

    public static async Task<RegisterResult> RegisterAsync(string ip, string user, string password, int port = 80)
    {
        try
        {
            return await PostAsync<RegisterResult>(ip, port, "register", new { username = user, password }, null);
        }
        catch (Exception e)
        {
            return new RegisterResult(false, $"No answer from the server at {ip}:{port} ({Reason(e)}).");
        }
    }

    private static async Task<T> PostAsync<T>(string ip, int port, string call, object body, TimeSpan? timeout)
    {
        using var cancel = new CancellationTokenSource(timeout ?? TimeSpan.FromSeconds(5));
        using var reply = await Http.PostAsJsonAsync($"http://{ip}:{port}/launcher/{call}", body, cancel.Token);
        reply.EnsureSuccessStatusCode();
        // A body of JSON null deserializes to null; throwing here means callers never get a null
        // T.
        return await reply.Content.ReadFromJsonAsync<T>(cancel.Token)
               ?? throw new HttpRequestException("empty answer");
    }

    /// <summary>
    /// Hitting the token's limit surfaces as OperationCanceledException, which
    /// TaskCanceledException derives from, so it is reported as a timeout rather than by its own
    /// message.
    /// </summary>
    private static string Reason(Exception e) => e is OperationCanceledException ? "timed out" : e.Message;

    /// <summary>The CHECKS list, in the order the window shows it.</summary>
    public static List<CheckResult> Inspect(LauncherSettings settings, GameProfile game, string? ip, ServerProbe? probe,
        bool checkFirewall, ControllerInfo pad)
    {
        var dir = settings.DirFor(game);
        var injector = Path.Combine(dir, InjectorIni);
        var host = IniValue(injector, "RedirectHost");
        // Each row is built from this state alone, so a failed row does not stop the ones after
        // it, and rows given a FixKind are the ones the window can repair. The AnimusInjector and
        // Hosts rows are Ok only when the server name resolved. RedirectHost must equal the IP as
        // text, so a host name there counts as a problem.
        var checks = new List<CheckResult>
        {
            dir.Length > 0 && File.Exists(Path.Combine(dir, game.MpExe))
                ? new("Game folder", CheckState.Ok, dir)
                : new("Game folder", CheckState.Problem, $"Choose the folder that holds {game.MpExe}.", FixKind.BrowseGame),

            string.IsNullOrWhiteSpace(settings.ServerAddress)
                ? new("Server", CheckState.Problem, "Enter the server address.")
                : ip == null ? new("Server", CheckState.Problem, $"{settings.ServerAddress} was not found.")
                : probe is { Reachable: true } ? new("Server", CheckState.Ok, probe.Detail)
                : new("Server", CheckState.Problem, probe?.Detail ?? $"No answer from {ip}."),

            probe?.Account switch
            {
                null => new("Account", CheckState.Warning, "The account could not be checked (no server answer or no username)."),
                { Exists: false } a => new("Account", CheckState.Problem, $"There is no account \"{settings.Username}\" on the server. "
                    + (a.RegistrationOpen ? "Press Register to create it." : "The server takes no new registrations.")),
                { PasswordMatches: false } => new("Account", CheckState.Problem, $"Wrong password for \"{settings.Username}\"."),
                _ => new("Account", CheckState.Ok, $"\"{settings.Username}\" can sign in."),
            },

            ip != null && host == ip
                ? new("AnimusInjector", CheckState.Ok, $"RedirectHost={host}")
                : new("AnimusInjector", CheckState.Problem, host == null ? $"{InjectorIni} sets no RedirectHost."
                    : $"{InjectorIni} redirects to {host}, not to the server.", FixKind.Injector),

            ip != null && HostsMaps(ip)
                ? new("Hosts file", CheckState.Ok, $"{ConfigHost} -> {ip}")
                : new("Hosts file", CheckState.Problem, $"The hosts file does not send {ConfigHost} to the server.", FixKind.Hosts),

            IniValue(Path.Combine(dir, OrbitIni), "Username") == settings.Username
                && IniValue(Path.Combine(dir, OrbitIni), "Password") == settings.Password
                ? new("Orbit login", CheckState.Ok, $"{OrbitIni} signs in as {settings.Username}")
                : new("Orbit login", CheckState.Problem, $"{OrbitIni} does not sign in as \"{settings.Username}\".", FixKind.OrbitLogin),
        };
        // Asking the firewall starts netsh, so the caller decides; the row, when present, follows
        // Orbit login.
        if (checkFirewall) checks.Add(FirewallCheck());
        checks.Add(ControllerCheck(pad, injector));
        return checks;
    }

    /// <summary>
    /// Any line of the hosts file may carry the mapping, with comments stripped. An unreadable file
    /// counts as not mapped, so the row shows a problem instead of throwing.
    /// </summary>
    private static bool HostsMaps(string ip)
    {
        try { return File.ReadLines(SystemTasks.HostsPath).Any(l => SystemTasks.ConfigHostTarget(l) == ip); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    private static CheckResult FirewallCheck()
    {
        try
        {
            // A zero exit code from netsh is taken to mean a rule with that name exists. If netsh
            // cannot be started, the row is a warning with no fix offered.
            return SystemTasks.Netsh($"advfirewall firewall show rule name=\"{SystemTasks.FirewallRule}\" dir=in") == 0
                ? new("Firewall", CheckState.Ok, "The game ports are open.")
                : new("Firewall", CheckState.Warning, "The game ports are not open in the Windows firewall.", FixKind.Firewall);
        }
        catch (Exception e)
        {
            return new("Firewall", CheckState.Warning, $"The firewall could not be asked ({e.Message}).");
        }
    }

    /// <summary>
    /// The tests run in order, and the first that fails decides the row. They are: Sony pads with
    /// Xbox mode unticked, no ViGEmBus driver, the bridge not running, then a pad in use without
    /// FixXInputDetection. One Sony pad, ticked, with the driver present, the bridge running and
    /// FixXInputDetection=True, gives Ok with its name.
    /// </summary>
    private static CheckResult ControllerCheck(ControllerInfo pad, string injector)
    {
        var sony = string.Join(", ", pad.SonyPads);
        if (pad.SonyPads.Count > 0 && !pad.BridgeEnabled)
            return new("Controller", CheckState.Warning, $"{sony} found: tick \"Play with my PlayStation controller\" so the game sees it.");
        if (pad.SonyPads.Count > 0 && !pad.DriverInstalled)
            return new("Controller", CheckState.Warning, "Xbox mode needs the ViGEmBus driver.", FixKind.ControllerDriver);
        if (pad.SonyPads.Count > 0 && !pad.BridgeRunning)
            return new("Controller", CheckState.Warning, "Xbox mode is not running.", FixKind.StartBridge);
        var inUse = pad.XInputPads > 0 || pad.BridgeRunning;
        // Case is ignored, so True or TRUE pass; a missing file or key reads as null and warns.
        if (inUse && !string.Equals(IniValue(injector, "FixXInputDetection"), "true", StringComparison.OrdinalIgnoreCase))
            return new("Controller", CheckState.Warning,
                $"{InjectorIni} lacks FixXInputDetection=true, so the game may not find the controller.", FixKind.InjectorXInput);
        return new("Controller", CheckState.Ok, pad.BridgeRunning ? $"{sony} as an Xbox controller"
            : inUse ? $"{pad.XInputPads} Xbox controller(s)" : "Keyboard and mouse");
    }

    /// <summary>Points the game's AnimusInjector at the server; refuses a folder without the game.</summary>
    public static void FixInjector(string dir, string ip, GameProfile game)
    {
        // Only this fix checks the folder, so SetIni never creates an AnimusInjector.ini where the
        // game's executable is missing. The other two fixes write wherever they are pointed.
        if (!File.Exists(Path.Combine(dir, game.MpExe)))
            throw new InvalidOperationException($"{game.MpExe} is not in \"{dir}\".");
        SetIni(Path.Combine(dir, InjectorIni), ("RedirectHost", ip));
    }

    public static void FixInjectorXInput(string dir) => SetIni(Path.Combine(dir, InjectorIni), ("FixXInputDetection", "true"));

    public static void FixOrbitLogin(string dir, string user, string password) =>
        SetIni(Path.Combine(dir, OrbitIni), ("Username", user), ("Password", password));

    /// <summary>Starts the game's multiplayer executable from its folder.</summary>
    public static Process StartGame(LauncherSettings settings, GameProfile game)
    {
        var dir = settings.DirFor(game);
        return Process.Start(new ProcessStartInfo(Path.Combine(dir, game.MpExe)) { WorkingDirectory = dir })!;
    }

    // The key of a key=value line, or null for any other line.
    private static string? KeyOf(string line) => line.IndexOf('=') is > 0 and var eq ? line[..eq].Trim() : null;

    private static string? IniValue(string path, string key) => !File.Exists(path) ? null
        : File.ReadLines(path).Where(l => string.Equals(KeyOf(l), key, StringComparison.OrdinalIgnoreCase))
            .Select(l => l[(l.IndexOf('=') + 1)..].Trim()).FirstOrDefault();

    // Replaces each key's line, or appends it, and keeps every other line. The first edit of a file
    // copies it to its backup, and a backup once made is never overwritten.
    private static void SetIni(string path, params (string Key, string Value)[] values)
    {
        var lines = new List<string>();
        if (File.Exists(path))
        {
            lines.AddRange(File.ReadAllLines(path));
            // The copy is taken before any change is written, and only while no backup exists, so
            // it keeps the file as it was before the launcher first edited it.
            if (!File.Exists(path + BackupSuffix)) File.Copy(path, path + BackupSuffix);
        }
        foreach (var (key, value) in values)
        {
            // Only the first line with the key is replaced, which is the same line IniValue reads.
            var i = lines.FindIndex(l => string.Equals(KeyOf(l), key, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) lines[i] = $"{key}={value}";
            else lines.Add($"{key}={value}");
        }
        File.WriteAllLines(path, lines);
    }
}
