namespace RALRANOR.Veresiye;

/// <summary>
/// Build markers only. Every flag is the constant true.
/// </summary>
internal static class A35_15_35_IsolatedBuildSentinel
{
    internal const bool IsTestOnly = true;
    internal const bool PreReleaseCompileOnlyNeverDistribute = true;
    internal const bool G14FirstLaunchIsolatedLabNeverDistribute = true;
    internal const bool G15InstalledLabNeverDistribute = true;
}
