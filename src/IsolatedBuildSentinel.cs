/*
 * Holds four compile-time flags, all true, that mark this build as test-only and not for
 * distribution.
 */
namespace RALRANOR.Veresiye;

internal static class IsolatedBuildSentinel
{
    internal const bool IsTestOnly = true;
    internal const bool PreReleaseCompileOnlyNeverDistribute = true;
    internal const bool FirstLaunchIsolatedLabNeverDistribute = true;
    internal const bool InstalledLabNeverDistribute = true;
}
