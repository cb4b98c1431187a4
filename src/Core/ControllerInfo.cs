namespace AcbLauncher.Core;

/**
 * <summary>Point-in-time snapshot of the player's controller state.</summary>
 */
public sealed record ControllerInfo(
	int XInputPads,
	IReadOnlyList<string> SonyPads,
	bool DriverInstalled,
	bool BridgeEnabled,
	bool BridgeRunning);
