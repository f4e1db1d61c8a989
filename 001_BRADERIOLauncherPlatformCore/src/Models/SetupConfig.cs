/*
 * Holds the launcher's list of application entries and selects and validates one for the parsed
 * command-line options. Resolve looks an entry up by application id when one was given, otherwise
 * by normalized channel and edition. It then rejects entries missing required fields and checks
 * any open link against that entry's own scheme and host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace BRADERIO.Launcher.Platform.Core.Models;

public sealed class SetupConfig
{
    public string Title { get; set; } = "BRADERIO Launcher";
    public string LauncherMode { get; set; } = "commercial";
    public List<LauncherConfig> Applications { get; set; } = new();
}

public static class SetupResolver
{
    public static LauncherConfig Resolve(SetupConfig setup, LauncherOptions options)
    {
        string channel = LauncherOptions.NormalizeChannel(options.Channel ?? "stable");
        // With no edition given, "full" is used if any entry has it, otherwise the first entry's
        // edition; e.g. a list of only "lite" entries resolves to "lite".
        string edition = options.Edition ?? (setup.Applications.Any(a => a.Edition == "full") ? "full" : setup.Applications.FirstOrDefault()?.Edition);
        // An id lookup ignores the requested channel and edition entirely.
        var app = options.ApplicationId != null ? setup.Applications.FirstOrDefault(a => a.ApplicationId.Equals(options.ApplicationId, StringComparison.OrdinalIgnoreCase)) : setup.Applications.FirstOrDefault(a => a.Channel == channel && a.Edition == edition);
        if (app == null) throw new InvalidOperationException("This application/environment is not available in this launcher.");
        // MainExecutable must be a bare file name with no slash, backslash or drive colon. The
        // manifest URL must be absolute HTTPS, and the entry's channel must already be in
        // normalized form.
        if (string.IsNullOrWhiteSpace(app.ApplicationId) || string.IsNullOrWhiteSpace(app.App) || !Uri.TryCreate(app.ManifestUrl, UriKind.Absolute, out var manifestUri) || manifestUri.Scheme != "https" || string.IsNullOrWhiteSpace(app.MainExecutable) || Path.GetFileName(app.MainExecutable) != app.MainExecutable || app.MainExecutable.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 || !app.RequireSha256 || app.Channel is not ("dev" or "stable")) throw new InvalidOperationException("Invalid launcher setup: HTTPS, SHA-256, executable name and environment are required.");
        ValidateOpenTarget(app, options.OpenTarget);
        return app;
    }
    public static void ValidateOpenTarget(LauncherConfig config, string? value)
    {
        // Null means no link was requested and is accepted.
        if (value is null) return;
        // An entry with an empty OpenUriScheme refuses every link. The same quote, control
        // character and trailing-backslash rules as LauncherOptions apply.
        if (string.IsNullOrWhiteSpace(config.OpenUriScheme) || !Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != config.OpenUriScheme || uri.Host != config.OpenUriHost || value.Any(char.IsControl) || value.Contains('"') || value.EndsWith('\\')) throw new ArgumentException("This launcher does not accept that application link.");
    }
}
