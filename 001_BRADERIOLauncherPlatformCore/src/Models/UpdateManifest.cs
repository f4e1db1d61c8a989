/*
 * Update manifest fetched from ManifestUrl; UpdateService.ValidateManifest checks its fields
 * against the selected LauncherConfig before any package is downloaded.
 */
using System.Text.Json.Serialization;

namespace BRADERIO.Launcher.Platform.Core.Models;

public sealed class UpdateManifest
{
    public string ApplicationId { get; set; } = "";
    public string Channel { get; set; } = "stable";
    public string Version { get; set; } = "";
    public string PackageUrl { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string MainExecutable { get; set; } = "";
    public string ReleaseNotes { get; set; } = "";
    public string PublishedUtc { get; set; } = "";
    public string MinimumLauncherVersion { get; set; } = "";
}
