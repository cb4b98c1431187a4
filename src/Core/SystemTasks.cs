/*
 * The two changes that need admin rights: the hosts file entry for the games' configuration host,
 * and the firewall rule for the game ports. The window starts the launcher itself elevated with a
 * task and its argument (RunElevatedAsync); that elevated launcher does the task in Run and exits.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace AcbLauncher.Core;

public static class SystemTasks
{
    /// <summary>The name of the launcher's inbound UDP rule in the Windows firewall.</summary>
    public const string FirewallRule = "AC Revival Launcher";

    /// <summary>The Windows hosts file; the one place that names it.</summary>
    public static string HostsPath { get; set; } = Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts");

    /// <summary>
    /// Runs this launcher elevated with the task and its argument, and gives its exit code; -1 when
    /// the user declines the prompt.
    /// </summary>
    public static async Task<int> RunElevatedAsync(string task, string arg)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, $"{task} {arg}")
                { UseShellExecute = true, Verb = "runas" })!;
            await p.WaitForExitAsync();
            return p.ExitCode;
        }
        catch (Win32Exception e) when (e.NativeErrorCode == 1223)  // ERROR_CANCELLED
        {
            return -1;
        }
    }

    /// <summary>What the elevated launcher does: 0 on success, 1 when the task failed, 2 for unknown arguments.</summary>
    public static int Run(string[] args)
    {
        try
        {
            switch (args)
            {
                case ["set-hosts", var ip]:
                    var kept = File.ReadLines(HostsPath).Where(l => ConfigHostTarget(l) == null).ToList();
                    File.WriteAllLines(HostsPath, [.. kept, $"{ip} {Setup.ConfigHost}"]);
                    return 0;
                case ["open-game-ports", var ports]:
                    Netsh($"advfirewall firewall delete rule name=\"{FirewallRule}\"");
                    return Netsh($"advfirewall firewall add rule name=\"{FirewallRule}\" dir=in action=allow protocol=UDP localport={ports}") == 0 ? 0 : 1;
                default:
                    return 2;
            }
        }
        catch (Exception)
        {
            return 1;
        }
    }

    /// <summary>The address a hosts file line sends the configuration host to, or null.</summary>
    internal static string? ConfigHostTarget(string line)
    {
        var words = line.Split('#')[0].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return words.Skip(1).Contains(Setup.ConfigHost, StringComparer.OrdinalIgnoreCase) ? words[0] : null;
    }

    internal static int Netsh(string args)
    {
        using var p = Process.Start(new ProcessStartInfo("netsh", args) { CreateNoWindow = true })!;
        p.WaitForExit();
        return p.ExitCode;
    }
}
