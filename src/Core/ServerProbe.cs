namespace AcbLauncher.Core;

/**
 * <summary>Result of probing the sandbox server from the launcher.</summary>
 */
public sealed record ServerProbe(
	bool Reachable,
	string Detail,
	string? SandboxUrl = null,
	bool? GameHosted = null,
	bool? GameReady = null,
	AccountStatus? Account = null
);

/// <summary>Account state reported when the launcher checks the sandbox server.</summary>
public sealed record AccountStatus(bool Exists, bool? PasswordMatches, bool RegistrationOpen);
