/*
 * Result levels and fix actions for the setup checks.
 */
namespace AcbLauncher.Core;

public enum CheckState { Ok, Warning, Problem }

public enum FixKind
{
    None, BrowseGame, Hosts, Injector, Firewall, ControllerDriver, InjectorXInput, StartBridge, OrbitLogin
}

/// <summary>One row of the CHECKS list: what was checked, how it stands, and the Fix button's action.</summary>
public sealed record CheckResult(string Title, CheckState State, string Detail, FixKind Fix = FixKind.None);
