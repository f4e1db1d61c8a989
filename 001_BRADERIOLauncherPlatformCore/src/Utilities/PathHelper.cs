namespace BRADERIO.Launcher.Platform.Core.Utilities;

/// <summary>
/// The layout of an install root: the state file, versions/&lt;version&gt; and temp.
/// </summary>
public static class PathHelper
{
    /// <summary>
    /// Expands %NAME% references in configured paths; variables that are not defined stay as
    /// written.
    /// </summary>
    public static string Expand(string path) => Environment.ExpandEnvironmentVariables(path);

    /// <summary>
    /// For example, app demo and channel stable give LocalApplicationData\BRADERIO\demo\stable.
    /// </summary>
    public static string GetDefaultInstallRoot(string app, string channel)
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRADERIO", app, channel);

    /// <summary>
    /// Every path here is built with Path.Combine only; nothing is created or checked on disk.
    /// </summary>
    public static string GetStatePath(string root) => Path.Combine(root, "installed.json");

    public static string GetVersionsRoot(string root) => Path.Combine(root, "versions");

    public static string GetVersionPath(string root, string version) => Path.Combine(GetVersionsRoot(root), version);

    public static string GetTempRoot(string root) => Path.Combine(root, "temp");
}
