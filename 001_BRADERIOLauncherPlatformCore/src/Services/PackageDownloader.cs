/*
 * Downloads a package over HTTP into a uniquely named zip file, copying the response body in
 * chunks as it arrives and reporting percent progress when the size is known.
 */
using System.Net.Http;

namespace BRADERIO.Launcher.Platform.Core.Services;

public sealed class PackageDownloader
{
    /// <summary>
    /// One static client serves every download made by any instance.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Streams the package to a new file in folder and returns its path. Percent progress is
    /// reported only when the server sends the length.
    /// </summary>
    public async Task<string> DownloadAsync(string url, string folder, IProgress<int>? progress, CancellationToken ct = default)
    {
        // The GUID gives each download its own name, and CreateNew below throws rather than
        // overwrite an existing file.
        string path = Path.Combine(folder, "package-" + Guid.NewGuid().ToString("N") + ".zip");
        using HttpResponseMessage response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        long? length = response.Content.Headers.ContentLength;
        using Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using FileStream target = new(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        byte[] buffer = new byte[81920];
        long received = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
        {
            await target.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
            received += read;
            // A null or zero length skips reporting; for example, 40960 of 81920 bytes reports 50.
            if (length > 0)
                progress?.Report((int)(received * 100 / length.Value));
        }
        return path;
    }
}
