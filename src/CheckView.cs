using AcbLauncher.Core;

namespace AcbLauncher;

/// <summary>One row of the CHECKS list; its Fix button hands the row back through Tag.</summary>
public sealed class CheckView
{
    public required CheckResult Result { get; init; }
}
