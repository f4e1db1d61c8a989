/*
 * Runs a loopback HTTP server that answers from a path-to-body table. It builds zip packages
 * holding a shell-script Demo.exe, together with a matching latest.json. It also installs and
 * launches through UpdateService for tests. Publish overwrites the served latest.json, so the feed
 * offers the version published last. Dispose closes the listener, which ends the serving loop, and
 * then deletes the temporary root.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using BRADERIO.Launcher.Platform.Core.Models;
using BRADERIO.Launcher.Platform.Core.Services;

namespace BRADERIO.Launcher.Platform.Core.Tests;

/// <summary>
/// A release feed on a loopback HTTP server, with an install root in a temporary folder. Its
/// packages hold Demo.exe, a script that writes its working folder and arguments to LaunchLog.
/// </summary>
internal sealed class TestFeed : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Keyed by the URL's absolute path, such as '/latest.json'; any other path gets 404 with an
    /// empty body.
    /// </summary>
    private readonly Dictionary<string, (int Status, byte[] Body)> _files = new();

    public string Root { get; } = Directory.CreateTempSubdirectory("launcher-").FullName;
    public string BaseUrl { get; }
    public string LaunchLog => Path.Combine(Root, "launched.txt");

    public TestFeed()
    {
        // Binding to port 0 lets the operating system choose a free port. The probe then releases
        // it so the HttpListener can claim it.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        // The base URL ends in a slash, as HttpListener prefixes require.
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        // The serving loop runs unawaited for the feed's whole lifetime.
        _ = ServeAsync();
    }

    /// <summary>
    /// Points a config at this feed, with its install root inside the temporary root.
    /// </summary>
    public LauncherConfig Config() => new()
    {
        ApplicationId = "demo-stable", App = "demo", DisplayName = "Demo", ManifestUrl = BaseUrl + "latest.json",
        InstallRoot = Path.Combine(Root, "install"), MainExecutable = "Demo.exe", LaunchArguments = "--channel {channel} --edition {Edition}"
    };

    public void Serve(string path, byte[] body, int status = 200) => _files[path] = (status, body);

    /// <summary>
    /// Serves a package of this version and a latest.json naming it, in the feed's camelCase.
    /// </summary>
    public void Publish(string version, bool withExecutable = true, string? extraEntry = null)
    {
        using var buffer = new MemoryStream();
        // leaveOpen keeps the buffer usable; disposing the archive writes its central directory
        // before ToArray copies the bytes.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        {
            if (withExecutable)
            {
                ZipArchiveEntry exe = zip.CreateEntry("Demo.exe");
                // Stores Unix mode 0755 in the high 16 bits of the external attributes, so an
                // extractor that applies Unix permissions marks the script executable.
                exe.ExternalAttributes = Convert.ToInt32("755", 8) << 16;
                using var writer = new StreamWriter(exe.Open());
                // The script writes $PWD and then each argument on its own line to LaunchLog,
                // which Launch reads back.
                writer.Write($"#!/bin/sh\nprintf '%s\\n' \"$PWD\" \"$@\" > '{LaunchLog}'\n");
            }
            if (extraEntry != null)
                using (var writer = new StreamWriter(zip.CreateEntry(extraEntry).Open())) writer.Write(version);
        }
        byte[] package = buffer.ToArray();
        Serve($"/{version}.zip", package);
        // The sha256 is the uppercase hex of the exact package bytes served above.
        Serve("/latest.json", Encoding.UTF8.GetBytes($$"""
            {"applicationId":"demo-stable","channel":"stable","version":"{{version}}","packageUrl":"{{BaseUrl}}{{version}}.zip","sha256":"{{Convert.ToHexString(SHA256.HashData(package))}}","mainExecutable":"Demo.exe"}
            """));
    }

    public async Task<InstalledVersionInfo> InstallAsync(UpdateService service, LauncherConfig config, string version)
    {
        Publish(version);
        // Follows the same fetch, validate and install order the application uses; the '!' assumes
        // the feed returned a manifest.
        UpdateManifest manifest = (await service.GetLatestManifestAsync(config))!;
        service.ValidateManifest(config, manifest);
        return await service.InstallUpdateAsync(config, manifest);
    }

    /// <summary>
    /// Starts the installed application, waits for it and returns its working folder and arguments.
    /// </summary>
    public string[] Launch(UpdateService service, LauncherConfig config, string? openTarget = null)
    {
        using var process = service.LaunchInstalledApplication(config, openTarget);
        // Waiting ensures the script has finished writing LaunchLog before it is read.
        process.WaitForExit();
        return File.ReadAllLines(LaunchLog);
    }

    private async Task ServeAsync()
    {
        // Close stops listening, so the pending GetContextAsync throws and the loop returns.
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            (int status, byte[] body) = _files.TryGetValue(context.Request.Url!.AbsolutePath, out var file) ? file : (404, []);
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        _listener.Close();
        // Recursive delete removes the install root and the launch log along with everything else.
        Directory.Delete(Root, true);
    }
}
