/*
 * Unpacks a zip into a folder entry by entry. Before writing an entry, it checks that the entry's
 * resolved target lies under the folder, so a '../' entry aborts the extraction. Entries written
 * before that point stay on disk.
 */
using System.IO.Compression;

namespace BRADERIO.Launcher.Platform.Core.Utilities;

public static class SafeZipExtractor
{
    /// <summary>
    /// Throws before writing an entry whose full path would land outside the folder.
    /// </summary>
    public static void Extract(string zip, string folder)
    {
        // The trailing separator keeps a sibling such as 'app2' from passing the prefix check for
        // 'app'.
        string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(root);
        using ZipArchive archive = ZipFile.OpenRead(zip);
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            string target = Path.GetFullPath(Path.Combine(root, entry.FullName));
            if (!target.StartsWith(root, StringComparison.Ordinal))
                throw new InvalidOperationException("The application package has an entry outside its folder: " + entry.FullName);

            // An empty Name marks a directory entry, whose FullName ends in a slash.
            if (entry.Name.Length == 0)
            {
                Directory.CreateDirectory(target);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Files already present at the target are overwritten.
            entry.ExtractToFile(target, true);
        }
    }
}
