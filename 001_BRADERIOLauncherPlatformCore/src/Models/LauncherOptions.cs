/*
 * Parses launcher command-line arguments into an options object that SetupResolver uses to pick an
 * application entry. Flags match case-insensitively. A flag that takes a value consumes the next
 * argument only when that argument is non-blank and doesn't start with "--"; otherwise the flag is
 * skipped. Unrecognized arguments are ignored, and a later flag overwrites an earlier one.
 */
using System;
using System.Linq;

namespace BRADERIO.Launcher.Platform.Core.Models;

public sealed class LauncherOptions
{
    public string? ConfigPath { get; private set; }
    public string? ApplicationId { get; private set; }
    public string? Edition { get; private set; }
    public string? Channel { get; private set; }
    public bool NoUpdate { get; private set; }
    public int? WaitForProcessId { get; private set; }
    public string? OpenTarget { get; private set; }

    public static LauncherOptions Parse(string[] args)
    {
        var o = new LauncherOptions();
        // A null array parses like an empty one and yields all-default options.
        args ??= Array.Empty<string>();
        for (int i = 0; i < args.Length; i++)
        {
            // next is null for the last argument, so HasValue rejects it and a value flag at the
            // very end is ignored.
            string current = args[i], next = i + 1 < args.Length ? args[i + 1] : null;
            if (current.Equals("--config", StringComparison.OrdinalIgnoreCase) && HasValue(next)) { o.ConfigPath = next; i++; continue; }
            if ((current.Equals("--application-id", StringComparison.OrdinalIgnoreCase) || current.Equals("--applicationId", StringComparison.OrdinalIgnoreCase)) && HasValue(next)) { o.ApplicationId = next; i++; continue; }
            if (current.Equals("--edition", StringComparison.OrdinalIgnoreCase) && HasValue(next)) { o.Edition = next.ToLowerInvariant(); i++; continue; }
            // NormalizeChannel throws for unknown names, so "--channel beta" fails the whole parse
            // instead of being skipped.
            if (current.Equals("--channel", StringComparison.OrdinalIgnoreCase) && HasValue(next)) { o.Channel = NormalizeChannel(next); i++; continue; }
            // Because later flags win, "--lite --edition full" ends with edition "full".
            if (current.Equals("--lite", StringComparison.OrdinalIgnoreCase)) { o.Edition = "lite"; continue; }
            if (current.Equals("--wait-for-pid", StringComparison.OrdinalIgnoreCase) && HasValue(next))
            {
                // A present but bad value such as "0" or "abc" throws instead of being skipped
                // like a missing value.
                if (!int.TryParse(next, out int pid) || pid <= 0) throw new ArgumentException("Invalid process id.");
                o.WaitForProcessId = pid; i++; continue;
            }
            if (current.Equals("--open", StringComparison.OrdinalIgnoreCase) && HasValue(next))
            {
                // Only absolute http, https, file or ftp links with a host are allowed. Control
                // characters, double quotes and a trailing backslash are refused because
                // UpdateService wraps this value in quotes on the command line.
                if (!Uri.TryCreate(next, UriKind.Absolute, out var uri)
                    || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeFile && uri.Scheme != Uri.UriSchemeFtp)
                    || string.IsNullOrWhiteSpace(uri.Host)
                    || next.Any(char.IsControl) || next.Contains('"') || next.EndsWith('\\'))
                    throw new ArgumentException("Invalid application link.");
                o.OpenTarget = next; i++; continue;
            }
            if (current.Equals("--no-update", StringComparison.OrdinalIgnoreCase)) o.NoUpdate = true;
        }
        return o;
    }

    /// <summary>
    /// Copies every option and replaces only ApplicationId.
    /// </summary>
    public LauncherOptions WithApplicationId(string id) => new()
    {
        ConfigPath = ConfigPath, ApplicationId = id, Edition = Edition, Channel = Channel, NoUpdate = NoUpdate, WaitForProcessId = WaitForProcessId, OpenTarget = OpenTarget
    };

    public static LauncherOptions ForSelection(string edition, string channel) => new() { Edition = edition.ToLowerInvariant(), Channel = NormalizeChannel(channel) };
    /// <summary>
    /// Matching ignores case, so "QA" maps to "dev" and "Production" to "stable". Any other value,
    /// including an empty one, throws ArgumentException.
    /// </summary>
    public static string NormalizeChannel(string value) => value.ToLowerInvariant() switch { "dev" or "qa" => "dev", "prod" or "production" or "stable" => "stable", _ => throw new ArgumentException("Choose DEV / QA or Production.") };
    /// <summary>
    /// Blank values and anything that looks like another flag don't count as a value.
    /// </summary>
    private static bool HasValue(string? value) => !string.IsNullOrWhiteSpace(value) && !value.StartsWith("--", StringComparison.Ordinal);
}
