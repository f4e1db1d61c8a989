/*
 * Checks how command-line options pick one of three setup applications. The setup has two channels
 * of demo and a lite edition. Other cases check which options, setup changes or links are
 * rejected.
 */
using BRADERIO.Launcher.Platform.Core.Models;
using BRADERIO.Launcher.Platform.Core.Utilities;

namespace BRADERIO.Launcher.Platform.Core.Tests;

public sealed class LauncherOptionsTests
{
    /// <summary>
    /// Writes the setup to a temporary file and reads it back through JsonFile, so the camelCase
    /// binding is exercised too. The change text is spliced into the first application just before
    /// its closing brace.
    /// </summary>
    private static SetupConfig Setup(string? change = null)
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, $$"""
            {"applications":[
              {"applicationId":"demo-stable","app":"demo","edition":"full","channel":"stable","manifestUrl":"https://localhost/stable.json","mainExecutable":"Demo.exe","openUriScheme":"https","openUriHost":"app.localhost"{{change}}},
              {"applicationId":"demo-dev","app":"demo","edition":"full","channel":"dev","manifestUrl":"https://localhost/dev.json","mainExecutable":"Demo.exe"},
              {"applicationId":"demo-lite","app":"demo-lite","edition":"lite","channel":"stable","manifestUrl":"https://localhost/lite.json","mainExecutable":"Lite.exe"}]}
            """);
        // The temporary file is deleted whether or not reading throws.
        try { return JsonFile.Read<SetupConfig>(path); }
        finally { File.Delete(path); }
    }

    /// <summary>
    /// These cases expect the channel aliases qa and prod to map to dev and stable, option names
    /// and values to match ignoring case, and --application-id to override --channel. For example,
    /// '--channel PROD --lite' resolves to demo-lite.
    /// </summary>
    [Theory]
    [InlineData("", "demo-stable")]
    [InlineData("--channel qa", "demo-dev")]
    [InlineData("--channel PROD --lite", "demo-lite")]
    [InlineData("--lite --edition FULL --channel production", "demo-stable")]
    [InlineData("--applicationId DEMO-DEV --channel prod", "demo-dev")]
    [InlineData("--application-id demo-lite --config", "demo-lite")]
    public void OptionsChooseTheApplication(string args, string expected)
        => Assert.Equal(expected, SetupResolver.Resolve(Setup(), LauncherOptions.Parse(args.Split(' ', StringSplitOptions.RemoveEmptyEntries))).ApplicationId);

    [Theory]
    [InlineData("--application-id other", null)]
    [InlineData("--channel beta", null)]
    [InlineData("", ""","manifestUrl":"http://localhost/stable.json" """)]
    [InlineData("", ""","requireSha256":false""")]
    [InlineData("", ""","mainExecutable":"bin/Demo.exe" """)]
    [InlineData("--application-id demo-stable", ""","channel":"Stable" """)]
    [InlineData("--open https://other.localhost/item", null)]
    [InlineData("--open http://app.localhost/item", null)]
    public void AnUnknownApplicationUnsafeSetupOrRefusedLinkIsRejected(string args, string? change)
    {
        Exception? error = Record.Exception(() => SetupResolver.Resolve(Setup(change), LauncherOptions.Parse(args.Split(' ', StringSplitOptions.RemoveEmptyEntries))));
        Assert.True(error is InvalidOperationException or ArgumentException, error?.ToString());
    }

    /// <summary>
    /// Parse itself throws ArgumentException for these values; no setup is involved.
    /// </summary>
    [Theory]
    [InlineData("--open", "not a link")]
    [InlineData("--open", "mailto:someone@app.localhost")]
    [InlineData("--open", "https://app.localhost/\"x")]
    [InlineData("--wait-for-pid", "0")]
    [InlineData("--wait-for-pid", "abc")]
    public void ABadLinkOrProcessIdIsAnError(string flag, string value)
        => Assert.Throws<ArgumentException>(() => LauncherOptions.Parse([flag, value]));
}
