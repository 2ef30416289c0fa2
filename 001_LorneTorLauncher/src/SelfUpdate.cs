using System.Reflection;

namespace LorneTor.Launcher;

/// <summary>
/// The running launcher itself.
/// </summary>
internal static class SelfUpdate
{
    /// <summary>
    /// From the assembly's informational version, with build metadata after '+' dropped as
    /// Installer.VersionOf does for the installed copy.
    /// </summary>
    public static string Version =>
        typeof(SelfUpdate).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            .Split('+')[0] ?? "0.0.0";
}
