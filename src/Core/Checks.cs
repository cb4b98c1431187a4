/*
 * Result levels and fix actions for the setup checks.
 */
namespace AcbLauncher.Core;

public enum CheckState { Ok, Warning, Problem }

public enum FixKind
{
    None, BrowseGame, Hosts, Injector, Firewall, ControllerDriver, InjectorXInput, StartBridge, OrbitLogin
}
