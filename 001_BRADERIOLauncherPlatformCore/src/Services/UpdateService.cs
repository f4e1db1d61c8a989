/*
 * Checks for, installs and launches application versions under a per-application install root. A
 * caller fetches the manifest, compares it with the state file through IsUpdateAvailable, then
 * calls InstallUpdateAsync. That call validates the manifest, downloads and hash-checks the
 * package, extracts it into a staging folder, moves it into its version folder, rewrites the state
 * file and prunes older versions. LaunchInstalledApplication re-reads the state file and starts
 * the executable only when the recorded path matches the expected version folder.
 */
using System.Diagnostics;
using System.IO.Compression;
using BRADERIO.Launcher.Platform.Core.Models;
using BRADERIO.Launcher.Platform.Core.Utilities;

namespace BRADERIO.Launcher.Platform.Core.Services;

public sealed class UpdateService
{
    private readonly ManifestClient _manifestClient;
    private readonly PackageDownloader _packageDownloader;

    /// <summary>
    /// Null arguments fall back to default collaborators.
    /// </summary>
    public UpdateService(
        ManifestClient? manifestClient = null,
        PackageDownloader? packageDownloader = null
    )
    {
        _manifestClient = manifestClient ?? new ManifestClient();
        _packageDownloader = packageDownloader ?? new PackageDownloader();
    }

    public Task<UpdateManifest?> GetLatestManifestAsync(LauncherConfig config, CancellationToken ct = default)
    {
        return _manifestClient.GetAsync(config.ManifestUrl, ct);
    }

    /// <summary>
    /// An explicit InstallRoot is expanded; otherwise the default root is derived from App and
    /// Channel.
    /// </summary>
    public string ResolveInstallRoot(LauncherConfig config)
    {
        if (!string.IsNullOrWhiteSpace(config.InstallRoot))
            return PathHelper.Expand(config.InstallRoot);

        return PathHelper.GetDefaultInstallRoot(config.App, config.Channel);
    }

    /// <summary>
    /// Returns null when no state file exists, which IsUpdateAvailable treats as needing an
    /// install.
    /// </summary>
    public InstalledVersionInfo? GetInstalledVersion(LauncherConfig config)
    {
        string root = ResolveInstallRoot(config);
        string statePath = PathHelper.GetStatePath(root);
        if (!File.Exists(statePath))
            return null;

        return JsonFile.Read<InstalledVersionInfo>(statePath);
    }

    /// <summary>
    /// The recorded path must equal, as full paths and ignoring case, the version folder computed
    /// from the current root and recorded version. The channel must also match, so a state file
    /// pointing elsewhere is refused.
    /// </summary>
    public bool IsUsableInstalledVersion(LauncherConfig config, InstalledVersionInfo? installed)
    {
        if (installed == null || string.IsNullOrWhiteSpace(installed.InstallPath))
            return false;

        string fullInstallPath = Path.GetFullPath(
            PathHelper.GetVersionPath(ResolveInstallRoot(config), installed.Version)
        );

        if (
            !string.Equals(
                fullInstallPath,
                Path.GetFullPath(installed.InstallPath),
                StringComparison.OrdinalIgnoreCase
            ) || installed.Channel != config.Channel
        )
            return false;

        string expectedExe = Path.Combine(fullInstallPath, config.MainExecutable);
        return Directory.Exists(installed.InstallPath) && File.Exists(expectedExe);
    }

    /// <summary>
    /// A missing install or blank version always counts as an update; otherwise only a strictly
    /// newer manifest version does, so equal versions give false.
    /// </summary>
    public bool IsUpdateAvailable(UpdateManifest manifest, InstalledVersionInfo? installed)
    {
        if (installed == null || string.IsNullOrWhiteSpace(installed.Version))
            return true;

        return SemVersionComparer.Compare(manifest.Version, installed.Version) > 0;
    }

    public async Task<InstalledVersionInfo> InstallUpdateAsync(
        LauncherConfig config,
        UpdateManifest manifest,
        IProgress<int>? progress = null,
        CancellationToken ct = default
    )
    {
        // Validation runs before anything is created or downloaded.
        ValidateManifest(config, manifest);

        string installRoot = ResolveInstallRoot(config);
        string versionsRoot = PathHelper.GetVersionsRoot(installRoot);
        string tempRoot = PathHelper.GetTempRoot(installRoot);
        string finalVersionPath = PathHelper.GetVersionPath(installRoot, manifest.Version);
        // A fresh GUID-named folder per call keeps this extraction apart from leftovers of earlier
        // failed attempts.
        string staging = Path.Combine(tempRoot, "extract-" + Guid.NewGuid().ToString("N"));

        Directory.CreateDirectory(versionsRoot);
        Directory.CreateDirectory(tempRoot);
        string? zip = null;

        try
        {
            zip = await _packageDownloader.DownloadAsync(
                manifest.PackageUrl,
                tempRoot,
                progress,
                ct
            );

            // On a mismatch the throw skips extraction, and the finally block removes the
            // downloaded zip.
            if (config.RequireSha256 && !HashHelper.MatchesSha256(zip, manifest.Sha256))
                throw new InvalidOperationException(
                    "Downloaded package SHA256 does not match latest.json."
                );

            SafeZipExtractor.Extract(zip, staging);

            // ValidateManifest already required any manifest executable to equal the config's,
            // ignoring case, so both branches name the same file.
            string mainExecutable = string.IsNullOrWhiteSpace(manifest.MainExecutable)
                ? config.MainExecutable
                : manifest.MainExecutable;

            string stagedExe = Path.Combine(staging, mainExecutable);

            if (!File.Exists(stagedExe))
                throw new FileNotFoundException(
                    "The downloaded application package does not contain the expected executable.",
                    stagedExe
                );

            // Signature checking happens while the files are still in staging, before the existing
            // version folder is touched.
            if (config.RequireSignedExecutable)
                AuthenticodeVerifier.VerifyTrusted(stagedExe, config.ExpectedPublisher);

            // Remove an existing directory for this version if present.
            if (Directory.Exists(finalVersionPath))
                Directory.Delete(finalVersionPath, true);

            // The old folder is deleted first because Directory.Move fails when the destination
            // exists.
            Directory.Move(staging, finalVersionPath);

            var installed = new InstalledVersionInfo
            {
                Version = manifest.Version,
                InstallPath = finalVersionPath,
                InstalledUtc = DateTimeOffset.UtcNow.ToString("O"),
                Channel = config.Channel,
            };

            // The state file is written only after the move succeeds, so a failed install leaves
            // the previous record in place.
            JsonFile.Write(PathHelper.GetStatePath(installRoot), installed);
            // Keeps the two newest version folders by creation time.
            CleanupOldVersions(installRoot, keep: 2);

            return installed;
        }
        finally
        {
            // Runs on success and failure; after a successful move the staging folder no longer
            // exists and nothing is deleted.
            TryDelete(zip);
            TryDeleteDirectory(staging);
        }
    }

    /// <summary>
    /// With four version folders and keep 2, the two oldest by creation time are deleted; a folder
    /// that can't be deleted is left in place.
    /// </summary>
    private static void CleanupOldVersions(string root, int keep)
    {
        string versionsRoot = PathHelper.GetVersionsRoot(root);
        if (!Directory.Exists(versionsRoot))
            return;

        var dirs = new DirectoryInfo(versionsRoot)
            .GetDirectories()
            .OrderByDescending(d => d.CreationTimeUtc)
            .Skip(keep);

        foreach (DirectoryInfo dir in dirs)
        {
            try
            {
                dir.Delete(true);
            }
            catch
            {
            }
        }
    }

    private static void TryDelete(string? path)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                File.Delete(path);
        }
        catch { }
    }

    private static void TryDeleteDirectory(string? path)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
                Directory.Delete(path, true);
        }
        catch { }
    }


    /// <summary>
    /// The open link is validated against the config first, then a usable install is required
    /// before anything starts.
    /// </summary>
    public Process LaunchInstalledApplication(LauncherConfig config, string? openTarget = null)
    {
        SetupResolver.ValidateOpenTarget(config, openTarget);
        InstalledVersionInfo? installed = GetInstalledVersion(config);
        if (!IsUsableInstalledVersion(config, installed))
            throw new InvalidOperationException("No usable application installation is available.");

        string exePath = Path.Combine(installed!.InstallPath, config.MainExecutable);

        var startInfo = new ProcessStartInfo
        {
            FileName = exePath,
            WorkingDirectory = installed.InstallPath,
            Arguments = config.GetEffectiveLaunchArguments() + (openTarget == null ? string.Empty : " \"" + openTarget + "\""),
            UseShellExecute = true
        };

        // Process.Start can return null when no new process is created, which is turned into an
        // error.
        return Process.Start(startInfo)
            ?? throw new InvalidOperationException("Application did not start.");
    }

    public void ValidateManifest(LauncherConfig config, UpdateManifest manifest)
    {
        // Requires SemVer form: "1.2.3-beta.1+build.5" passes, "1.2" fails.
        if (!System.Text.RegularExpressions.Regex.IsMatch(manifest.Version ?? string.Empty, @"^\d+\.\d+\.\d+(?:-[0-9A-Za-z.-]+)?(?:\+[0-9A-Za-z.-]+)?$"))
            throw new InvalidOperationException("latest.json has an invalid version.");
        if (!string.IsNullOrWhiteSpace(manifest.MainExecutable) && !string.Equals(manifest.MainExecutable, config.MainExecutable, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Unexpected main executable in update manifest.");
        if (config.RequireSha256 && !System.Text.RegularExpressions.Regex.IsMatch(manifest.Sha256 ?? string.Empty, @"^[a-fA-F0-9]{64}$"))
            throw new InvalidOperationException("latest.json has an invalid SHA256.");
        // An unparsable minimum also rejects the update. A missing entry assembly counts as
        // version 0.0, which fails any positive minimum.
        if (!string.IsNullOrWhiteSpace(manifest.MinimumLauncherVersion) && (!Version.TryParse(manifest.MinimumLauncherVersion, out var minLauncherVersion) || (System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0)) < minLauncherVersion))
            throw new InvalidOperationException("Install the latest application launcher before applying this app update.");

        // Application ids must match exactly, including case.
        if (!string.Equals(manifest.ApplicationId, config.ApplicationId, StringComparison.Ordinal))
            throw new InvalidOperationException("Update manifest belongs to another application.");

        if (string.IsNullOrWhiteSpace(manifest.Version))
            throw new InvalidOperationException("latest.json is missing version.");

        // This check applies only when the manifest URL is HTTPS. The package must then also be
        // HTTPS on the same host, so a manifest on one host pointing to a package on another is
        // rejected.
        if (Uri.TryCreate(config.ManifestUrl, UriKind.Absolute, out Uri? manifestUri) && manifestUri.Scheme == Uri.UriSchemeHttps && (!Uri.TryCreate(manifest.PackageUrl, UriKind.Absolute, out Uri? packageUri) || packageUri.Scheme != Uri.UriSchemeHttps || packageUri.Host != manifestUri.Host)) throw new InvalidOperationException("Update package must use the trusted HTTPS update host.");
        if (string.IsNullOrWhiteSpace(manifest.PackageUrl))
            throw new InvalidOperationException("latest.json is missing packageUrl.");

        if (config.RequireSha256 && string.IsNullOrWhiteSpace(manifest.Sha256))
            throw new InvalidOperationException("latest.json is missing sha256.");

        // A blank manifest channel is accepted. An unknown one such as "beta" makes
        // NormalizeChannel throw ArgumentException before any comparison.
        if (
           !string.IsNullOrWhiteSpace(manifest.Channel)
           && !string.Equals(
               LauncherOptions.NormalizeChannel(manifest.Channel),
               config.Channel,
               StringComparison.OrdinalIgnoreCase
           )
       )
            throw new InvalidOperationException(
                $"Update manifest channel '{manifest.Channel}' does not match launcher channel '{config.Channel}'."
            );
    }
}
