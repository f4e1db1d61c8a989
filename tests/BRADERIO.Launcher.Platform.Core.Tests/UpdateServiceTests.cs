/*
 * Drives UpdateService end to end against a TestFeed: fetching and validating manifests,
 * installing packages, comparing versions and launching the installed script. xUnit builds one
 * instance per test, so each test gets a fresh feed and temporary root and disposes them
 * afterwards.
 */
using System.Net.Http;
using BRADERIO.Launcher.Platform.Core.Models;
using BRADERIO.Launcher.Platform.Core.Services;
using BRADERIO.Launcher.Platform.Core.Utilities;

namespace BRADERIO.Launcher.Platform.Core.Tests;

public sealed class UpdateServiceTests : IDisposable
{
    private readonly TestFeed feed = new();
    private readonly UpdateService service = new();

    public void Dispose() => feed.Dispose();

    /// <summary>
    /// Keeps progress reports in arrival order so the final value can be checked.
    /// </summary>
    private sealed class Recorder : IProgress<int>
    {
        public List<int> Values { get; } = new();
        public void Report(int value) => Values.Add(value);
    }

    [Fact]
    public async Task FirstInstallDownloadsUnpacksRecordsAndStartsInTheVersionFolder()
    {
        // The setup names a placeholder feed URL. After resolving, the config is pointed at the
        // loopback feed and the temporary install root.
        string setupPath = Path.Combine(feed.Root, "setup.json");
        File.WriteAllText(setupPath, """{"applications":[{"applicationId":"demo-stable","app":"demo","manifestUrl":"https://localhost/latest.json","mainExecutable":"Demo.exe","launchArguments":"--channel {channel} --edition {edition}"}]}""");
        // Resolving with channel production is expected to yield channel stable and edition full.
        // These values fill the {channel} and {edition} placeholders, giving '--channel stable
        // --edition full'.
        LauncherConfig config = SetupResolver.Resolve(JsonFile.Read<SetupConfig>(setupPath), LauncherOptions.Parse(["--channel", "production"]));
        config.ManifestUrl = feed.BaseUrl + "latest.json";
        config.InstallRoot = feed.Config().InstallRoot;
        feed.Publish("1.0.0");

        UpdateManifest manifest = (await service.GetLatestManifestAsync(config))!;
        service.ValidateManifest(config, manifest);
        var progress = new Recorder();
        InstalledVersionInfo installed = await service.InstallUpdateAsync(config, manifest, progress);

        Assert.Equal(100, progress.Values.Last());
        Assert.Equal(Path.Combine(config.InstallRoot, "versions", "1.0.0"), service.GetInstalledVersion(config)!.InstallPath);
        // The script logs its working folder first, so the version folder must be the process's
        // working directory.
        Assert.Equal([installed.InstallPath, "--channel", "stable", "--edition", "full"], feed.Launch(service, config));
    }

    [Fact]
    public async Task UpdateInstallsANewerVersionAndKeepsTheTwoNewestFolders()
    {
        LauncherConfig config = feed.Config();
        // Installs three versions in a row. Before each install, the manifest counts as an update;
        // after it, the same manifest no longer does.
        foreach (string version in new[] { "1.0.0", "1.1.0", "1.2.0" })
        {
            InstalledVersionInfo? before = service.GetInstalledVersion(config);
            feed.Publish(version);
            UpdateManifest manifest = (await service.GetLatestManifestAsync(config))!;
            Assert.True(service.IsUpdateAvailable(manifest, before));
            await service.InstallUpdateAsync(config, manifest);
            Assert.False(service.IsUpdateAvailable(manifest, service.GetInstalledVersion(config)));
        }

        // Only 1.1.0 and 1.2.0 remain, so the oldest folder was pruned. Order is applied because
        // GetDirectories does not guarantee an order.
        Assert.Equal(["1.1.0", "1.2.0"], Directory.GetDirectories(Path.Combine(config.InstallRoot, "versions")).Select(Path.GetFileName).Order());
        Assert.Equal(Path.Combine(config.InstallRoot, "versions", "1.2.0"), feed.Launch(service, config)[0]);
    }

    /// <summary>
    /// In these cases, 1.2.0-beta.10 beats beta.2 because numeric identifiers compare as numbers. A
    /// release beats its pre-release. +build.9 equals +build.1 because build metadata is ignored.
    /// </summary>
    [Theory]
    [InlineData("1.2.0", "1.2.0-beta.2", true)]
    [InlineData("1.2.0-beta.10", "1.2.0-beta.2", true)]
    [InlineData("1.2.0-beta", "1.2.0-alpha.1", true)]
    [InlineData("1.2.0-beta.2", "1.2.0", false)]
    [InlineData("1.10.0", "1.9.0", true)]
    [InlineData("1.2.0+build.9", "1.2.0+build.1", false)]
    public void AnUpdateIsAvailableOnlyForAHigherSemanticVersion(string latest, string installed, bool expected)
        => Assert.Equal(expected, service.IsUpdateAvailable(new UpdateManifest { Version = latest }, new InstalledVersionInfo { Version = installed }));

    /// <summary>
    /// Each fault breaks one step. hash overwrites the manifest's hash with 64 zeros; escape adds
    /// '../escaped.txt'; no-executable leaves out Demo.exe; unsigned requires a signature the
    /// script cannot have.
    /// </summary>
    [Theory]
    [InlineData("hash")]
    [InlineData("escape")]
    [InlineData("no-executable")]
    [InlineData("unsigned")]
    public async Task AFailedInstallLeavesTheEarlierVersionToStart(string fault)
    {
        LauncherConfig config = feed.Config();
        InstalledVersionInfo earlier = await feed.InstallAsync(service, config, "1.0.0");
        feed.Publish("2.0.0", withExecutable: fault != "no-executable", extraEntry: fault == "escape" ? "../escaped.txt" : null);
        UpdateManifest manifest = (await service.GetLatestManifestAsync(config))!;
        if (fault == "hash") manifest.Sha256 = new string('0', 64);
        // A signature is only required in the unsigned case, so each other case fails on its own
        // fault.
        config.RequireSignedExecutable = fault == "unsigned";

        Exception? error = await Record.ExceptionAsync(() => service.InstallUpdateAsync(config, manifest));

        // After the failure, versions must hold only 1.0.0, temp must be empty, and 1.0.0 must
        // still launch from its own folder.
        Assert.True(error is InvalidOperationException or FileNotFoundException, error?.ToString());
        Assert.Equal(["1.0.0"], Directory.GetDirectories(Path.Combine(config.InstallRoot, "versions")).Select(Path.GetFileName));
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(config.InstallRoot, "temp")));
        Assert.Equal(earlier.InstallPath, feed.Launch(service, config)[0]);
    }

    [Fact]
    public async Task AFeedThatAnswersWithAnErrorStatusThrows()
    {
        // Serves an empty body with status 503 at the manifest path.
        feed.Serve("/latest.json", [], 503);
        await Assert.ThrowsAsync<HttpRequestException>(() => service.GetLatestManifestAsync(feed.Config()));
    }

    /// <summary>
    /// Each case changes one field of a manifest that first validates. The rejected values are: the
    /// app name 'demo' in place of the id, an http URL, a package on a host other than the feed's,
    /// a two-part version, a short hash, another executable, and minimum launcher version 999.0.
    /// </summary>
    [Theory]
    [InlineData(nameof(UpdateManifest.ApplicationId), "other")]
    [InlineData(nameof(UpdateManifest.ApplicationId), "demo")]
    [InlineData(nameof(UpdateManifest.Channel), "qa")]
    [InlineData(nameof(UpdateManifest.Channel), "beta")]
    [InlineData(nameof(UpdateManifest.PackageUrl), "http://updates.localhost/1.0.0.zip")]
    [InlineData(nameof(UpdateManifest.PackageUrl), "https://cdn.updates.localhost/1.0.0.zip")]
    [InlineData(nameof(UpdateManifest.Version), "1.0")]
    [InlineData(nameof(UpdateManifest.Sha256), "abc")]
    [InlineData(nameof(UpdateManifest.MainExecutable), "Other.exe")]
    [InlineData(nameof(UpdateManifest.MinimumLauncherVersion), "999.0")]
    public void AFeedForAnotherTargetOrWithABadFieldIsRejected(string field, string value)
    {
        LauncherConfig config = feed.Config();
        config.ManifestUrl = "https://updates.localhost/latest.json";
        // Channel is left unset, and 'demo.EXE' must still match the configured 'Demo.exe' for
        // this baseline to pass.
        var manifest = new UpdateManifest { ApplicationId = "demo-stable", Version = "1.0.0", PackageUrl = "https://updates.localhost/1.0.0.zip", Sha256 = new string('a', 64), MainExecutable = "demo.EXE" };
        service.ValidateManifest(config, manifest);

        // Reflection sets the named property to the string value; every property tested here takes
        // a string.
        typeof(UpdateManifest).GetProperty(field)!.SetValue(manifest, value);

        Exception? error = Record.Exception(() => service.ValidateManifest(config, manifest));
        Assert.True(error is InvalidOperationException or ArgumentException, error?.ToString());
    }

    [Fact]
    public async Task WithoutUpdatingOnlyAUsableInstallOfTheSameChannelStarts()
    {
        LauncherConfig config = feed.Config();
        Assert.True(LauncherOptions.Parse(["--no-update"]).NoUpdate);
        // With nothing installed yet, launching throws.
        Assert.Throws<InvalidOperationException>(() => service.LaunchInstalledApplication(config));

        InstalledVersionInfo installed = await feed.InstallAsync(service, config, "1.0.0");
        Assert.True(service.IsUsableInstalledVersion(config, service.GetInstalledVersion(config)));
        // Switching the config to another channel makes the same install unusable.
        config.Channel = "dev";
        Assert.False(service.IsUsableInstalledVersion(config, installed));
    }

    [Fact]
    public async Task AnAllowedLinkIsPassedQuotedAsTheLastArgumentAndARefusedOneStartsNothing()
    {
        LauncherConfig config = feed.Config();
        config.OpenUriScheme = "https";
        config.OpenUriHost = "app.localhost";
        await feed.InstallAsync(service, config, "1.0.0");

        // The link contains a space yet arrives as one final argument, so it must have been quoted
        // on the command line.
        Assert.Equal("https://app.localhost/item?id=1 2", feed.Launch(service, config, "https://app.localhost/item?id=1 2").Last());
        File.Delete(feed.LaunchLog);
        Assert.Throws<ArgumentException>(() => service.LaunchInstalledApplication(config, "https://other.localhost/item"));
        // The refused link throws before any process starts, so no launch log is written.
        Assert.False(File.Exists(feed.LaunchLog));
    }
}
