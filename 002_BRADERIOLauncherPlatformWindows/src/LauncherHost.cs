/*
 * Runs a WinForms message loop whose context does the launch once the loop first goes idle. It
 * parses arguments, loads setup.json, may ask the user to pick an application, and resolves the
 * config. It then waits for an earlier process, holds an exclusive lock file in the install root,
 * installs or updates, and launches. Any failure ends in an error box, and the loop exits in every
 * case. An existing usable install is started with a warning when the update check or the install
 * fails.
 */
using BRADERIO.Launcher.Platform.Core.Models;
using BRADERIO.Launcher.Platform.Core.Services;
using BRADERIO.Launcher.Platform.Core.Utilities;
using System.Diagnostics;

namespace BRADERIO.Launcher.Platform.Windows;

public static class LauncherHost
{
    [STAThread]
    public static void Run(string[] args) => Application.Run(new LauncherApplicationContext(args));

    private sealed class LauncherApplicationContext : ApplicationContext
    {
        private readonly string[] _args;
        private bool _started;

        public LauncherApplicationContext(string[] args)
        {
            _args = args ?? [];
            Application.Idle += StartOnce;
        }

        /// <summary>
        /// Idle fires repeatedly, so the flag and the unsubscribe together make the sequence run
        /// once. The method is async void, so every exception must be caught inside it.
        /// </summary>
        private async void StartOnce(object? sender, EventArgs e)
        {
            if (_started) return;
            _started = true;
            Application.Idle -= StartOnce;

            try
            {
                LauncherOptions options = LauncherOptions.Parse(_args);
                SetupConfig setup = LoadSetup(options);
                // The selector appears only when the mode ends in "internal" (any case) and the
                // command line gave no application id, channel or edition.
                if (setup.LauncherMode.EndsWith("internal", StringComparison.OrdinalIgnoreCase) && options.ApplicationId is null && options.Channel is null && options.Edition is null)
                {
                    using ApplicationSelectorForm selector = new(setup);
                    // Cancelling ends the loop without launching anything.
                    if (selector.ShowDialog() != DialogResult.OK) { ExitThread(); return; }
                    options = options.WithApplicationId(selector.SelectedApplicationId);
                }

                LauncherConfig config = ResolveConfig(setup, options);
                UpdateService service = new();
                // The install root is made absolute and created before the lock file is opened
                // inside it.
                string installRoot = Path.GetFullPath(service.ResolveInstallRoot(config));
                Directory.CreateDirectory(installRoot);
                if (options.WaitForProcessId is int previousProcessId)
                {
                    try
                    {
                        using Process previous = Process.GetProcessById(previousProcessId);
                        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(60));
                        // GetProcessById throws ArgumentException when the process is gone, which
                        // is treated as already exited. After 60 seconds the cancelled wait throws
                        // OperationCanceledException, which reaches the outer error box.
                        await previous.WaitForExitAsync(timeout.Token);
                    }
                    catch (ArgumentException) { }
                }
                using FileStream updateLock = new(Path.Combine(installRoot, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                // Mono keeps share modes within one process only; a record lock keeps out the others too.
                updateLock.Lock(0, 1);
                // The lock stays held through install and launch and is released only when the try
                // block ends.
                await EnsureInstalledAndUpdatedAsync(config, service, options);
                service.LaunchInstalledApplication(config, options.OpenTarget);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to launch the application." + Environment.NewLine + Environment.NewLine + ex.Message, "BRADERIO Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { ExitThread(); }
        }
    }

    /// <summary>
    /// A blank ConfigPath falls back to setup.json in the executable's folder. A missing file
    /// throws, and StartOnce reports it.
    /// </summary>
    private static SetupConfig LoadSetup(LauncherOptions options)
    {
        string path = options.ConfigPath;
        if (string.IsNullOrWhiteSpace(path)) path = Path.Combine(AppContext.BaseDirectory, "setup.json");
        if (!File.Exists(path)) throw new FileNotFoundException("setup.json was not found beside the launcher executable.", path);
        return JsonFile.Read<SetupConfig>(path);
    }

    private static LauncherConfig ResolveConfig(SetupConfig setup, LauncherOptions options)
        => SetupResolver.Resolve(setup, options);

    private static async Task EnsureInstalledAndUpdatedAsync(LauncherConfig config, UpdateService service, LauncherOptions options)
    {
        InstalledVersionInfo installed = service.GetInstalledVersion(config);
        bool usableExisting = service.IsUsableInstalledVersion(config, installed);

        // With updates skipped or disabled, the only requirement is a usable install.
        if (options.NoUpdate || !config.CheckForUpdatesOnStart)
        {
            if (!usableExisting) throw new InvalidOperationException("The application is not installed.");
            return;
        }

        UpdateManifest manifest;
        try
        {
            manifest = await service.GetLatestManifestAsync(config);
            service.ValidateManifest(config, manifest);
        }
        catch (Exception ex)
        {
            // A failed fetch or validation is fatal only when there is nothing installed to fall
            // back on.
            if (usableExisting)
            {
                ShowWarning($"{config.DisplayName} could not check for updates.{Environment.NewLine}{Environment.NewLine}The existing installed version {installed.Version} will start.{Environment.NewLine}{Environment.NewLine}{ex.Message}");
                return;
            }

            throw new InvalidOperationException("The application is not installed and the update service could not be reached." + Environment.NewLine + Environment.NewLine + ex.Message, ex);
        }

        // The check is a case-insensitive string match, so "1.4.0" against "1.4.0" returns early
        // without calling IsUpdateAvailable.
        bool installedVersionMatchesLatest = usableExisting && string.Equals(installed.Version, manifest.Version, StringComparison.OrdinalIgnoreCase);
        if (installedVersionMatchesLatest) return;

        // With no usable install, it always installs. Otherwise IsUpdateAvailable decides, and if
        // it says no, the installed version is kept.
        if (!usableExisting || service.IsUpdateAvailable(manifest, installed))
        {
            try
            {
                using UpdateStatusForm status = new(usableExisting ? "Updating " + config.DisplayName : "Installing " + config.DisplayName, manifest.Version);
                // Progress created on the UI thread posts each report back to that thread.
                Progress<int> progress = new(percent => status.SetProgress(percent));
                status.Show();
                status.Refresh();
                await service.InstallUpdateAsync(config, manifest, progress);
                // Close runs only on success. On an exception, the using declaration disposes the
                // form.
                status.Close();
            }
            catch (Exception ex)
            {
                if (usableExisting)
                {
                    ShowWarning($"{config.DisplayName} {manifest.Version} could not be installed.{Environment.NewLine}{Environment.NewLine}The existing version {installed.Version} will start instead.{Environment.NewLine}{Environment.NewLine}{ex.Message}");
                    return;
                }

                // A rethrow here keeps the stack for the error box in StartOnce.
                throw;
            }
        }
    }

    private static void ShowWarning(string message)
    {
        MessageBox.Show(message, "Application Update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
}
