/*
 * Per-application launcher settings, picked from the setup list by SetupResolver and used by
 * UpdateService for install paths, manifest checks and launching.
 */
using System;

namespace BRADERIO.Launcher.Platform.Core.Models
{
    public sealed class LauncherConfig
    {
        public bool RequireSignedExecutable { get; set; } = false;
        /// <summary>
        /// Substitutes {channel} and {edition} case-insensitively, with null treated as empty, then
        /// trims; e.g. "--env {Channel}" with Channel "dev" gives "--env dev".
        /// </summary>
        public string GetEffectiveLaunchArguments()
        {
            return (LaunchArguments ?? "").Replace("{channel}", Channel ?? "", StringComparison.OrdinalIgnoreCase).Replace("{edition}", Edition ?? "", StringComparison.OrdinalIgnoreCase).Trim();
        }
        public string ApplicationId { get; set; } = "";
        public string App { get; set; } = "";
        public string Edition { get; set; } = "full";
        public string Channel { get; set; } = "stable";
        public string DisplayName { get; set; } = "";
        public string ShortcutName { get; set; } = "";
        public string ManifestUrl { get; set; } = "";
        public string InstallRoot { get; set; } = "";
        public string MainExecutable { get; set; } = "";
        public string LaunchArguments { get; set; } = "";
        public bool CheckForUpdatesOnStart { get; set; } = true;
        /// <summary>
        /// SetupResolver rejects any entry where this is false, and UpdateService uses it to
        /// require and check the package hash.
        /// </summary>
        public bool RequireSha256 { get; set; } = true;
        public string ExpectedPublisher { get; set; } = "";
        public string OpenUriScheme { get; set; } = "";
        public string OpenUriHost { get; set; } = "";
    }
}
