/*
 * Fetches the release feed over one static HttpClient shared by all instances. It binds the JSON
 * to UpdateManifest with JsonFile's case-insensitive options. A non-success status throws
 * HttpRequestException before the body is read.
 */
using System.Net.Http;
using System.Text.Json;
using BRADERIO.Launcher.Platform.Core.Models;
using BRADERIO.Launcher.Platform.Core.Utilities;

namespace BRADERIO.Launcher.Platform.Core.Services;

/// <summary>
/// Reads the release feed (latest.json); a failed status throws.
/// </summary>
public sealed class ManifestClient
{
    private static readonly HttpClient Http = new();

    public async Task<UpdateManifest?> GetAsync(string url, CancellationToken ct = default)
    {
        using HttpResponseMessage response = await Http.GetAsync(url, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        // Deserialize returns null when the body is the JSON literal null, hence the nullable
        // result.
        return JsonSerializer.Deserialize<UpdateManifest>(body, JsonFile.Options);
    }
}
